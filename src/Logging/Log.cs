/*
 * Wraps three NLog loggers in static classes that follow one pattern. Each class holds its own
 * connection string, level filter and user filter. init_logger pushes the connection string into
 * the database target of the same name. Each level method first asks DoLogging whether to write,
 * then stores its context values in NLog's process-wide GlobalDiagnosticsContext and logs the
 * message. Set the three properties before logging, and call init_logger after connectionstring,
 * because it copies the value at call time. Context keys such as Herkunft and Partnernr are shared
 * by name across the classes, so a value stays visible to later entries of any class until it is
 * overwritten.
 */
using System;
using System.Security.Principal;
using NLog;
using NLog.Targets;
using NLog.Config;

namespace Logging
{
	/// <summary>
	/// Logger for general entries that carry an origin and one free-text extra value; it uses the
	/// logger and the database target that are both named OnDoc.
	/// </summary>
	public class Logging
	{

        private static readonly NLog.Logger Logger = NLog.LogManager.GetLogger("OnDoc");

        /// <summary>
        /// Reaches the database target only through init_logger; changing it afterwards has no
        /// effect until init_logger runs again.
        /// </summary>
        public  static string connectionstring { get; set; } = "";
        /// <summary>
        /// Checked by substring against the level names Info, Warning, Error, Fatal, Trace and
        /// Debug; the empty default lets nothing through, so no entry is written until this is set.
        /// </summary>
        public static string IntLogLevel { get; set; }  = "";
        public static string IntUserID { get; set; }  = "*";

        /// <summary>
        /// Throws a NullReferenceException when NLog has no loaded configuration or no
        /// DatabaseTarget of this name, since FindTargetByName then returns null.
        /// </summary>
        public static void init_logger()
        {
           
            DatabaseTarget dbTarget = LogManager.Configuration.FindTargetByName<DatabaseTarget>("OnDoc");
            dbTarget.ConnectionString = connectionstring;
        }

		/// <summary>
		/// Each level method runs the same three steps; the context values are set before the log
		/// call so they are already in place when the entry is written.
		/// </summary>
		public static void Info(string message, string herkunft, string zusatz)
		{
			if (!DoLogging("Info")) return;
			// GDC values belong to the whole process, not to this call, so they stay set after the
			// method returns and are only replaced by the next Set on the same key.
			GlobalDiagnosticsContext.Set("Herkunft", herkunft);
			GlobalDiagnosticsContext.Set("Zusatz", zusatz);
			Logger.Info(message);
		}
		public static void Warning(string message, string herkunft, string zusatz)
		{
			if (!DoLogging("Warning")) return;
			GlobalDiagnosticsContext.Set("Herkunft", herkunft);
			GlobalDiagnosticsContext.Set("Zusatz", zusatz);
			Logger.Warn(message);
		}
		public static void Error(string message, string herkunft, string zusatz)
		{
			if (!DoLogging("Error")) return;
			GlobalDiagnosticsContext.Set("Herkunft", herkunft);
			GlobalDiagnosticsContext.Set("Zusatz", zusatz);
			Logger.Error(message);
		}
		public static void Fatal(string message, string herkunft, string zusatz)
		{
			if (!DoLogging("Fatal")) return;
			GlobalDiagnosticsContext.Set("Herkunft", herkunft);
			GlobalDiagnosticsContext.Set("Zusatz", zusatz);
			Logger.Fatal(message);
		}
		/// <summary>
		/// Filters on the level name "Trace" and writes at NLog's Trace level.
		/// </summary>
		public static void Trance(string message, string herkunft, string zusatz)
		{
			if (!DoLogging("Trace")) return;
			GlobalDiagnosticsContext.Set("Herkunft", herkunft);
			GlobalDiagnosticsContext.Set("Zusatz", zusatz);
			Logger.Trace(message);
		}
		public static void Debug(string message, string herkunft, string zusatz)
		{
			if (!DoLogging("Debug")) return;
			GlobalDiagnosticsContext.Set("Herkunft", herkunft);
			GlobalDiagnosticsContext.Set("Zusatz", zusatz);
			Logger.Debug(message);
		}

        /// <summary>
        /// Returns true only when the level name occurs anywhere in IntLogLevel and, unless
        /// IntUserID is "*", the current Windows account name occurs in IntUserID. Example: with
        /// IntLogLevel "Info;Error" and IntUserID "*", Info and Error calls are written and Warning
        /// calls are dropped.
        /// </summary>
        private static bool DoLogging(string Loglevel)
        {
            if (IntUserID != "*")
            {
                // The identity is read on every call rather than cached.
                if (IntUserID.Contains(WindowsIdentity.GetCurrent().Name)) // Filter nach User. 
                {
                    if (IntLogLevel.Contains(Loglevel))
                    {
                        return true;
                    }
                }
            }
            else
            {
                if (IntLogLevel.Contains(Loglevel))
                {
                    return true;
                }
            }
            // Reached whenever the user check or the level check fails, which includes the empty
            // default IntLogLevel.
            return false;
        }
	}
    /// <summary>
    /// Same filtering and setup as Logging, for entries tied to a document: it uses the logger and
    /// the database target named DocLog, and sets Dokumentid, Partnernr and Aktion in place of
    /// Zusatz.
    /// </summary>
    public class DocLog
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetLogger("DocLog");
        public static string connectionstring { get; set; } = "";
        public static string IntLogLevel { get; set; } = "";
        public static string IntUserID { get; set; } = "*";

        /// <summary>
        /// Must run after connectionstring is set; like the other init_logger methods, it fails
        /// when no DatabaseTarget named DocLog exists.
        /// </summary>
        public static void init_logger()
        {
            DatabaseTarget dbTarget = LogManager.Configuration.FindTargetByName<DatabaseTarget>("DocLog");
            dbTarget.ConnectionString = connectionstring;
        }

        public static void Info(string message, string herkunft, string dokumentid, string partnernr, string aktion)
        {
            if (!DoLogging("Info")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            // Herkunft and Partnernr use the same GDC keys as the other classes, so these calls
            // overwrite values those classes left behind, and the reverse.
            GlobalDiagnosticsContext.Set("Dokumentid", dokumentid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Info(message);
        }
        public static void Warning(string message, string herkunft, string dokumentid, string partnernr, string aktion)
        {
            if (!DoLogging("Warning")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            GlobalDiagnosticsContext.Set("Dokumentid", dokumentid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Warn(message);
        }
        public static void Error(string message, string herkunft, string dokumentid, string partnernr, string aktion)
        {
            if (!DoLogging("Error")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            GlobalDiagnosticsContext.Set("Dokumentid", dokumentid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Error(message);
        }
        public static void Fatal(string message, string herkunft, string dokumentid, string partnernr, string aktion)
        {
            if (!DoLogging("Fatal")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            GlobalDiagnosticsContext.Set("Dokumentid", dokumentid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Fatal(message);
        }
        /// <summary>
        /// Filters on "Trace", like Logging.Trance.
        /// </summary>
        public static void Trance(string message, string herkunft, string dokumentid, string partnernr, string aktion)
        {
            if (!DoLogging("Trace")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            GlobalDiagnosticsContext.Set("Dokumentid", dokumentid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Trace(message);
        }
        public static void Debug(string message, string herkunft, string dokumentid, string partnernr, string aktion)
        {
            if (!DoLogging("Debug")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            GlobalDiagnosticsContext.Set("Dokumentid", dokumentid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Debug(message);
        }

        /// <summary>
        /// Same rule as Logging.DoLogging, applied to this class's own IntLogLevel and IntUserID.
        /// </summary>
        private static bool DoLogging(string Loglevel)
        {
            if (IntUserID != "*")
            {
                if (IntUserID.Contains(WindowsIdentity.GetCurrent().Name)) // Filter nach User. 
                {
                    if (IntLogLevel.Contains(Loglevel))
                    {
                        return true;
                    }
                }
            }
            else
            {
                if (IntLogLevel.Contains(Loglevel))
                {
                    return true;
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Variant for package-shipping entries: it uses the logger and the database target named
    /// Versandstrasse, with Paketid in place of Dokumentid. The shipping program configures and
    /// uses this class.
    /// </summary>
    public class VersandstrasseLog
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetLogger("Versandstrasse");
        /// <summary>
        /// The shipping program fills this from its settings before calling init_logger.
        /// </summary>
        public static string connectionstring { get; set; } = "";
        public static string IntLogLevel { get; set; } = "";
        public static string IntUserID { get; set; } = "*";

        /// <summary>
        /// Must run after connectionstring is set, because the target receives the value current at
        /// this moment.
        /// </summary>
        public static void init_logger()
        {
            DatabaseTarget dbTarget = LogManager.Configuration.FindTargetByName<DatabaseTarget>("Versandstrasse");
            dbTarget.ConnectionString = connectionstring;
        }

        public static void Info(string message, string herkunft, string paketid, string partnernr, string aktion)
        {
            if (!DoLogging("Info")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            // Paketid is a separate key from DocLog's Dokumentid, so a Dokumentid set earlier
            // stays in the context next to it.
            GlobalDiagnosticsContext.Set("Paketid", paketid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Info(message);
        }
        public static void Warning(string message, string herkunft, string paketid, string partnernr, string aktion)
        {
            if (!DoLogging("Warning")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            GlobalDiagnosticsContext.Set("Paketid", paketid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Warn(message);
        }
        public static void Error(string message, string herkunft, string paketid, string partnernr, string aktion)
        {
            if (!DoLogging("Error")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            GlobalDiagnosticsContext.Set("Paketid", paketid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Error(message);
        }
        public static void Fatal(string message, string herkunft, string paketid, string partnernr, string aktion)
        {
            if (!DoLogging("Fatal")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            GlobalDiagnosticsContext.Set("Paketid", paketid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Fatal(message);
        }
        /// <summary>
        /// Filters on "Trace" and writes at NLog's Trace level.
        /// </summary>
        public static void Trance(string message, string herkunft, string paketid, string partnernr, string aktion)
        {
            if (!DoLogging("Trace")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            GlobalDiagnosticsContext.Set("Paketid", paketid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Trace(message);
        }
        public static void Debug(string message, string herkunft, string paketid, string partnernr, string aktion)
        {
            if (!DoLogging("Debug")) return;
            GlobalDiagnosticsContext.Set("Herkunft", herkunft);
            GlobalDiagnosticsContext.Set("Paketid", paketid);
            GlobalDiagnosticsContext.Set("Partnernr", partnernr);
            GlobalDiagnosticsContext.Set("Aktion", aktion);
            Logger.Debug(message);
        }

        /// <summary>
        /// Same rule as the other DoLogging methods, using this class's own settings.
        /// </summary>
        private static bool DoLogging(string Loglevel)
        {
            if (IntUserID != "*")
            {
                if (IntUserID.Contains(WindowsIdentity.GetCurrent().Name)) // Filter nach User. 
                {
                    if (IntLogLevel.Contains(Loglevel))
                    {
                        return true;
                    }
                }
            }
            else
            {
                if (IntLogLevel.Contains(Loglevel))
                {
                    return true;
                }
            }
            return false;
        }
    }

}
