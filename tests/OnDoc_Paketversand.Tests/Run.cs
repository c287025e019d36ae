using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace OnDoc_Paketversand.Tests
{
    /// <summary>
    /// Runs the built OnDoc_Paketversand.exe as its user does, against the stand-ins that stubs/start.sh
    /// starts, and reads what it did: the databases and the mails.
    /// </summary>
    public static class Run
    {
        /// <summary>
        /// Maps the test output folder onto the program's, for example
        /// …/tests/OnDoc_Paketversand.Tests/bin/Debug/ to …/src/OnDoc_Paketversand/bin/Debug/, so
        /// both must be built with the same configuration.
        /// </summary>
        public static readonly string ExeDir = AppDomain.CurrentDomain.BaseDirectory
            .Replace(Path.Combine("tests", "OnDoc_Paketversand.Tests"), Path.Combine("src", "OnDoc_Paketversand"));
        const string MailDir = "/tmp/ondoc-mail/new";

        /// <summary>Empties the outbox, the log tables and the mails, and sets nlog_parameter row 4.</summary>
        public static void Reset(string logLevel = "Info,Warning,Error", string logUserId = "*")
        {
            // The program's run-log rule is read from nlog_parameter row 4. mitarbeiter is emptied
            // and then creator 1 is added back.
            Sql("edoka_dms", "delete from dbo.Ondoc_Versandstrasse_Paket; delete from dbo.mitarbeiter; update dbo.nlog_parameter set LogLevel = @p0, LogUserID = @p1 where ID = 4", logLevel, logUserId);
            Sql("edoka_journale", "delete from dbo.VersandstrasseLog; delete from dbo.DocLog; delete from dbo.OnDocLog");
            Sql("edoka_dms", "insert into dbo.mitarbeiter (mitarbeiternr, email) values (1, @p0)", "ersteller@bank.example");
            // A missing folder is skipped here, but Mails would throw on it.
            if (Directory.Exists(MailDir)) foreach (var f in Directory.GetFiles(MailDir)) File.Delete(f);
        }

        /// <summary>
        /// The defaults give a package the program picks up: creator 1, not deleted, active, signed
        /// null, Versandoption A. versendet always starts at 0.
        /// </summary>
        public static void Paket(int id, string json, int ersteller = 1, int geloescht = 0, int aktiv = 1, object signed = null, string versandoption = "A")
        {
            Sql("edoka_dms", "insert into dbo.Ondoc_Versandstrasse_Paket (id, paket, ersteller, versendet, geloescht, aktiv, signed, Versandoption) values (@p0, @p1, @p2, 0, @p3, @p4, @p5, @p6)",
                id, json, ersteller, geloescht, aktiv, signed, versandoption);
        }

        public static string ConnectionString(string database) => "Data Source=localhost;Initial Catalog=" + database + ";User ID=ondoc;Password=ondoc";

        public static DataTable Sql(string database, string sql, params object[] values)
        {
            using (var conn = new SqlConnection(ConnectionString(database)))
            using (var cmd = new SqlCommand(sql, conn))
            {
                // null becomes DBNull, because SqlClient treats a parameter with a null value as
                // not supplied.
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                var table = new DataTable();
                // Fill opens and closes the connection itself. Statements without a result set
                // leave the table empty.
                new SqlDataAdapter(cmd).Fill(table);
                return table;
            }
        }

        /// <summary>The rows of a query, each as its values joined with "|".</summary>
        public static List<string> Rows(string database, string sql, params object[] values)
        {
            return Sql(database, sql, values).Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToList();
        }

        /// <summary>Starts the exe; settings given as name/value pairs go into a copy of it and its .config.</summary>
        public static string Program(params string[] settings)
        {
            string dir = ExeDir;
            if (settings.Length > 0)
            {
                // Every copy goes to this one fixed folder, deleted first, so two runs at once
                // would collide.
                dir = Path.Combine(Path.GetTempPath(), "ondoc-copy");
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                foreach (var f in Directory.GetFiles(ExeDir)) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
                string config = File.ReadAllText(Path.Combine(dir, "OnDoc_Paketversand.exe.config"));
                // Settings come in name/value pairs, for example ("APIKey", "wrong-key"). Each
                // pair becomes a setting element placed just before the section's closing tag.
                for (int i = 0; i < settings.Length; i += 2)
                    config = config.Replace("</OnDoc_Paketversand.Properties.Settings>",
                        "<setting name=\"" + settings[i] + "\" serializeAs=\"String\"><value>" + settings[i + 1] + "</value></setting></OnDoc_Paketversand.Properties.Settings>");
                File.WriteAllText(Path.Combine(dir, "OnDoc_Paketversand.exe.config"), config);
            }
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "OnDoc_Paketversand.exe") + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            using (var p = System.Diagnostics.Process.Start(start))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child process.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("exit code " + p.ExitCode + ": " + output);
                return output;
            }
        }

        /// <summary>The mails received, in the order they came, as "To|Subject|Body".</summary>
        public static List<string> Mails()
        {
            return Directory.GetFiles(MailDir).OrderBy(File.GetLastWriteTimeUtc).ThenBy(f => f).Select(f =>
            {
                string text = File.ReadAllText(f);
                // The headers end at the first blank line, which requires \n line endings. A
                // base64 body is decoded as UTF-8 so that text such as durchgeführt compares
                // correctly.
                int split = text.IndexOf("\n\n");
                var headers = text.Substring(0, split).Split('\n');
                string Header(string name) => headers.First(h => h.StartsWith(name + ": ")).Substring(name.Length + 2);
                string body = text.Substring(split + 2);
                if (headers.Contains("Content-Transfer-Encoding: base64")) body = Encoding.UTF8.GetString(Convert.FromBase64String(body));
                return Header("To") + "|" + Header("Subject") + "|" + body;
            }).ToList();
        }
    }
}
