using System;
using System.IO;

namespace BrateLin.Engine
{
    /// <summary>
    /// Remembers (across restarts) the names of threats whose files were queued
    /// for delete-on-reboot.
    /// </summary>
    public static class RebootFlag
    {
        /// <summary>
        /// The path is fixed at type initialization; a machine-wide folder lets it survive restarts
        /// and be read by other processes.
        /// </summary>
        public static readonly string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent", "reboot-needed.flag");

        public static void Set(string malwareName)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                // Names are appended rather than overwritten so several threats can queue before
                // one reboot; duplicates are removed when read.
                File.AppendAllText(Path, (malwareName ?? "malware") + Environment.NewLine);
            }
            catch { /* best effort */ }
        }

        public static bool IsSet()
        {
            // An empty file counts as not set, so a truncated flag does not report a pending
            // reboot.
            try { return File.Exists(Path) && new FileInfo(Path).Length > 0; }
            catch { return false; }
        }

        /// <summary>Unique names of threats that queued a delete-on-reboot.</summary>
        public static string[] Names()
        {
            try
            {
                if (!File.Exists(Path)) return Array.Empty<string>();
                var names = new System.Collections.Generic.List<string>();
                foreach (var raw in File.ReadAllLines(Path))
                {
                    // Blank lines are dropped and duplicates keep their first position.
                    var t = raw.Trim();
                    if (t.Length > 0 && !names.Contains(t)) names.Add(t);
                }
                return names.ToArray();
            }
            catch { return Array.Empty<string>(); }
        }

        public static void Clear()
        {
            try { if (File.Exists(Path)) File.Delete(Path); }
            catch { /* best effort */ }
        }
    }

    /// <summary>
    /// A flag file that exists while a scan is running. Callers are reference
    /// counted: the file is created by the first Set and deleted by the matching
    /// last Clear.
    /// </summary>
    public static class ScanActiveFlag
    {
        public static readonly string Path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent", "scan-active.flag");

        private static readonly object _gate = new object();
        /// <summary>
        /// Holder count kept in this process only; the file on disk carries no count.
        /// </summary>
        private static int _refs;

        /// <summary>Adds a holder; creates the flag for the first one.</summary>
        public static void Set()
        {
            lock (_gate)
            {
                // Only the 0 to 1 transition writes the file; later holders just raise the count.
                if ((++_refs) != 1) return;
                try
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                    File.WriteAllText(Path, "1");
                }
                catch { /* best effort */ }
            }
        }

        /// <summary>Releases a holder; deletes the flag when the last one is gone.
        /// Does nothing when no holder remains.</summary>
        public static void Clear()
        {
            lock (_gate)
            {
                // An unmatched Clear is ignored so the count never goes negative.
                if (_refs <= 0) return;
                // The file is deleted only when the last holder releases it.
                if ((--_refs) != 0) return;
                try { if (File.Exists(Path)) File.Delete(Path); }
                catch { /* best effort */ }
            }
        }

        public static bool IsSet()
        {
            // Reports the file only, so a file left behind by an earlier process also reads as
            // set.
            try { return File.Exists(Path); }
            catch { return false; }
        }
    }
}
