/*
 * Keeps one exempt folder prefix and a restore flag in volatile static fields, so readers on any
 * thread see the latest values without locking.
 */
using System;

namespace BrateLin.Engine
{
    /// <summary>
    /// Holds the folder currently exempted from ransomware checks (with a trailing
    /// backslash) and a flag marking an active restore.
    /// </summary>
    public static class RansomBackupExempt
    {
        private static volatile string _dir;
        private static volatile bool _restore;

        public static void SetActive(string dir)
        {
            try
            {
                // Trailing slashes are trimmed and exactly one backslash added, so "D:\Backup/"
                // becomes "D:\Backup\" and the prefix test cannot match a sibling such as
                // "D:\Backup2".
                string d = string.IsNullOrWhiteSpace(dir) ? null : dir.TrimEnd('\\', '/') + "\\";
                _dir = d;
            }
            catch { _dir = null; }
        }

        public static void Clear()
        {
            _dir = null;
        }

        public static void SetRestoreActive(bool on)
        {
            _restore = on;
        }

        public static bool RestoreActive
        {
            get { return _restore; }
        }

        public static bool IsExempt(string path)
        {
            // Reads the field once into a local, so a concurrent Clear cannot change it between
            // the empty check and the comparison.
            string d = _dir;
            if (string.IsNullOrEmpty(d) || string.IsNullOrEmpty(path)) return false;
            try { return path.StartsWith(d, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
    }
}
