using System;
using System.Diagnostics;

namespace BrateLin.Service
{
    public static class VaultLockdown
    {
        private const string System = "*S-1-5-18";

        private const int IcaclsTimeoutMs = 30000; // never wait >30s for one icacls

        /// <summary>
        /// Steps run in order: SYSTEM becomes owner first, inherited entries are removed and SYSTEM
        /// gets full control, and the broad groups are dropped last. /C continues past per-file
        /// errors, and a failed step does not stop the next one.
        /// </summary>
        public static void Lock(string dir, Action<string> log = null)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                Icacls(dir, "/setowner \"" + System + "\" /T /C /Q", log);
                Icacls(dir, "/inheritance:r /grant:r \"" + System + "\":(OI)(CI)F /T /C /Q", log);
                Icacls(dir, "/remove:g *S-1-5-32-544 *S-1-5-32-545 *S-1-1-0 *S-1-5-11 /T /C /Q", log);
                if (log != null) log("[vault-lock] locked to SYSTEM-only: " + dir);
            }
            catch (Exception ex) { if (log != null) log("[vault-lock] lock failed: " + ex.Message); }
        }

        /// <summary>
        /// Reverses Lock: Administrators take ownership, both accounts get full control, and
        /// inheritance is turned back on.
        /// </summary>
        public static void Unlock(string dir, Action<string> log = null)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                Icacls(dir, "/setowner *S-1-5-32-544 /T /C /Q", log);
                Icacls(dir, "/grant *S-1-5-32-544:(OI)(CI)F \"" + System + "\":(OI)(CI)F /T /C /Q", log);
                Icacls(dir, "/inheritance:e /T /C /Q", log);
                if (log != null) log("[vault-lock] unlocked: " + dir);
            }
            catch (Exception ex) { if (log != null) log("[vault-lock] unlock failed: " + ex.Message); }
        }

        /// <summary>
        /// Exit codes are not checked; failures show only as an exception or a timeout in the log.
        /// </summary>
        private static void Icacls(string dir, string args, Action<string> log)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "icacls.exe",
                    Arguments = "\"" + dir + "\" " + args,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) return;
                    // Drain both pipes asynchronously so icacls never blocks on a full output buffer.
                    p.OutputDataReceived += (s, e) => { };
                    p.ErrorDataReceived += (s, e) => { };
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();

                    // Bound the wait so a stuck icacls can't hang the caller; past the timeout
                    // it is killed and we move on.
                    if (!p.WaitForExit(IcaclsTimeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        if (log != null) log("[vault-lock] icacls timed out — killed (best-effort lock): " + dir);
                    }
                }
            }
            catch (Exception ex) { if (log != null) log("[vault-lock] icacls error: " + ex.Message); }
        }
    }
}
