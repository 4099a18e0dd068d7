using System;
using System.Collections.Generic;
using System.IO;

namespace BrateLin.Engine
{
    /// <summary>
    /// Paths the user reviewed and chose to ignore after a suspicious-process alert (the UI's
    /// "ignore" on a detection). Kept one path a line in the data folder, so the choice
    /// survives restarts and the process guard stops alerting on them.
    /// </summary>
    public static class SuspiciousReview
    {
        private static readonly object _lock = new object();
        private static HashSet<string> _cache;
        private static DateTime _cacheStamp;

        private static string ListPath
        {
            get { return Path.Combine(BrateLinSettings.DataDir, "suspicious-ignored.txt"); }
        }

        /// <summary>True when the user chose to ignore alerts for this path.</summary>
        public static bool IsIgnored(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                lock (_lock) { return Load().Contains(path.Trim()); }
            }
            catch { return false; }
        }

        /// <summary>Records the user's choice to ignore alerts for this path.</summary>
        public static bool Ignore(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                lock (_lock)
                {
                    string p = path.Trim();
                    // Paths are stored one a line, so one holding a line break cannot be kept.
                    if (p.IndexOf('\n') >= 0 || p.IndexOf('\r') >= 0) return false;
                    if (Load().Contains(p)) return true;
                    Directory.CreateDirectory(Path.GetDirectoryName(ListPath));
                    File.AppendAllText(ListPath, p + Environment.NewLine);
                    _cache = null;
                    return true;
                }
            }
            catch { return false; }
        }

        // The list is re-read whenever the file's write time changes.
        private static HashSet<string> Load()
        {
            DateTime stamp = DateTime.MinValue;
            try { if (File.Exists(ListPath)) stamp = File.GetLastWriteTimeUtc(ListPath); } catch { }
            if (_cache != null && stamp == _cacheStamp) return _cache;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (stamp != DateTime.MinValue)
                    foreach (string ln in File.ReadAllLines(ListPath))
                    {
                        string t = ln.Trim();
                        if (t.Length > 0) set.Add(t);
                    }
            }
            catch { }
            _cache = set; _cacheStamp = stamp;
            return set;
        }
    }
}
