/*
 * Appends one JSON line per cure-failed file to a queue file in the data directory. At drain time
 * it reads every line, extracts the path value, returns each distinct path once, and deletes the
 * queue. A lock serializes appends; the name and timestamp fields are written but never read back
 * here.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BrateLin.Engine
{
    /// <summary>
    /// Queue for files that produced a cure-failed detection.  Boot-time cure
    /// drains this at the next reboot and deletes the file before anything
    /// loads it.
    ///
    /// Entries are appended as JSON lines; DrainPaths returns the de-duplicated
    /// paths and clears the queue.
    /// </summary>
    public static class BootRemoveQueue
    {
        private static readonly object _lock = new object();

        private static string QueuePath()
        {
            try { return Path.Combine(BrateLinSettings.DataDir, "boot-remove.jsonl"); }
            catch { return null; }
        }

        public static void Add(string filePath, string malwareName)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath)) return;
                string qp = QueuePath();
                if (qp == null) return;
                lock (_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(qp));
                    // Backslashes are doubled before quotes are escaped, so C:\dir is stored as
                    // C:\\dir and JStr's unescaping turns it back into C:\dir.
                    string p = filePath.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    string n = (malwareName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                    File.AppendAllText(qp,
                        "{\"path\":\"" + p + "\",\"name\":\"" + n + "\",\"ts\":\"" +
                        DateTime.UtcNow.ToString("o") + "\"}\n");
                }
            }
            catch { }
        }

        /// <summary>
        /// Reports only that the queue file exists, not that it holds a usable line.
        /// </summary>
        public static bool HasPending()
        {
            try
            {
                string qp = QueuePath();
                return qp != null && File.Exists(qp);
            }
            catch { return false; }
        }

        public static List<string> DrainPaths()
        {
            var paths = new List<string>();
            try
            {
                string qp = QueuePath();
                if (qp == null || !File.Exists(qp)) return paths;
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string ln in File.ReadAllLines(qp))
                {
                    string p = JStr(ln, "path");
                    if (string.IsNullOrEmpty(p)) continue;
                    // Duplicates are compared case-insensitively, so a file queued twice comes
                    // back once, in first-seen order.
                    if (!seen.Add(p)) continue;
                    paths.Add(p);
                }
                // The queue is deleted even if some lines yielded no path; if deletion fails, the
                // paths are still returned and the file stays for a later drain.
                try { File.Delete(qp); } catch { }
            }
            catch { }
            return paths;
        }

        private static string JStr(string json, string key)
        {
            try
            {
                // The lazy match ends at the first quote not preceded by a backslash, so an
                // escaped quote inside the value does not cut it short.
                var m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"(.*?)(?<!\\\\)\"");
                if (!m.Success) return null;
                return m.Groups[1].Value.Replace("\\\\", "\\").Replace("\\\"", "\"");
            }
            catch { return null; }
        }
    }
}
