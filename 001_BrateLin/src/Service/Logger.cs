using System;
using System.Diagnostics;
using System.IO;

namespace BrateLin.Service
{
    /// <summary>
    /// Logging: writes to ProgramData\EAgent\logs\bratelin.log, a mirror copy
    /// under ProgramData\EAgent\engine\logs-mirror\, the Application event
    /// log under the "EAgent" source for any threat quarantine event, and
    /// the console (when running interactively).
    /// </summary>
    public static class Logger
    {
        public const string EventSource = "EAgent";
        private const string _logFileName = "bratelin.log";
        private static string _logFile;
        // v3.5.3 — second log mirror at %ProgramData%\EAgent\engine\logs-mirror\
        // with its own independent file handle, so the decision trail survives
        // even when the primary log cannot be written.
        private static string _mirrorFile;
        private static bool _eventLogOk;
        private static bool _debug;
        public static bool DebugEnabled { get { return _debug; } set { _debug = value; } }

        /// <summary>v3.5.6 — public read-only accessor for the active log path.</summary>
        public static string LogFile { get { return _logFile; } }

        public static void Init()
        {
            // Everything lives under %ProgramData%\EAgent.
            string dataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                EventSource);
            string logsDir = Path.Combine(dataDir, "logs");
            // This call is outside any try, so a failure to create the logs folder propagates out
            // of Init.
            Directory.CreateDirectory(logsDir);
            _logFile = Path.Combine(logsDir, _logFileName);
            // v3.5.3 mirror — best-effort, never block boot on it.
            try
            {
                string mirrorDir = Path.Combine(dataDir, "engine", "logs-mirror");
                Directory.CreateDirectory(mirrorDir);
                _mirrorFile = Path.Combine(mirrorDir, _logFileName);
            }
            catch { _mirrorFile = null; }
            // The event source is checked only once, here. Threat never writes to the event log if
            // the source was missing at Init.
            try { _eventLogOk = EventLog.SourceExists(EventSource); } catch { _eventLogOk = false; }
            try
            {
                // Debug logging turns on if diag.flag exists in either the data folder or its
                // engine subfolder.
                _debug = File.Exists(Path.Combine(dataDir, "diag.flag"))
                      || File.Exists(Path.Combine(dataDir, "engine", "diag.flag"));
            }
            catch { _debug = false; }
        }

        public static void Info(string msg)  { Write("INFO",  msg); }
        public static void Warn(string msg)  { Write("WARN",  msg); }
        public static void Error(string msg) { Write("ERROR", msg); }
        /// <summary>
        /// The message is only evaluated by callers. The level check happens here, before
        /// formatting.
        /// </summary>
        public static void Debug(string msg) { if (_debug) Write("DEBUG", msg); }

        /// <summary>Always lands in Application event log when source is
        /// registered, regardless of level filter.</summary>
        public static void Threat(string malware, string originalPath, string quarantinedAs)
        {
            // A null quarantinedAs is logged as "QUARANTINE FAILED".
            var msg = malware + " | " + originalPath + " -> " + (quarantinedAs ?? "QUARANTINE FAILED");
            Write("THREAT", msg);
            if (_eventLogOk)
            {
                try
                {
                    // The event text omits quarantinedAs. Every entry uses event ID 1001 at
                    // Warning level.
                    EventLog.WriteEntry(EventSource,
                        "Threat quarantined by BRATELIN\n\nMalware: " + malware + "\nFile: " + originalPath,
                        EventLogEntryType.Warning, 1001);
                }
                catch { /* event log writes can fail silently in some hosted contexts */ }
            }
        }

        private static readonly object _lock = new object();

        private static void Write(string level, string msg)
        {
            // Timestamps use local time, with no zone marker.
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, level, msg);
            // One lock serializes both file appends and the console write, so lines keep the same
            // order in both files.
            lock (_lock)
            {
                // Before Init, _logFile is null and lines reach only the mirror (also null) and
                // the console.
                try { if (_logFile != null) File.AppendAllText(_logFile, line + Environment.NewLine); }
                catch { /* never let logging crash the service */ }
                // v3.5.3 mirror — always written even on first-write-failure
                // of primary so post-mortem has decision trail.
                try { if (_mirrorFile != null) File.AppendAllText(_mirrorFile, line + Environment.NewLine); }
                catch { /* mirror is best-effort */ }
                if (Environment.UserInteractive) Console.WriteLine(line);
            }
        }
    }
}
