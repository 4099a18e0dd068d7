using System;
using System.Diagnostics;
using System.Management;

namespace BrateLin.Service
{
    /// <summary>
    /// Guards the volume shadow copies the vault's snapshots rely on: watches process starts
    /// (WMI Win32_ProcessStartTrace) and kills the shadow-wiping commands ransomware runs before
    /// encrypting (vssadmin delete shadows, wmic shadowcopy delete, wbadmin delete catalog, ...).
    /// </summary>
    public sealed class VaultShadowGuard
    {
        private readonly Action<string> _log;
        private readonly Action<string> _onBlocked;
        private ManagementEventWatcher _watcher;

        private static readonly string[] Tools = { "vssadmin.exe", "wmic.exe", "wbadmin.exe", "bcdedit.exe", "diskshadow.exe", "powershell.exe", "pwsh.exe" };

        /// <param name="onBlocked">Optional: told the command line of every blocked wipe.</param>
        public VaultShadowGuard(Action<string> log, Action<string> onBlocked)
        {
            _log = log ?? (_ => { });
            _onBlocked = onBlocked;
        }

        public void Start()
        {
            if (_watcher != null) return;
            var w = new ManagementEventWatcher(new WqlEventQuery("SELECT ProcessID, ProcessName FROM Win32_ProcessStartTrace"));
            w.EventArrived += (s, e) => { try { OnStart(e.NewEvent); } catch { } };
            w.Start();
            _watcher = w;
            _log("[vault-shadow] shadow-copy guard active");
        }

        public void Stop()
        {
            var w = _watcher;
            _watcher = null;
            if (w == null) return;
            try { w.Stop(); } catch { }
            try { w.Dispose(); } catch { }
        }

        private void OnStart(ManagementBaseObject ev)
        {
            string name = (ev["ProcessName"] as string ?? "").ToLowerInvariant();
            if (Array.IndexOf(Tools, name) < 0) return;
            int pid = Convert.ToInt32(ev["ProcessID"]);
            string cmd = CommandLine(pid);
            if (!IsShadowWipe(cmd)) return;
            try
            {
                using (var p = Process.GetProcessById(pid)) p.Kill();
                _log("[vault-shadow] BLOCKED shadow-copy wipe pid=" + pid + ": " + cmd);
            }
            catch (Exception ex) { _log("[vault-shadow] could not stop pid=" + pid + " (" + cmd + "): " + ex.Message); }
            try { _onBlocked?.Invoke(cmd); } catch { }
        }

        private static string CommandLine(int pid)
        {
            try
            {
                using (var q = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + pid))
                    foreach (ManagementObject m in q.Get())
                        using (m) return m["CommandLine"] as string ?? "";
            }
            catch { }
            return "";
        }

        /// <summary>True for a command that deletes or starves shadow copies or the backup catalog.</summary>
        internal static bool IsShadowWipe(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return false;
            string c = cmd.ToLowerInvariant();
            while (c.Contains("  ")) c = c.Replace("  ", " ");
            return c.Contains("delete shadows")
                || c.Contains("shadowcopy delete")
                || c.Contains("resize shadowstorage")
                || c.Contains("delete catalog")
                || c.Contains("delete systemstatebackup")
                || c.Contains("delete backup")
                || (c.Contains("win32_shadowcopy") && (c.Contains("delete") || c.Contains("remove-")))
                || (c.Contains("recoveryenabled") && c.Contains("no"));
        }
    }
}
