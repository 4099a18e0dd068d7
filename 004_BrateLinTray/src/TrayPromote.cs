using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BrateLin.Tray
{
    /// <summary>
    /// Flips the tray-icon visibility flag so our shield is VISIBLE in the notification
    /// area instead of buried behind the "^" chevron.
    ///
    /// Windows 11 hides the icon until the user promotes it from Settings > Personalization
    /// > Taskbar > Other system tray icons. We write the same registry value that setting writes:
    ///   HKCU\Control Panel\NotifyIconSettings\&lt;id&gt;\IsPromoted = 1
    /// keyed on ExecutablePath = our own exe.
    /// </summary>
    internal static class TrayPromote
    {
        /// <summary>
        /// Every failure is swallowed; at worst the icon stays where it is.
        /// </summary>
        public static void EnsurePromoted()
        {
            try
            {
                string exePath = ProcessPath();
                if (string.IsNullOrEmpty(exePath)) return;

                using (RegistryKey root = Registry.CurrentUser
                    .OpenSubKey(@"Control Panel\NotifyIconSettings", writable: true))
                {
                    if (root == null) return;
                    // Checks every remembered icon entry, because the subkey names do not say
                    // which program they belong to.
                    foreach (string id in root.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey sub = root.OpenSubKey(id, writable: true))
                            {
                                if (sub == null) continue;
                                string p = sub.GetValue("ExecutablePath") as string;
                                if (string.IsNullOrEmpty(p)) continue;
                                // Windows paths are case-insensitive, so the compare ignores case.
                                if (!string.Equals(p, exePath, StringComparison.OrdinalIgnoreCase) &&
                                    !string.Equals(ExpandKnownFolder(p), exePath, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                object cur = sub.GetValue("IsPromoted");
                                // Writes only when the value is missing, not a DWORD, or not 1, so
                                // a promoted entry is never rewritten.
                                if (!(cur is int) || (int)cur != 1)
                                    sub.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static string ProcessPath()
        {
            // MainModule can throw on access denial; the fallback builds the path from the base
            // directory.
            try { return Process.GetCurrentProcess().MainModule.FileName; } catch { }
            try
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JalmeTo.exe");
            }
            catch { }
            return null;
        }

        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        // Turns a stored path that begins with a known-folder identifier into a plain path.
        private static string ExpandKnownFolder(string p)
        {
            int end = p.IndexOf('}');
            Guid id;
            if (p[0] != '{' || end < 0 || !Guid.TryParse(p.Substring(0, end + 1), out id)) return p;
            IntPtr ptr;
            int hr = SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out ptr);
            try
            {
                if (hr != 0 || ptr == IntPtr.Zero) return p;
                return Marshal.PtrToStringUni(ptr) + p.Substring(end + 1);
            }
            finally { Marshal.FreeCoTaskMem(ptr); }
        }
    }
}
