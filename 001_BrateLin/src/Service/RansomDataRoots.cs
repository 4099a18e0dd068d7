using System;
using System.Collections.Generic;
using System.IO;

namespace BrateLin.Service
{
    // Business-data folders outside the user profiles that the ransomware guard also covers:
    // the top-level folders of every fixed, ready drive other than the Windows drive
    // (D:\Accounts, E:\Shares ...), without system, hidden, program or vault folders.
    public static class RansomDataRoots
    {
        private static readonly HashSet<string> SkipNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System Volume Information", "Windows", "Program Files", "Program Files (x86)", "ProgramData",
            "Recovery", "PerfLogs", "Boot", "Config.Msi", "MSOCache", "Users", "Documents and Settings",
            "EAgent", "Intel", "AMD", "NVIDIA", "Drivers", "OneDriveTemp",
        };

        public static List<string> ExtraRoots()
        {
            var res = new List<string>();
            string sysRoot = null;
            try { sysRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); } catch { }
            DriveInfo[] drives;
            try { drives = DriveInfo.GetDrives(); } catch { return res; }
            foreach (var d in drives)
            {
                try
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    string root = d.RootDirectory.FullName;
                    // Drive-letter volumes only ("D:\").
                    if (root.Length != 3 || root[1] != ':') continue;
                    if (!string.IsNullOrEmpty(sysRoot) && string.Equals(root, sysRoot, StringComparison.OrdinalIgnoreCase)) continue;
                    foreach (var dir in Directory.GetDirectories(root))
                    {
                        try
                        {
                            string name = Path.GetFileName(dir);
                            if (string.IsNullOrEmpty(name) || name.StartsWith("$") || name.StartsWith(".") || SkipNames.Contains(name)) continue;
                            var attr = File.GetAttributes(dir);
                            if ((attr & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                            res.Add(dir);
                        }
                        catch { }
                    }
                }
                catch { }
            }
            return res;
        }

        // Folders that get the data-drive canaries: the first max data roots.
        public static List<string> CanaryFolders(int max)
        {
            var all = ExtraRoots();
            if (max >= 0 && all.Count > max) all.RemoveRange(max, all.Count - max);
            return all;
        }
    }
}
