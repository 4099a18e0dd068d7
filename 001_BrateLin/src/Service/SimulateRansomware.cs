/*
 * Writes a simulated ransomware-block event into the data directory, using one UTC timestamp and
 * fixed sample values across three outputs. It replaces ransom-event.json with a full event record
 * via a temp file and appends a one-line JSON entry to quarantine_log.jsonl. It also appends a
 * tab-separated line to logs/ransom-guard.log. Any exception is caught and reported through the
 * log callback instead of being thrown.
 */
using System;
using System.IO;
using System.Text;
using BrateLin.Engine;

namespace BrateLin.Service
{
    public static class SimulateRansomware
    {
        public static void Fire(Action<string> log)
        {
            // A null callback becomes a no-op, so the later log calls and the catch block need no
            // null checks.
            log = log ?? (_ => { });
            try
            {
                string dir = BrateLinSettings.DataDir;
                // Creating an existing folder does nothing; the folders must exist because the
                // file writes below do not create them.
                Directory.CreateDirectory(dir);
                string logDir = Path.Combine(dir, "logs");
                Directory.CreateDirectory(logDir);

                // Round-trip format on a UTC time gives ISO 8601 with a trailing Z, the same
                // string in all three records.
                string ts = DateTime.UtcNow.ToString("o");
                string image = @"C:\Users\Public\Downloads\SIMULATED-ransom-payload.exe";
                string trigger = "SIMULATED — canary tripped: _TQ-Draft-Confidential.docx";
                string sampleHint = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "_TQ-Draft-Confidential.docx");

                // 1) Last-event JSON
                var sb = new StringBuilder(320);
                sb.Append('{');
                sb.Append("\"eventTimeUtc\":\"").Append(ts).Append("\",");
                sb.Append("\"pid\":0,");
                sb.Append("\"image\":\"").Append(Esc(image)).Append("\",");
                sb.Append("\"reason\":\"simulated\",");
                sb.Append("\"trigger\":\"").Append(Esc(trigger)).Append("\",");
                sb.Append("\"hintPath\":\"").Append(Esc(sampleHint)).Append("\",");
                sb.Append("\"entropy\":0.00,");
                sb.Append("\"killedCount\":0,");
                sb.Append("\"resistedCount\":0,");
                sb.Append("\"outcome\":\"simulated\",");
                sb.Append("\"dismissed\":false,");
                sb.Append("\"family\":\"Ransom.Simulated\"");
                sb.Append('}');
                string jsonPath = Path.Combine(dir, "ransom-event.json");
                string tmp = jsonPath + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                // File.Move fails when the target exists, so the old file is deleted first;
                // writing to the temp file first keeps a half-written JSON out of jsonPath.
                if (File.Exists(jsonPath)) File.Delete(jsonPath);
                File.Move(tmp, jsonPath);

                string line = "{\"type\":\"ransom-blocked\",\"eventTimeUtc\":\"" + ts + "\",\"pid\":0,\"image\":\"" + Esc(image) + "\",\"reason\":\"simulated\",\"trigger\":\"" + Esc(trigger) + "\",\"hintPath\":\"" + Esc(sampleHint) + "\"}";
                File.AppendAllText(Path.Combine(dir, "quarantine_log.jsonl"), line + Environment.NewLine);

                // 2) Plain-text log
                string text = ts + "\treason=simulated\tpid=0\timage=" + image + "\tsample=" + sampleHint + "\tentropy=0.00\toutcome=SIMULATED\r\n";
                // Paths here are written raw, not escaped, since this log is tab-separated text
                // rather than JSON.
                File.AppendAllText(Path.Combine(logDir, "ransom-guard.log"), text);

                log("[ransom-guard] SIMULATED event fired — alert window should open in the tray");
            }
            catch (Exception ex)
            {
                // Only the message is reported; the caller gets no exception and cannot tell which
                // file, if any, was written.
                log("[ransom-guard] simulate failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so a"b\ becomes a\"b\\ without
        /// re-doubling the added backslash; null becomes an empty string.
        /// </summary>
        private static string Esc(string s)
        {
            if (s == null) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
