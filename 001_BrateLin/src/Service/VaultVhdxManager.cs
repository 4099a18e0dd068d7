using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace BrateLin.Service
{
    /// <summary>
    /// The vault's own virtual disk (vault.vhdx, NTFS, dynamically sized) mounted on a folder
    /// (vault-mnt) only while the vault is in use: built on first use, attached on demand through
    /// diskpart, and detached again after a spell without use so nothing can write to it while
    /// the vault is idle.
    /// </summary>
    public static class VaultVhdxManager
    {
        private const int VhdxSizeMB = 25600;                       // dynamic disk maximum
        private static readonly TimeSpan IdleDismount = TimeSpan.FromMinutes(30);
        private const int DiskpartTimeoutMs = 180000;

        private static readonly object _lock = new object();
        private static Action<string> _log = _ => { };
        private static Timer _idleTimer;
        private static string _vhdxPath;
        private static string _mountDir;
        private static bool _mounted;
        private static DateTime _lastUseUtc = DateTime.MinValue;

        public static void Configure(Action<string> log)
        {
            lock (_lock)
            {
                _log = log ?? (_ => { });
                if (_idleTimer == null)
                    _idleTimer = new Timer(_ => IdleTick(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>Mark the vault disk as in use (postpones the idle dismount).</summary>
        public static void Touch()
        {
            _lastUseUtc = DateTime.UtcNow;
        }

        /// <summary>Build (first time) and mount vhdxPath on mountDir. False when it can't be had.</summary>
        public static bool EnsureMounted(string vhdxPath, string mountDir)
        {
            lock (_lock)
            {
                try
                {
                    if (_mounted && string.Equals(_vhdxPath, vhdxPath, StringComparison.OrdinalIgnoreCase) && IsMountPoint(mountDir))
                    {
                        Touch();
                        return true;
                    }
                    Directory.CreateDirectory(mountDir);
                    string vf = vhdxPath.Replace("\"", "");
                    string mf = mountDir.TrimEnd('\\').Replace("\"", "");
                    var script = new StringBuilder();
                    if (!File.Exists(vhdxPath))
                    {
                        _log("[vhdx] creating " + vhdxPath + " (" + VhdxSizeMB + " MB dynamic)");
                        script.AppendLine("create vdisk file=\"" + vf + "\" maximum=" + VhdxSizeMB + " type=expandable");
                        script.AppendLine("select vdisk file=\"" + vf + "\"");
                        script.AppendLine("attach vdisk");
                        script.AppendLine("create partition primary");
                        script.AppendLine("format fs=ntfs quick label=TQVault");
                        script.AppendLine("assign mount=\"" + mf + "\"");
                    }
                    else
                    {
                        script.AppendLine("select vdisk file=\"" + vf + "\"");
                        script.AppendLine("attach vdisk");
                        script.AppendLine("select partition 1");
                        script.AppendLine("assign mount=\"" + mf + "\"");
                    }
                    Diskpart(script.ToString());
                    if (!IsMountPoint(mountDir))
                    {
                        _log("[vhdx] " + vhdxPath + " did not mount on " + mountDir);
                        return false;
                    }
                    _vhdxPath = vhdxPath;
                    _mountDir = mountDir;
                    _mounted = true;
                    Touch();
                    _log("[vhdx] mounted " + vhdxPath + " on " + mountDir);
                    return true;
                }
                catch (Exception ex)
                {
                    _log("[vhdx] mount failed: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>Detach the vault disk now (service stop).</summary>
        public static void DismountNow()
        {
            lock (_lock)
            {
                if (!_mounted || string.IsNullOrEmpty(_vhdxPath)) return;
                try
                {
                    string vf = _vhdxPath.Replace("\"", "");
                    Diskpart("select vdisk file=\"" + vf + "\"\r\ndetach vdisk\r\n");
                    _log("[vhdx] dismounted " + _vhdxPath);
                }
                catch (Exception ex) { _log("[vhdx] dismount failed: " + ex.Message); }
                _mounted = false;
            }
        }

        private static void IdleTick()
        {
            if (!_mounted) return;
            if (DateTime.UtcNow - _lastUseUtc < IdleDismount) return;
            DismountNow();
        }

        private static bool IsMountPoint(string dir)
        {
            try { return Directory.Exists(dir) && (File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0; }
            catch { return false; }
        }

        private static void Diskpart(string script)
        {
            string file = Path.Combine(Path.GetTempPath(), "tqvault-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, script);
            try
            {
                var psi = new ProcessStartInfo("diskpart.exe", "/s \"" + file + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    if (p == null) throw new InvalidOperationException("diskpart did not start");
                    p.OutputDataReceived += (s, e) => { };
                    p.ErrorDataReceived += (s, e) => { };
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    if (!p.WaitForExit(DiskpartTimeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        throw new TimeoutException("diskpart timed out");
                    }
                    if (p.ExitCode != 0) throw new InvalidOperationException("diskpart exit code " + p.ExitCode);
                }
            }
            finally
            {
                try { File.Delete(file); } catch { }
            }
        }
    }
}
