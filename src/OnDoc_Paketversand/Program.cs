/*
 * Runs once as a batch job. It loads the log level and user filter from the nlog_parameter row
 * with ID 4 and configures VersandstrasseLog. It then selects packages that are unsent, not
 * deleted, active, and with signed equal to 1 or NULL, and posts each stored JSON to the REST
 * endpoint with a bearer key. A package counts as OK only when the response body contains
 * "archiviert". Otherwise, or on any exception, failure mails go out. Every query goes through
 * Get_Tabledata, which clears and refills the one shared DataSet. A summary mail ends the run.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using System.Net;
using Microsoft.SqlServer.Server;
using System.Text;
using Model;
using Newtonsoft.Json;
using Logging;
using System.Security.Principal;
using System.Net.Mail;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;
using System.Runtime.Remoting.Contexts;
using OnDoc_Paketversand.Properties;
using NLog.Targets;
using NLog;
using System.Runtime.ExceptionServices;

namespace OnDoc_Paketversand
{
    class Program
    {
        /// <summary>
        /// Set at the start of run; it must be filled before the first Get_Tabledata call,
        /// including the one in InitLogging.
        /// </summary>
        private static string connectionstring { get; set; } = "";
        /// <summary>
        /// Shared result holder: every Get_Tabledata call clears all its tables and refills
        /// Tables[0], so only the latest query result is available.
        /// </summary>
        private static DataSet dsdaten = new DataSet();
        /// <summary>
        /// When it holds rows and a call passes no parameter table, Get_Tabledata uses a copy of it
        /// as the stored-procedure parameters.
        /// </summary>
        private static DataTable SP_Parameters = new DataTable();

        static void Main(string[] args)
        {
            run();
        }
        /// <summary>
        /// Needs connectionstring to be set, because the query below runs against it. If no
        /// nlog_parameter row with ID 4 exists, Rows[0] throws and the run stops before anything is
        /// logged.
        /// </summary>
        public static void InitLogging()
        {
            Get_Tabledata("Select * from nlog_parameter WHERE ID=4", false, true);
            Logging.VersandstrasseLog.IntLogLevel = dsdaten.Tables[0].Rows[0]["LogLevel"].ToString();
            Logging.VersandstrasseLog.IntUserID = dsdaten.Tables[0].Rows[0]["LogUserID"].ToString();
            Logging.VersandstrasseLog.connectionstring = Settings.Default.LogConnectionstring;

            // Runs last so the database target receives the connection string assigned just above.
            VersandstrasseLog.init_logger();
        }
        private static void run()
        {

            connectionstring = Settings.Default.Connectionstring;
            InitLogging();
            // Subject to the same level and user filter as every later entry.
            Logging.VersandstrasseLog.Info("Start OnDocPaketversand", "OnDoc-Paketversand", "", "", "");
            string uri;
            uri = Settings.Default.RESTURI + "api/Send_Versandstrasse?paketid=";
                 string securityToken;
            securityToken = Settings.Default.APIKey;
            // The loop reads columns by position, so keep this order: 0 id, 1 package JSON, 2
            // creator number, 3 creator email. The inner join skips packages whose creator has no
            // mitarbeiter row, and isnull(signed,1) treats a NULL signed value as signed.
            string sqlstring = "SELECT dbo.Ondoc_Versandstrasse_Paket.id, dbo.Ondoc_Versandstrasse_Paket.paket, dbo.Ondoc_Versandstrasse_Paket.ersteller, dbo.mitarbeiter.email";
            sqlstring += " FROM dbo.Ondoc_Versandstrasse_Paket INNER JOIN dbo.mitarbeiter ON dbo.Ondoc_Versandstrasse_Paket.ersteller = dbo.mitarbeiter.mitarbeiternr";
            sqlstring += " where (dbo.Ondoc_Versandstrasse_Paket.versendet = 0) AND (dbo.Ondoc_Versandstrasse_Paket.geloescht = 0) AND (dbo.Ondoc_Versandstrasse_Paket.aktiv = 1 and (isnull(signed,1)=1)) ";
           sqlstring += " ORDER BY dbo.Ondoc_Versandstrasse_Paket.Versandoption";
            // is_SQL_String makes Get_Tabledata run this text unchanged instead of wrapping it in
            // "Select * from".
            Get_Tabledata(sqlstring, false, true);
            int intTotal = 0;
            int intOk = 0;
            int intFehler = 0;
            // The loop walks dsdaten.Tables[0], so nothing inside it may call Get_Tabledata, which
            // would clear the table being read. Each path through the body adds one to intTotal
            // and one to either intOk or intFehler.
            foreach (DataRow dr in dsdaten.Tables[0].Rows)
            {
                string paketid = "";
                string ersteller = "";
                // Holds the creator's email address (column 3), which later becomes the mail
                // recipient.
                ersteller = dr[3].ToString();
                paketid = dr[0].ToString();
                // Deserialized only to read partnernr for logging and mails; the raw JSON string
                // is what gets posted. A bad JSON value counts the package as failed and the run
                // goes on with the next one.
                Model.Versandpaket pk;
                try
                {
                    pk = JsonConvert.DeserializeObject<Model.Versandpaket>(dr[1].ToString());
                }
                catch (JsonException ex)
                {
                    Logging.VersandstrasseLog.Error("Paket-Verarbeitung: " + ex.Message, "OnDoc-Paketversand", paketid, "", "Start Versand");
                    intTotal++;
                    intFehler++;
                    continue;
                }
                Logging.VersandstrasseLog.Info("Paket-Verarbeitung", "OnDoc-Paketversand", paketid, pk.partnernr.ToString(), "Start Versand");
                // The stored JSON is posted as it is, not re-serialized from pk.
                string sendinfo = dr[1].ToString();
                Console.WriteLine(sendinfo);
                string url = uri + dr[0].ToString();

                WebRequest request;
                var json = Encoding.UTF8.GetBytes(sendinfo);

                request = WebRequest.Create(url);
                // ContentLength is the UTF-8 byte count, not the character count; for example, "ü"
                // is one character but two bytes.
                request.ContentLength = json.Length;
                request.ContentType = "application/json";
                request.Method = "POST";
                request.Headers["Authorization"] = "Bearer " + securityToken;
                // Counted before sending, so packages that fail with an exception are also
                // included in the total.
                intTotal++;
               
                try
                {
                    using (var stream = request.GetRequestStream()) 
                    {
                        stream.Write(json, 0, json.Length);
                        // The request body must be complete before GetResponse, which sends the
                        // request and waits for the reply.
                        stream.Close();
                        // For a non-success HTTP status, GetResponse throws a WebException, which
                        // lands in the catch below.
                        using (var responseStream = (request.GetResponse()).GetResponseStream())
                        {
                            string responseresult;
                            using (var sr = new StreamReader(responseStream))
                            {
                                responseresult = sr.ReadToEnd();
                            }
                            Logging.VersandstrasseLog.Info("Paket-Verarbeitung", "OnDoc-Paketversand", paketid, pk.partnernr.ToString(), "Ende Versand");
                            // Success depends only on this substring; any other body counts as a
                            // failure, even with an HTTP success status.
                            if (responseresult.Contains("archiviert"))
                            {
                                Logging.VersandstrasseLog.Info("Paket-Verarbeitung", "OnDoc-Paketversand", paketid, pk.partnernr.ToString(), "Ende Versand");
                                intOk++;
                            }
                            else
                            {
                                string message = "Guten Tag<br><br>Das Versand-Couvert Nr." + paketid + " / Kunde-Nr: " + pk.partnernr.ToString() + " konnte nicht versendet werden.";
                                message+="<br><br>Das Couvert liegt weiterhin im Postausgang und es stehen folgende Optionen zur Verfügung:<br>";
                                message += "- Prüfen, ob das Dokument im OnBase gesperrt ist und ggf. entsperren<br>";
                                message += "- Löschen des Versand-Couverts und die Dokumente manuell versenden<br>";
                                message += "- Nächsten Versand abwarten";
                                message+= "<br><br>";
                                message+= "Bei Fragen kannst du das Dokumentenmanagement kontaktieren: per Email an dm@bank.example oder telefonisch +41 00 000 00 00";
                                message+= "<br><br>--------------------------------------------<br>OnDoc";
                                // The admin address always gets this first mail, whichever branch
                                // follows.
                                sendmail(Settings.Default.adminmail, "OnDoc-Versandstrasse Fehler", message);
                                // With a subject prefix such as the default "INT: ", the second
                                // mail also goes to the admin; only an empty prefix sends it to
                                // the package creator.
                                if (Settings.Default.prefix_betreff != "")
                                {
                                    sendmail(Settings.Default.adminmail, "OnDoc-Versandstrasse:  Versandcouvert nicht versendet", message);
                                }
                                else
                                {
                                    sendmail(ersteller, "OnDoc-Versandstrasse:  Versandcouvert nicht versendet", message);
                                }
                              
                                Logging.VersandstrasseLog.Error("Paket-Verarbeitung", "OnDoc-Paketversand", paketid, pk.partnernr.ToString(), "Ende Versand");
                                intFehler++;
                            }

                        }
                    }
                }
                catch (Exception ex)
                {
                    string message = "Guten Tag<br><br>Das Versand-Couvert Nr." + paketid + " / Kunde-Nr: " + pk.partnernr.ToString() + " konnte nicht versendet werden.";
                    message += "<br><br>Das Couvert liegt weiterhin im Postausgang und es stehen folgende Optionen zur Verfügung:<br>";
                    message += "- Prüfen, ob das Dokument im OnBase gesperrt ist und ggf. entsperren<br>";
                    message += "- Löschen des Versand-Couverts und die Dokumente manuell versenden<br>";
                    message += "- Nächsten Versand abwarten";
                    message += "<br><br>";
                    message += "Bei Fragen kannst du das Dokumentenmanagement kontaktieren: per Email an dm@bank.example oder telefonisch +41 00 000 00 00";
                    message += "<br><br>--------------------------------------------<br>OnDoc";
                    sendmail(Settings.Default.adminmail, "OnDoc-Versandstrasse Fehler", message);
                    if (Settings.Default.prefix_betreff != "")
                    {
                        sendmail(Settings.Default.adminmail, "OnDoc-Versandstrasse:  Versandcouvert nicht versendet", message);
                    }
                    else
                    {
                        sendmail(ersteller, "OnDoc-Versandstrasse:  Versandcouvert nicht versendet", message);
                    }

                    Logging.VersandstrasseLog.Error("Paket-Verarbeitung: " + ex.Message, "OnDoc-Paketversand", paketid, pk.partnernr.ToString(), "Ende Versand");
                    intFehler++;
                }
            }
            // intOk plus intFehler equals intTotal in the summary below.
            Logging.VersandstrasseLog.Info("Ende OnDocPaketversand", "OnDoc-Paketversand", "", "", "");
            string resultmessage = "OnDoc Paketversand durchgeführt<br>Total Pakete:" + intTotal.ToString() + "<br>OK: " + intOk.ToString() + "<br>Fehler: " + intFehler.ToString();
            sendmail(Settings.Default.adminmail,"OnDoc-Versandstrasse: Versand abgeschlossen", resultmessage);
        }
        /// <summary>
        /// Fills and returns the shared dsdaten; on any error writes the message to the console and
        /// throws it on to the caller.
        /// </summary>
        private static DataTable Get_Tabledata(String Tablename, Boolean StoredProc = false, Boolean is_SQL_String = false, DataTable sp_params = null)
        {

            try
            {
                // An explicitly passed parameter table takes precedence over the shared
                // SP_Parameters.
                if (sp_params == null && SP_Parameters.Rows.Count > 0)
                {
                    sp_params = SP_Parameters.Copy();
                }

                

                SqlConnection conn = new SqlConnection();
                // Removing all tables also detaches any DataTable returned by an earlier call.
                dsdaten.Tables.Clear();
                conn.ConnectionString = connectionstring;
                SqlDataAdapter da = new SqlDataAdapter("", conn);
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                if (StoredProc)
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    if (Tablename.IndexOf("@@Mandantnr@@") > 0) Tablename = Tablename.Replace("@@Mandantnr@@", "");
                    cmd.CommandText = Tablename;
                    try
                    {
                        // Any exception while adding parameters, including a null sp_params, is
                        // swallowed, and the procedure runs with the parameters added so far.
                        foreach (DataRow row in sp_params.Rows)
                        {
                            // Every parameter is sent as VarChar with its value converted to a
                            // string.
                            cmd.Parameters.Add(row["Paramname"].ToString(), SqlDbType.VarChar);
                            cmd.Parameters[cmd.Parameters.Count - 1].Value = row["Paramvalue"].ToString();
                        }
                    }
                    catch
                    {

                    }
                }
                else
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "Select * from " + Tablename;
                }
                // Replaces CommandText in both branches; CommandType stays StoredProcedure when
                // StoredProc is also true.
                if (is_SQL_String) cmd.CommandText = Tablename;
                da.SelectCommand = cmd;
               
                conn.Open();
                // Because the DataSet was just cleared, "Daten1" becomes Tables[0], which is what
                // the method returns.
                da.Fill(dsdaten, "Daten1");
                conn.Close();
                return dsdaten.Tables[0];
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
        }
      
        /// <summary>
        /// Failures are logged and not rethrown, so a failed mail never interrupts the package
        /// loop.
        /// </summary>
        private static void sendmail(string empfaenger, string betreff, string message)
        {
            MailMessage msg = new MailMessage();
            SmtpClient sc = new SmtpClient();
            msg.From = new MailAddress("OnDoc@bank.example");
            // The prefix from the settings is put in front of each subject; for example, "INT: "
            // plus "OnDoc-Versandstrasse Fehler".
            msg.Subject = Settings.Default.prefix_betreff+betreff;
            msg.IsBodyHtml = true;
            msg.Body = message;

            sc.Host = Settings.Default.smtphost;

            sc.Port = 25;
            sc.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
            try
            {
                // An empty or malformed address throws here and is logged like a failed send.
                msg.To.Add(empfaenger);
                sc.Send(msg);
                // Both outcomes are logged through VersandstrasseLog, so they only appear when its
                // filters allow Info or Error.
                Logging.VersandstrasseLog.Info("Mailversand and " + empfaenger + " erfolgt", "OnDoc-Paketversand", "", "", "");
            }
            catch (Exception ex)
            {
                Logging.VersandstrasseLog.Error( "Mailversand and " + empfaenger + " nicht erfolgt", "OnDoc-Paketversand", "", "", "");
            }
            // Reached on success and on failure, so both objects are always disposed.
            msg.Dispose();
            sc.Dispose();
        }
    }
    }
