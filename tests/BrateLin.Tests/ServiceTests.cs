using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using BrateLin.Engine;
using BrateLin.Service;
using BrateLin.Tray;
using Xunit;

namespace BrateLin.Tests
{
    // The service core as --selftest starts it, with the tray's heartbeat pipe it arms (the
    // command pipe is in PipeTests, the signature reload in UiJobTests).
    [Collection("service-core")]
    public class ServiceTests
    {
        internal const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        private static string NewTemp()
        {
            string d = Path.Combine(Path.GetTempPath(), "bl-svc-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        internal static bool WaitFor(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; Thread.Sleep(100); }
            return cond();
        }

        private static string QuarantineLog()
        {
            string p = Path.Combine(BrateLinSettings.DataDir, "quarantine", Quarantine.LogFileName);
            try { return File.Exists(p) ? File.ReadAllText(p) : ""; } catch { return ""; }
        }

        [Fact]
        public void SelfTestPath_EicarInWatchedRootIsQuarantinedAndCleanFileStays()
        {
            string root = NewTemp();
            try
            {
                using (new ServiceJobTests.Snapshot(Path.Combine("quarantine", Quarantine.LogFileName), Path.Combine("logs", "detections.jsonl"),
                                                    "remediation_log.jsonl", "settings.json"))
                using (var core = new AntivirusCore())
                {
                    core.Start(AppDomain.CurrentDomain.BaseDirectory, new[] { root });
                    Thread.Sleep(400);
                    string clean = Path.Combine(root, "notes.txt");
                    string bad = Path.Combine(root, "incoming_download.txt");
                    File.WriteAllText(clean, "just a shopping list");
                    File.WriteAllText(bad, Eicar);

                    Assert.True(WaitFor(() => core.Detected > 0 && !File.Exists(bad), 60000), "EICAR not removed");
                    Assert.True(WaitFor(() => core.Scanned >= 2, 60000));
                    Assert.Equal(1, core.Detected);
                    Assert.True(File.Exists(clean));
                    // The detections line is the handler's last step (after the remediation line).
                    string detLog = Path.Combine(BrateLinSettings.DataDir, "logs", "detections.jsonl");
                    Assert.True(WaitFor(() => { try { return File.ReadAllText(detLog).Contains(bad.Replace("\\", "\\\\")); } catch { return false; } }, 10000));
                    Assert.Contains(bad.Replace("\\", "\\\\"), QuarantineLog());
                    // Its remediation left the line the main window shows as the last one.
                    Assert.Contains("\"path\":\"" + bad + "\",\"threat\":\"EICAR-Test-File\",\"removed\":[", new MisaTro.AntiMalware.Bridge(null).GetLastRemediation());

                    // Restored as the tray's quarantine window does (into the exclusions): the guard leaves it put.
                    string err;
                    var quar = new Quarantine(Path.Combine(BrateLinSettings.DataDir, "quarantine"));
                    Assert.True(quar.Restore(quar.GetItems().Find(i => i.OriginalPath == bad), BrateLinSettings.Load(), out err), err);
                    Thread.Sleep(1500);
                    Assert.True(File.Exists(bad));
                    Assert.Equal(1, core.Detected);

                    // The core armed the tray's heartbeat: the tray's watchdog pings it and gets PONG
                    // (it pings again on a miss, as its timer does).
                    MethodInfo tryPing = typeof(TrayHeartbeatWatchdog).GetMethod("TryPing", BindingFlags.NonPublic | BindingFlags.Instance);
                    var watchdog = new TrayHeartbeatWatchdog(null);
                    Assert.True(WaitFor(() => (bool)tryPing.Invoke(watchdog, null), 10000));
                }
            }
            finally { try { Directory.Delete(root, true); } catch { } }
        }

        [Fact]
        public void GuardSwitchedOnInSettingsReachesTheRunningService()
        {
            string root = NewTemp();
            try
            {
                using (new ServiceJobTests.Snapshot(Path.Combine("quarantine", Quarantine.LogFileName), Path.Combine("logs", "detections.jsonl"),
                                                    "remediation_log.jsonl", "settings.json"))
                using (var core = new AntivirusCore())
                {
                    // File Guard and Script Guard off at start; the test's folder is one of the guard's.
                    var s = BrateLinSettings.Load();
                    s.RealtimeEnabled = false; s.AmsiEnabled = false; s.WatchFolders = new List<string> { root };
                    s.Save();
                    core.Start(AppDomain.CurrentDomain.BaseDirectory, null);
                    var name = new byte[256];
                    Encoding.ASCII.GetBytes("PowerShell_switch-test").CopyTo(name, 0);
                    Func<uint> ask = () => ServiceJobTests.PipeAsk(AmsiIpcServer.PipeName, 0x54524551, name, Encoding.Unicode.GetBytes("Write-Host '" + Eicar + "'"), 0x54525350);
                    Assert.Equal(0u, ask());

                    // Switched on as the tray does (settings.json only): the AMSI pipe blocks, a dropped EICAR is quarantined.
                    s.RealtimeEnabled = true; s.AmsiEnabled = true;
                    s.Save();
                    Assert.True(WaitFor(() => ask() == 2u, 30000));
                    string bad = Path.Combine(root, "setup.com");
                    File.WriteAllText(bad, Eicar);
                    // The quarantine log line follows the move.
                    Assert.True(WaitFor(() => !File.Exists(bad) && QuarantineLog().Contains(bad.Replace("\\", "\\\\")), 60000), "EICAR not quarantined");
                }
            }
            finally { try { Directory.Delete(root, true); } catch { } }
        }
    }
}
