using System.IO;
using System.Linq;
using System.Security.Principal;
using NLog;
using NLog.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnDoc_Paketversand.Tests
{
    /// <summary>One test per job of shared/JOBS.md, then the rules the jobs rest on. They share the databases and mails.</summary>
    public class JobTests
    {
        /// <summary>
        /// Partnernr 4711 and 4712 appear as Kunde-Nr in the failure mails. Replacing 4711, for
        /// example with 5005 or 6006, makes packages that can be told apart in the output.
        /// </summary>
        const string WithDocument = "{\"partnernr\":4711,\"Dokument\":[{\"DokumentID\":\"D1\",\"Bezeichnung\":\"Brief Zürich\",\"Partnernr\":\"4711\"}]}";
        const string WithoutDocument = "{\"partnernr\":4712,\"Dokument\":[]}";

        static int Versendet(int id) => (int)Run.Sql("edoka_dms", "select versendet from dbo.Ondoc_Versandstrasse_Paket where id = @p0", id).Rows[0][0];

        [Fact]
        public void Shipping_posts_the_selected_packages_in_Versandoption_order_and_marks_them_sent()
        {
            Run.Reset();
            // By the assertions, packages 1 to 4 are left out: deleted, inactive, signed 0, and
            // creator 99, who has no mitarbeiter row. Package 5 (signed null) and package 6 are
            // sent. Package 12, whose JSON is cut off, is the one error, giving 3 in total.
            Run.Paket(1, WithDocument, geloescht: 1);
            Run.Paket(2, WithDocument, aktiv: 0);
            Run.Paket(3, WithDocument, signed: 0);
            Run.Paket(4, WithDocument, ersteller: 99);
            Run.Paket(5, WithDocument.Replace("4711", "5005"), signed: null, versandoption: "B");
            Run.Paket(6, WithDocument.Replace("4711", "6006"), signed: 1, versandoption: "A");
            Run.Paket(12, "{\"partnernr\": 47", versandoption: "0");

            string output = Run.Program();

            // 6006 (Versandoption A) must be printed before 5005 (B), although 5005 was inserted
            // first. The >= 0 check stops a missing 6006, whose IndexOf is -1, from passing.
            Assert.True(output.IndexOf("6006") >= 0 && output.IndexOf("6006") < output.IndexOf("5005"), output);
            Assert.Equal(new[] { 0, 0, 0, 0, 1, 1 }, Enumerable.Range(1, 6).Select(Versendet));
            Assert.Contains("Total Pakete:3<br>OK: 2<br>Fehler: 1", Run.Mails().Single());
        }

        [Fact]
        public void Failure_notice_goes_twice_to_the_admins_with_the_prefix()
        {
            Run.Reset();
            Run.Paket(7, WithoutDocument);

            Run.Program();

            var mails = Run.Mails();
            // The expected mails, in order, are the failure notice, a second notice about the
            // unsent couvert, and the summary. All go to the admin address with the INT: prefix.
            Assert.Equal(3, mails.Count);
            Assert.StartsWith("dm@bank.example|INT: OnDoc-Versandstrasse Fehler|Guten Tag<br><br>Das Versand-Couvert Nr.7 / Kunde-Nr: 4712", mails[0]);
            Assert.StartsWith("dm@bank.example|INT: OnDoc-Versandstrasse:  Versandcouvert nicht versendet|", mails[1]);
            Assert.Contains("Total Pakete:1<br>OK: 0<br>Fehler: 1", mails[2]);
            Assert.Equal(0, Versendet(7));
        }

        [Fact]
        public void Failure_notice_goes_to_the_creator_when_there_is_no_prefix()
        {
            Run.Reset();
            Run.Paket(8, WithoutDocument);
            // Creator 2 has an empty email, and prefix_betreff is emptied for this run. The
            // assertion only requires the notice for package 8 to reach creator 1.
            Run.Sql("edoka_dms", "insert into dbo.mitarbeiter (mitarbeiternr, email) values (2, '')");
            Run.Paket(13, WithoutDocument, ersteller: 2, versandoption: "0");

            Run.Program("prefix_betreff", "");

            Assert.Contains(Run.Mails(), m => m.StartsWith("ersteller@bank.example|OnDoc-Versandstrasse:  Versandcouvert nicht versendet|Guten Tag"));
        }

        [Fact]
        public void Failure_notice_when_the_API_refuses_the_key()
        {
            Run.Reset();
            Run.Paket(9, WithDocument);

            Run.Program("APIKey", "wrong-key");

            var mails = Run.Mails();
            Assert.StartsWith("dm@bank.example|INT: OnDoc-Versandstrasse Fehler|Guten Tag<br><br>Das Versand-Couvert Nr.9 / Kunde-Nr: 4711", mails[0]);
            Assert.Contains("Total Pakete:1<br>OK: 0<br>Fehler: 1", mails.Last());
            Assert.Equal(0, Versendet(9));
        }

        [Fact]
        public void Summary_is_mailed_for_an_empty_outbox()
        {
            Run.Reset();

            Run.Program();

            Assert.Equal("dm@bank.example|INT: OnDoc-Versandstrasse: Versand abgeschlossen|OnDoc Paketversand durchgeführt<br>Total Pakete:0<br>OK: 0<br>Fehler: 0", Run.Mails().Single());
        }

        [Fact]
        public void Run_log_writes_start_end_package_and_mail_events()
        {
            Run.Reset();
            Run.Paket(10, WithDocument);
            Run.Paket(11, WithoutDocument);

            Run.Program();

            // Null paketid, partnernr and aktion come out as empty strings, so a run-level row
            // reads Info|Start OnDocPaketversand|||.
            var rows = Run.Rows("edoka_journale", "select loglevel, message, paketid, partnernr, aktion from dbo.VersandstrasseLog where herkunft = @p0", "OnDoc-Paketversand");
            Assert.Contains("Info|Start OnDocPaketversand|||", rows);
            Assert.Contains("Info|Paket-Verarbeitung|10|4711|Start Versand", rows);
            Assert.Contains("Error|Paket-Verarbeitung|11|4712|Ende Versand", rows);
            Assert.Contains("Info|Mailversand and dm@bank.example erfolgt|||", rows);
            Assert.Contains("Info|Ende OnDocPaketversand|||", rows);
        }

        [Theory]
        [InlineData("Warning,Error", "*", false)]
        [InlineData("Info", "somebody-else", false)]
        [InlineData("Info", "(current user)", true)]
        public void Run_log_keeps_to_the_levels_and_users_of_nlog_parameter(string logLevel, string logUserId, bool logged)
        {
            // With Warning,Error, an empty run writes no row. With another user's id it writes
            // none either. A list naming the current user after another name does write one.
            Run.Reset(logLevel, logUserId.Replace("(current user)", "x," + WindowsIdentity.GetCurrent().Name));

            Run.Program();

            Assert.Equal(logged, Run.Sql("edoka_journale", "select * from dbo.VersandstrasseLog").Rows.Count > 0);
        }

        static void UseProgramConfig()
        {
            LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(Run.ExeDir, "NLog.config"));
        }

        [Fact]
        public void DocLog_writes_a_row_to_its_target()
        {
            Run.Reset();
            UseProgramConfig();
            // Connection string, level and user id are all set before init_logger is called.
            Logging.DocLog.connectionstring = Run.ConnectionString("edoka_journale");
            Logging.DocLog.IntLogLevel = "Info";
            Logging.DocLog.IntUserID = "*";
            Logging.DocLog.init_logger();

            Logging.DocLog.Info("Dokument erstellt", "Test", "D42", "4711", "Erstellen");

            Assert.Equal("Info|Dokument erstellt|Test|D42|4711|Erstellen",
                Run.Rows("edoka_journale", "select loglevel, message, herkunft, dokumentid, partnernr, aktion from dbo.DocLog")[0]);
        }

        [Fact]
        public void General_log_writes_a_row_to_its_target()
        {
            Run.Reset();
            UseProgramConfig();
            Logging.Logging.connectionstring = Run.ConnectionString("edoka_journale");
            Logging.Logging.IntLogLevel = "Warning";
            Logging.Logging.IntUserID = "*";
            Logging.Logging.init_logger();

            Logging.Logging.Warning("Achtung", "Test", "Zusatzinfo");

            // NLog names the warning level Warn, so the stored loglevel is Warn.
            Assert.Equal("Warn|Achtung|Test|Zusatzinfo",
                Run.Rows("edoka_journale", "select loglevel, message, herkunft, zusatz from dbo.OnDocLog")[0]);
        }
    }
}
