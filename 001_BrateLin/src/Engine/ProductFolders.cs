using System;
using System.Collections.Generic;
using System.IO;
using BrateLin.Engine;

namespace BrateLin.Agent
{
    /// <summary>
    /// The folders the agent itself owns: the install folder (where the engine and the
    /// service run from), the machine-wide data folder and the per-user data folder. The
    /// quarantine vault sits inside the data folder but holds malware, not agent files.
    /// </summary>
    public static class ProductFolders
    {
        /// <summary>Folders the running binaries were loaded from. The application base and
        /// the engine assembly's own folder both count, so a shadow-copied load still names
        /// the real install folder.</summary>
        public static IList<string> InstallDirs
        {
            get
            {
                var dirs = new List<string>();
                try { Add(dirs, AppDomain.CurrentDomain.BaseDirectory); } catch { }
                try
                {
                    string cb = typeof(ProductFolders).Assembly.CodeBase;
                    if (!string.IsNullOrEmpty(cb)) Add(dirs, Path.GetDirectoryName(new Uri(cb).LocalPath));
                }
                catch { }
                try { Add(dirs, Path.GetDirectoryName(typeof(ProductFolders).Assembly.Location)); } catch { }
                return dirs;
            }
        }

        /// <summary>Every root whose contents are the agent's own (install, data, per-user data).</summary>
        public static IList<string> Roots
        {
            get
            {
                var roots = new List<string>(InstallDirs);
                try { Add(roots, BrateLinSettings.DataDir); } catch { }
                try
                {
                    string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (!string.IsNullOrEmpty(local)) Add(roots, Path.Combine(local, ProductInfo.LocalAppDataBrand));
                }
                catch { }
                return roots;
            }
        }

        /// <summary>The quarantine vault (data folder\quarantine).</summary>
        public static string QuarantineDir
        {
            get { try { return Path.Combine(BrateLinSettings.DataDir, "quarantine"); } catch { return null; } }
        }

        private static void Add(List<string> list, string dir)
        {
            // Empty entries would match every path, so they are never added.
            if (string.IsNullOrEmpty(dir)) return;
            dir = dir.TrimEnd('\\', '/');
            if (dir.Length == 0) return;
            foreach (var d in list) if (string.Equals(d, dir, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(dir);
        }
    }
}
