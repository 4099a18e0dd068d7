using System;
using System.Collections.Generic;
using System.IO;

namespace BrateLin.Service
{
    // Finds Tally (TallyPrime / Tally.ERP 9) company data folders so the vault can offer them
    // as business data: the data path named in each install's tally.ini, the install's own
    // Data folder, and the public default. Only folders that exist are returned.
    public static class TallyLocator
    {
        private static readonly string[] InstallNames = { "TallyPrime", "Tally.ERP9", "TallyERP9", "Tally" };

        public static List<string> DetectDataFolders(Action<string> log)
        {
            var found = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var inst in InstallDirs())
            {
                try
                {
                    if (!Directory.Exists(inst)) continue;
                    string ini = Path.Combine(inst, "tally.ini");
                    if (File.Exists(ini))
                    {
                        foreach (var line in File.ReadAllLines(ini))
                        {
                            int eq = line.IndexOf('=');
                            if (eq <= 0) continue;
                            string key = line.Substring(0, eq).Trim();
                            if (!key.Equals("Data", StringComparison.OrdinalIgnoreCase) &&
                                !key.Equals("Data Path", StringComparison.OrdinalIgnoreCase)) continue;
                            string val = line.Substring(eq + 1).Trim().Trim('"', '<', '>').Trim();
                            // A relative data path is relative to the install folder.
                            if (val.Length > 0 && !Path.IsPathRooted(val)) val = Path.Combine(inst, val);
                            Add(found, seen, val, log);
                        }
                    }
                    Add(found, seen, Path.Combine(inst, "Data"), log);
                }
                catch (Exception ex) { if (log != null) log("[tally] " + inst + ": " + ex.Message); }
            }
            try
            {
                string pub = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) ?? "");
                if (!string.IsNullOrEmpty(pub)) Add(found, seen, Path.Combine(pub, "TallyPrime", "data"), log);
            }
            catch { }
            return found;
        }

        // Install folders: under Program Files (both views) and at the root of each fixed drive.
        private static IEnumerable<string> InstallDirs()
        {
            var bases = new List<string>();
            try { bases.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)); } catch { }
            try { bases.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)); } catch { }
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    try { if (d.DriveType == DriveType.Fixed && d.IsReady) bases.Add(d.RootDirectory.FullName); } catch { }
                }
            }
            catch { }
            foreach (var b in bases)
            {
                if (string.IsNullOrEmpty(b)) continue;
                foreach (var n in InstallNames) yield return Path.Combine(b, n);
            }
        }

        private static void Add(List<string> found, HashSet<string> seen, string dir, Action<string> log)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
                if (!seen.Add(full)) return;
                found.Add(full);
                if (log != null) log("[tally] data folder " + full);
            }
            catch { }
        }
    }
}
