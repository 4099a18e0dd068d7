using System;
using System.Collections.Generic;
using System.IO;

namespace BrateLin.Service
{
    // Finds the data folders of common accounting packages other than Tally (TallyLocator):
    // QuickBooks company files, Busy's DATA folder and Sage Accounts data. Only folders that
    // exist are returned.
    public static class BusinessDataLocator
    {
        public static List<string> DetectDataFolders(Action<string> log)
        {
            var found = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var dir in Candidates()) Add(found, seen, dir, log);
            return found;
        }

        private static IEnumerable<string> Candidates()
        {
            var list = new List<string>();
            try
            {
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                if (!string.IsNullOrEmpty(docs)) list.Add(Path.Combine(docs, "Intuit", "QuickBooks", "Company Files"));
            }
            catch { }
            try
            {
                string pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                if (!string.IsNullOrEmpty(pd)) list.Add(Path.Combine(pd, "Sage", "Accounts"));
            }
            catch { }
            try
            {
                foreach (var d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                        list.Add(Path.Combine(d.RootDirectory.FullName, "BusyWin", "DATA"));
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        private static void Add(List<string> found, HashSet<string> seen, string dir, Action<string> log)
        {
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                string full = Path.GetFullPath(dir).TrimEnd('\\', '/');
                if (!seen.Add(full)) return;
                found.Add(full);
                if (log != null) log("[bizdata] data folder " + full);
            }
            catch { }
        }
    }
}
