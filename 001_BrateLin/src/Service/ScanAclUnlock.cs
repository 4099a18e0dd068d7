using System;
using System.Diagnostics;

namespace BrateLin.Service
{
    // Targeted unlock for an access-denied folder so it can be read and scanned:
    //   1) Protected locations (System Volume Information, the recycle bin, Config.Msi,
    //      $WinREAgent, $SysReset, $GetCurrent, and everything under the Windows folder) are
    //      never touched.
    //   2) Everything else gets its ownership taken and its deny entries removed via takeown +
    //      icacls run as hidden child processes, with read access granted to SYSTEM and
    //      Administrators.
    //   3) Nothing is deleted here.
    internal static class ScanAclUnlock
    {
        // Unlock one folder so it can be READ and SCANNED/classified — content is never deleted by this.
        // Returns false when the folder is on the protected denylist, or on error.
        public static bool TryUnlockForRead(string dir)
        {
            try
            {
                // Quotes are rejected because the path is placed inside quoted command-line
                // arguments.
                if (string.IsNullOrEmpty(dir)) return false;
                // A quote cannot occur in a valid path and would break out of the quoted argument.
                if (dir.IndexOf('"') >= 0) return false;
                // A volume root is refused, since the protected folders live directly under it.
                string trimmed = dir.TrimEnd('\\');
                string root = System.IO.Path.GetPathRoot(dir);
                if (!string.IsNullOrEmpty(root) && string.Equals(root.TrimEnd('\\'), trimmed, StringComparison.OrdinalIgnoreCase)) return false;
                // Otherwise enforced by the bare folder NAME (last path segment) — not any parent.
                string name = System.IO.Path.GetFileName(trimmed).ToLowerInvariant();
                // Only the last segment is compared, so a protected name anywhere else in the path
                // does not block the unlock.
                if (name == "system volume information" || name == "$recycle.bin" ||
                    name == "config.msi" || name == "$winreagent" || name == "$sysreset" || name == "$getcurrent") return false;
                try
                {
                    // A prefix match: any path starting with the Windows folder text is refused.
                    // If the folder cannot be resolved, only the name check protects.
                    string sysDir = Environment.GetFolderPath(System.Environment.SpecialFolder.Windows);
                    // Anything under the Windows folder never qualifies.
                    if (!string.IsNullOrEmpty(sysDir) && dir.StartsWith(sysDir, StringComparison.OrdinalIgnoreCase)) return false;
                    // A parent of the Windows folder would reach it through the recursive changes.
                    if (!string.IsNullOrEmpty(sysDir) && sysDir.StartsWith(trimmed + "\\", StringComparison.OrdinalIgnoreCase)) return false;
                }
                catch { }

                // Eligible: take ownership recursively, then remove deny entries and grant read
                // to SYSTEM and Administrators across the whole tree.
                RunHidden("takeown.exe", "/f \"" + dir + "\" /a /r /d y", 15000);
                // Deny entries are removed for Everyone (S-1-1-0), Authenticated Users (S-1-5-11)
                // and Users (S-1-5-32-545). Inheritable read and execute is granted to SYSTEM
                // (S-1-5-18) and Administrators (S-1-5-32-544). /c keeps going past errors.
                // takeown runs first so the owner can edit the ACL.
                RunHidden("icacls.exe", "\"" + dir + "\" /remove:d *S-1-1-0 *S-1-5-11 *S-1-5-32-545 /grant *S-1-5-18:(OI)(CI)(RX) *S-1-5-32-544:(OI)(CI)(RX) /t /c /q", 20000);
                Logger.Info("[scan-unlock] granted read on access-denied folder (likely malware): " + dir);
                // True means both tools were started, not that they succeeded. Their exit codes
                // are never checked.
                return true;
            }
            catch (Exception ex) { Logger.Info("[scan-unlock] error on " + dir + ": " + ex.Message); return false; }
        }

        /// <summary>
        /// Output is redirected and drained asynchronously so a full pipe cannot stall the child
        /// before the timeout. A child still running at the timeout is killed. Every error is
        /// swallowed.
        /// </summary>
        private static void RunHidden(string exe, string args, int timeoutMs)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(exe, args);
                psi.CreateNoWindow = true; psi.UseShellExecute = false;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    if (p == null) return;
                    try { p.BeginOutputReadLine(); p.BeginErrorReadLine(); } catch { }
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } }
                }
            }
            catch { }
        }
    }
}
