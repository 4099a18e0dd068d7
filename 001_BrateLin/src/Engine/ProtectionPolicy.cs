using System;
using System.Collections.Generic;
using System.IO;

namespace BrateLin.Engine
{
    /// <summary>
    /// Which processes and images are critical to Windows: killing or removing them would
    /// crash or cripple the machine, so no guard acts on them. A critical name outside its
    /// genuine folder is an impersonator and is not protected.
    /// </summary>
    public static class ProtectionPolicy
    {
        private static readonly HashSet<string> CriticalImages = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe",
            "lsaiso.exe", "svchost.exe", "dwm.exe", "fontdrvhost.exe", "ntoskrnl.exe", "sihost.exe",
            "explorer.exe", "taskhostw.exe", "runtimebroker.exe", "spoolsv.exe", "audiodg.exe",
            "conhost.exe", "dllhost.exe", "wmiprvse.exe", "searchindexer.exe", "ctfmon.exe",
            "userinit.exe", "logonui.exe", "consent.exe", "trustedinstaller.exe", "tiworker.exe",
            "securityhealthservice.exe", "msmpeng.exe", "nissrv.exe", "mpdefendercoreservice.exe",
            "startmenuexperiencehost.exe", "shellexperiencehost.exe", "textinputhost.exe",
        };

        // Kernel pseudo-processes report a bare name instead of an image path.
        private static readonly HashSet<string> PseudoProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System", "Registry", "Secure System", "Memory Compression", "Idle", "System Idle Process",
        };

        /// <summary>True for a Windows-critical process image: a critical name in its genuine
        /// Windows or Defender folder, or a kernel pseudo-process.</summary>
        public static bool IsSystemCritical(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                string p = path.Trim().Trim('"').Replace('/', '\\');
                if (PseudoProcesses.Contains(p)) return true;
                int slash = p.LastIndexOf('\\');
                if (slash < 0) return false;
                string name = p.Substring(slash + 1);
                if (!CriticalImages.Contains(name)) return false;
                // A Windows name outside its genuine folder (svchost.exe in %windir% itself) is
                // malware posing as the process.
                if (MalwareRemovalBurst.IsSystemNameImpersonator(p)) return false;
                string dir = p.Substring(0, slash);
                string win = SystemFileProtectionGate.WindowsDir;
                // Anywhere under %windir% except its writable temp and debug folders.
                if (dir.Equals(win, StringComparison.OrdinalIgnoreCase)) return true;
                if (dir.StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    string rel = dir.Substring(win.Length + 1);
                    return !(rel.StartsWith("Temp", StringComparison.OrdinalIgnoreCase)
                          || rel.StartsWith("Debug", StringComparison.OrdinalIgnoreCase)
                          || rel.StartsWith(@"System32\Tasks", StringComparison.OrdinalIgnoreCase));
                }
                // Defender's engine runs from its Program Files folder or its ProgramData
                // platform folders.
                string d = dir + "\\";
                return d.IndexOf(@":\Program Files\Windows Defender\", StringComparison.OrdinalIgnoreCase) >= 0
                    || d.IndexOf(@":\Program Files (x86)\Windows Defender\", StringComparison.OrdinalIgnoreCase) >= 0
                    || d.IndexOf(@":\ProgramData\Microsoft\Windows Defender\Platform\", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }
    }
}
