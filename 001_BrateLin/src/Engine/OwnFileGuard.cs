using System;
using System.IO;
using BrateLin.Agent;

namespace BrateLin.Engine
{
    /// <summary>
    /// Self-protection: tells whether a path is one of the product's own files or folders, so
    /// that no scan, kill, quarantine or startup clean-up ever acts on the agent itself. Items
    /// held in the quarantine vault are malware kept by the agent, not the agent's own files.
    /// </summary>
    public static class OwnFileGuard
    {
        /// <summary>True for a path inside the install folder, the data folder or the per-user
        /// data folder (the quarantine vault excepted).</summary>
        public static bool IsOwn(string path)
        {
            try
            {
                string p = Norm(path);
                if (p == null) return false;
                if (IsQuarantinedImage(path)) return false;
                foreach (string root in ProductFolders.Roots)
                    if (Under(p, Norm(root))) return true;
            }
            catch { }
            return false;
        }

        /// <summary>True for a process image that the agent itself ships: only binaries in the
        /// install folder run as the product.</summary>
        public static bool IsOwnProcessImage(string path)
        {
            try
            {
                string p = Norm(path);
                if (p == null) return false;
                foreach (string dir in ProductFolders.InstallDirs)
                    if (Under(p, Norm(dir))) return true;
            }
            catch { }
            return false;
        }

        /// <summary>True for an image that sits in the quarantine vault. A process still running
        /// from there is a quarantined threat that stayed alive.</summary>
        public static bool IsQuarantinedImage(string path)
        {
            try
            {
                string p = Norm(path);
                return p != null && Under(p, Norm(ProductFolders.QuarantineDir));
            }
            catch { return false; }
        }

        // Full path with one separator style and no trailing separator; null for an empty path.
        private static string Norm(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string p = path.Trim().Trim('"');
            if (p.Length == 0) return null;
            // A path that cannot be normalized is compared as given.
            try { if (Path.IsPathRooted(p) && (Path.DirectorySeparatorChar == '\\' || p.IndexOf('\\') < 0)) p = Path.GetFullPath(p); } catch { }
            return p.Replace('/', '\\').TrimEnd('\\');
        }

        private static bool Under(string path, string root)
        {
            if (string.IsNullOrEmpty(root)) return false;
            return path.Equals(root, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
        }
    }
}
