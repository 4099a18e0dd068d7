using System;
using System.Diagnostics;
using System.IO;

namespace BrateLin.Engine
{
    /// <summary>
    /// Guards genuine Windows system files against the most destructive false positive:
    /// quarantining a file Windows needs. A file in a protected system folder that is a
    /// Windows file (Microsoft-signed, or carrying Microsoft version information after an
    /// infector broke its signature) is cured in place or alerted on, never quarantined.
    /// A foreign binary merely dropped into a system folder is not a Windows file and may be
    /// quarantined on a confirmed detection.
    /// </summary>
    public static class SystemFileProtectionGate
    {
        // Folders under %windir% that hold the operating system itself. Windows\Temp and the
        // other writable folders are not listed, nor is System32\Tasks (task files that malware
        // writes there must stay removable).
        private static readonly string[] ProtectedSubdirs =
        {
            "System32", "SysWOW64", "Sysnative", "WinSxS", "servicing", "SystemApps",
            "ImmersiveControlPanel", "Microsoft.NET",
        };

        private static readonly string[] UnprotectedUnderSystem32 =
        {
            @"System32\Tasks", @"SysWOW64\Tasks", @"System32\spool\PRINTERS", @"System32\LogFiles",
        };

        // Windows binaries that live directly in %windir%.
        private static readonly string[] WindowsRootFiles =
        {
            "explorer.exe", "regedit.exe", "notepad.exe", "hh.exe", "winhlp32.exe", "bfsvc.exe",
            "splwow64.exe", "write.exe", "helppane.exe", "twain_32.dll",
        };

        // File-infector families: they patch a host file in place, so the host stays a
        // genuine file that carries the virus.
        private static readonly string[] InfectorFamilies =
        {
            "expiro", "xpiro", "virut", "sality", "ramnit", "neshta", "parite", "jadtre", "floxif",
            "induc", "madang", "nimnul", "slugin", "grenam", "elkern", "mabezat", "tenga", "viking",
            "funlove", "alman", "chir", "lamer", "pioneer", "wapomi", "vobfus", "virlock", "nabucur",
            "patched", "fileinfector", "file-infector", "infector",
        };

        /// <summary>The Windows folder; under a host without one the default C:\Windows is
        /// used so that Windows paths still compare.</summary>
        internal static string WindowsDir
        {
            get
            {
                string w = null;
                try { w = Environment.GetFolderPath(Environment.SpecialFolder.Windows); } catch { }
                if (string.IsNullOrEmpty(w)) { try { w = Environment.GetEnvironmentVariable("SystemRoot"); } catch { } }
                if (string.IsNullOrEmpty(w)) w = @"C:\Windows";
                return w.Replace('/', '\\').TrimEnd('\\');
            }
        }

        /// <summary>True for a file in a protected Windows system location (System32,
        /// SysWOW64, WinSxS, servicing, ...), or one of the Windows binaries directly in
        /// %windir%. Location only: the file need not exist.</summary>
        public static bool IsProtectedSystemFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                string p = path.Trim().Trim('"').Replace('/', '\\');
                if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p.Substring(4);
                string win = WindowsDir;
                if (!p.StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase)) return false;
                string rel = p.Substring(win.Length + 1);
                foreach (string u in UnprotectedUnderSystem32)
                    if (rel.StartsWith(u + "\\", StringComparison.OrdinalIgnoreCase)) return false;
                foreach (string d in ProtectedSubdirs)
                    if (rel.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                if (rel.IndexOf('\\') < 0)
                    foreach (string f in WindowsRootFiles)
                        if (rel.Equals(f, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>True when a detected file must not be quarantined because it is a genuine
        /// Windows system file; <paramref name="reason"/> then names what identified it.</summary>
        public static bool ShouldSkipQuarantine(string path, string malwareName, out string reason)
        {
            reason = null;
            try
            {
                if (!IsProtectedSystemFile(path)) return false;
                string what = string.IsNullOrEmpty(malwareName) ? "detection" : malwareName;
                // A valid Microsoft signature (embedded or catalog) marks the file as Windows'
                // own, unchanged on disk.
                if (CatalogTrust.IsTrustedSigned(path))
                {
                    reason = "Microsoft-signed Windows system file (" + what + ") — alert only, recommend sfc /scannow";
                    return true;
                }
                // An infector breaks the signature but leaves the version resource: the file is
                // still the Windows file and is cured in place rather than taken away.
                string company = null;
                try { if (File.Exists(path)) company = FileVersionInfo.GetVersionInfo(path).CompanyName; } catch { }
                if (!string.IsNullOrEmpty(company) && company.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    reason = "Windows system file with a broken signature (" + what + ") — cure in place or sfc /scannow";
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>True for a file-infector (virus) detection: the host file itself carries
        /// the code, so when a cure fails the file is quarantined (reversibly) even on a
        /// protected path.</summary>
        public static bool IsInPlaceInfector(string malwareName)
        {
            if (string.IsNullOrEmpty(malwareName)) return false;
            try
            {
                if (ThreatNameNormalizer.Normalize(malwareName).Category == "Virus") return true;
                string n = malwareName.ToLowerInvariant();
                foreach (string f in InfectorFamilies)
                    if (n.Contains(f)) return true;
            }
            catch { }
            return false;
        }
    }
}
