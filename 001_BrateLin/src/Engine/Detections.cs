/*
 * Records each blocked item as one JSON object per line in a log file under the machine-wide
 * application-data folder, and mirrors a plain-text line into a diagnostic log in the same folder.
 * Log builds the JSON by hand, escaping every string field through J, and performs both appends
 * under one lock so lines from concurrent callers do not interleave. Category is a separate
 * keyword lookup that turns a raw threat name into a broad label. Every failure inside Log is
 * swallowed, so logging never throws into the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrateLin.Engine
{
    // Human-readable record of what MisaTro blocked, and by which guard.
    // Written as JSON-lines so the UI can read it without extra parsing libs.
    public static class Detections
    {
        /// <summary>
        /// Guard names passed as the guard argument of Log; they are written verbatim into both
        /// logs.
        /// </summary>
        public const string FileGuard = "File Guard";
        public const string ScriptGuard = "Script Guard";
        public const string ProcessGuard = "Process Guard";
        public const string RansomGuard = "Ransom Guard";
        public const string UsbGuard = "USB Guard";
        public const string DeepInspect = "Deep Inspection";
        public const string SystemGuard = "System Guard";

        /// <summary>
        /// Shared by every call to Log so the JSON append and the mirrored line happen as one unit
        /// per detection.
        /// </summary>
        static readonly object _lock = new object();

        static string LogPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent", "logs");
            // Runs on every call; CreateDirectory does nothing when the folder already exists, so
            // the first detection on a fresh machine still has somewhere to write.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "detections.jsonl");
        }

        public static void Log(string guard, string threat, string category, string path, string action)
        {
            try
            {
                var sb = new StringBuilder(256);
                sb.Append('{');
                // The round-trip "o" format in UTC with invariant culture gives a sortable ISO
                // 8601 timestamp with fractional seconds and a Z suffix, independent of the
                // machine's locale.
                sb.Append("\"ts\":\"").Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append("\",");
                sb.Append("\"guard\":").Append(J(guard)).Append(',');
                sb.Append("\"threat\":").Append(J(threat)).Append(',');
                sb.Append("\"category\":").Append(J(category)).Append(',');
                sb.Append("\"path\":").Append(J(path)).Append(',');
                sb.Append("\"action\":").Append(J(action));
                sb.Append('}');
                lock (_lock)
                {
                File.AppendAllText(LogPath(), sb.ToString() + Environment.NewLine, Encoding.UTF8);
                // Also mirror into the human diagnostic log so a single tail shows everything.
                try {
                    // The diagnostic line uses local time and the raw, unescaped field values; the
                    // inner catch keeps a failure here from affecting the JSON line, which has
                    // already been appended.
                    string plog = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent", "logs"), "bratelin.log");
                    string pline = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " [INFO] [detection] " + guard + " | " + threat + " | " + category + " | " + action + " | " + path;
                    File.AppendAllText(plog, pline + Environment.NewLine, Encoding.UTF8);
                } catch {}
                }
            }
            catch { }
        }

        // Map a raw threat name to a friendly category for the UI.
        public static string Category(string threat)
        {
            // Null or empty names get the same catch-all label as names that match no rule.
            if (string.IsNullOrEmpty(threat)) return "Malware";
            string t = threat.ToLowerInvariant();
            // Rules run in order and the first match wins, so "Trojan.Cryptor" is labelled
            // Ransomware because "crypt" is tested before "trojan"; all tests are substring checks
            // on the lower-cased name.
            if (t.Contains("ransom") || t.Contains("crypt") || t.Contains("filecrypter")) return "Ransomware";
            if (t.Contains("backdoor") || t.Contains("rat") || t.Contains("njrat") || t.Contains("asyncrat") || t.Contains("quasar") || t.Contains("remcos")) return "Backdoor";
            if (t.Contains("spy") || t.Contains("stealer") || t.Contains("keylog")) return "Spyware";
            if (t.Contains("worm")) return "Worm";
            if (t.Contains("dropper") || t.Contains("downloader")) return "Dropper";
            if (t.Contains("exploit") || t.Contains("cve") || t.Contains("shellcode")) return "Exploit";
            // This is the only rule that tests a prefix: a name beginning with "js" counts as
            // Script even without the word script.
            if (t.Contains("script") || t.StartsWith("js") || t.Contains("powershell") || t.Contains("vba")) return "Script";
            if (t.Contains("adware") || t.Contains("pua") || t.Contains("riskware") || t.Contains("suspect")) return "PUA";
            if (t.Contains("trojan")) return "Trojan";
            if (t.Contains("heuristic") || t.Contains("behavior")) return "Heuristic";
            return "Malware";
        }

        /// <summary>
        /// Produces a quoted JSON string literal; null becomes an empty string literal rather than
        /// JSON null, so every field in a log line is present as a string.
        /// </summary>
        internal static string J(string s)
        {
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
