using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BrateLin.Engine;
using MisaTro.AntiMalware;
using Xunit;

namespace BrateLin.Tests
{
    // The main UI (CALRITRO) is WPF, which does not run under Mono: these tests call its Bridge
    // directly, without a window, against the files in BrateLinSettings.DataDir and the scan pipe.
    // Files the tests touch are put back afterwards. The pipe test shares the "ScanPipe"
    // collection so it never runs beside another user of the pipe name.
    [Collection("ScanPipe")]
    public class MainUiTests
    {
        private static string D(params string[] parts)
        {
            var all = new List<string> { BrateLinSettings.DataDir };
            all.AddRange(parts);
            return Path.Combine(all.ToArray());
        }

        private static void Gone(params string[] paths) { foreach (var p in paths) if (File.Exists(p)) File.Delete(p); }

        // Saves the given DataDir files and puts them back (or removes them) on Dispose.
        internal sealed class Keep : IDisposable
        {
            private readonly Dictionary<string, byte[]> _saved = new Dictionary<string, byte[]>();
            public Keep(params string[] paths)
            {
                foreach (var p in paths)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    _saved[p] = File.Exists(p) ? File.ReadAllBytes(p) : null;
                }
            }
            public void Dispose()
            {
                foreach (var kv in _saved)
                {
                    try
                    {
                        if (kv.Value != null) File.WriteAllBytes(kv.Key, kv.Value);
                        else if (File.Exists(kv.Key)) File.Delete(kv.Key);
                    }
                    catch { }
                }
            }
        }

        [Fact]
        public void SettingsSettersWriteTheFileTheEngineReads()
        {
            using (new Keep(BrateLinSettings.FilePath))
            {
                var b = new Bridge(null);
                b.SetRealtime(false);
                b.SetOdExtractMB(-5);
                b.SetVaultQuota("500");
                b.SetAutoBackupTime("25:61");
                b.SetStartupSetting("monitor", false);
                b.SetUsbInsertBehavior("off");
                var s = BrateLinSettings.Load();
                Assert.False(s.RealtimeEnabled);
                Assert.Equal(0, s.OdMaxExtractMB);
                Assert.Equal(200, s.RansomVaultQuotaGB);
                Assert.Equal("13:30", s.BmigAutoTime);
                Assert.False(s.SysGuardPersistence);
                Assert.False(s.UsbAutoScanOnInsertion);
                // Not stored in the file: a file at the current version still loads with it on.
                Assert.True(s.RansomGuardV2);
                // The getters read the same file back.
                Assert.Contains("\"monitor\":false", b.GetStartupSettings());
                Assert.Contains("\"time\":\"13:30\"", b.GetAutoBackup());
            }
        }

        [Fact]
        public void DetectionAndEngineLogsAreNewestFirst()
        {
            string f = D("logs", "detections.jsonl"), log = D("logs", "bratelin.log");
            using (new Keep(f, log))
            {
                File.WriteAllText(f, "{\"n\":1}\n\ngarbage\n{\"n\":2}\r\n{\"n\":3}\n");
                var b = new Bridge(null);
                Assert.Equal("[{\"n\":3},{\"n\":2},{\"n\":1}]", b.GetDetectionLog());
                // Engine log lines are sorted into kinds and the leading [tag] is dropped.
                File.WriteAllText(log, "2024-01-01 10:00:00 [INFO] On-demand scan complete\nshort\n" +
                                       "2024-01-01 10:00:01 [threat] EICAR quarantined\n");
                Assert.Equal("[{\"time\":\"2024-01-01 10:00:00\",\"type\":\"scan\",\"msg\":\"On-demand scan complete\"}]", b.GetLogs("scan"));
                Assert.StartsWith("[{\"time\":\"2024-01-01 10:00:01\",\"type\":\"realtime\"", b.GetLogs("all"));
            }
        }

        [Fact]
        public void PruneScanCacheDropsWhatOnDemandModeWouldNotScan()
        {
            string enc = D("engine", "scan-cache.bin"), leg = D("engine", "scan-cache.txt");
            using (new Keep(BrateLinSettings.FilePath, enc, leg))
            {
                Gone(enc);
                var s = BrateLinSettings.Load();
                s.OdScanMode = "custom";
                s.OdIncludeExts = new List<string> { "exe" };
                s.Save();
                File.WriteAllText(leg, "v3\nC:\\a.exe|1|2\nC:\\b.txt|1|2\nC:\\c.EXE|1|2\n");
                Assert.Equal(1, new Bridge(null).PruneScanCacheToMode());
                // The pruned cache is written encrypted and the plaintext one is gone.
                Assert.False(File.Exists(leg));
                Assert.Equal("v3\nC:\\a.exe|1|2\nC:\\c.EXE|1|2\n", CacheCrypto.ReadTextFile(enc));
                // Nothing left to drop: the cache stays as it is.
                Assert.Equal(0, new Bridge(null).PruneScanCacheToMode());
            }
        }

        [Fact]
        public void ScanStartRaisesTheHeartbeatUntilTheRunIsLogged()
        {
            using (new Keep(D("scan-running.flag"), D("scan-status.json"), D("scan_history.jsonl"),
                            D("quarantine", "quarantine_log.jsonl")))
            {
                var b = new Bridge(null);
                try
                {
                    b.NotifyScanStart("quick");
                    Assert.True(b.IsScanActive);
                    Assert.Contains("\"mode\":\"quick\"", b.GetScanStatus());
                    Assert.Contains("\"type\":\"scan-start\"", File.ReadAllText(D("quarantine", "quarantine_log.jsonl")));
                    // The threat list is stored as one compact array; what is not an array becomes [].
                    b.LogScanRunEx("quick", "C:\\", 10, 1, 1, "00:01", "[ {\"path\" : \"C:\\\\x.exe\"} ]", "done");
                    Assert.False(b.IsScanActive);
                    Assert.Equal("", b.GetScanStatus());
                    Assert.Contains("\"threatList\":[{\"path\":\"C:\\\\x.exe\"}]", b.GetScanRun(""));
                    b.LogScanRun("full", "C:\\", 1, 0, 0, "00:01", "{\"not\":\"array\"}");
                    Assert.Contains("\"threatList\":[]", b.GetScanHistory().Split('\n')[0]);
                }
                finally { b.Dispose(); }
            }
        }

        // A Run value of the current user (Mono keeps an emulated registry) is a row, returned
        // directly or posted to an attached page.
        [Fact]
        public void StartupManagerListsRowsOrPostsThemWhenAPageIsAttached()
        {
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            string value = "bl-startup-" + Guid.NewGuid().ToString("N");
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(runKey)) k.SetValue(value, @"C:\Tools\bl-app.exe --tray");
            try
            {
                Assert.Contains("\"name\":\"" + value + "\"", new Bridge(null).GetStartupEntries());
                string posted = null;
                var got = new ManualResetEventSlim();
                var b = new Bridge(json => { posted = json; got.Set(); });
                Assert.Equal("__async", b.GetStartupEntries());
                Assert.True(got.Wait(20000));
                Assert.StartsWith("{\"type\":\"startup\",\"rows\":[", posted);
                Assert.Contains("\"name\":\"" + value + "\"", posted);
            }
            finally { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(runKey, true)) k?.DeleteValue(value, false); }
        }

        [Fact]
        public void VaultPageIsCutFromTheManifestAndFollowsItsRewrite()
        {
            string m = D("vault-files.json");
            using (new Keep(m))
            {
                File.WriteAllText(m, "{\"files\":[" +
                    "{\"path\":\"C:\\\\d\\\\b.docx\",\"name\":\"b.docx\",\"cat\":\"Documents\",\"versions\":2,\"latestBytes\":5,\"vers\":[{\"snapUtc\":30,\"hash\":\"h2\"}]}," +
                    "{\"path\":\"C:\\\\d\\\\a.jpg\",\"name\":\"a.jpg\",\"cat\":\"Pictures\",\"versions\":1,\"latestBytes\":9,\"vers\":[{\"snapUtc\":10,\"hash\":\"h1\"}]}," +
                    "{\"path\":\"C:\\\\d\\\\c.txt\",\"name\":\"c.txt\",\"versions\":1,\"latestBytes\":1}]}");
                File.SetLastWriteTimeUtc(m, new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
                var b = new Bridge(null);
                string page = b.GetVaultPage("", "", "All", "2", "0", "2").Result;
                Assert.Contains("\"total\":3", page);
                Assert.True(page.IndexOf("a.jpg") < page.IndexOf("b.docx") && page.IndexOf("c.txt") < 0);
                Assert.Contains("\"cats\":{\"All\":3,", page);
                Assert.Contains("\"Miscellaneous\":1", page);
                // A rewritten manifest (new write time) is read again.
                File.WriteAllText(m, "{\"files\":[{\"path\":\"C:\\\\e.pdf\",\"name\":\"e.pdf\",\"cat\":\"Documents\",\"versions\":1,\"latestBytes\":2}]}");
                File.SetLastWriteTimeUtc(m, new DateTime(2024, 1, 2, 0, 0, 0, DateTimeKind.Utc));
                Assert.Contains("\"total\":1", b.GetVaultPage("", "", "All", "0", "0", "50").Result);
            }
        }

        [Fact]
        public void UpstreamDnsThatDoesNotAnswerIsNotSaved()
        {
            string mf = Path.Combine(BrateLinSettings.DataDir, "WebProtect", "upstream-manual.txt");
            using (new Keep(mf))
            {
                Gone(mf);
                Assert.StartsWith("That DNS server didn't respond", new Bridge(null).SetWebProtectUpstream("127.0.0.9"));
                Assert.False(File.Exists(mf));
            }
        }

        [Fact]
        public void UnlicensedMachineGetsTheFreeTierAndPaidFeaturesStayOff()
        {
            string flag = Path.Combine(BrateLinSettings.DataDir, "WebProtect", "enabled.flag");
            using (new Keep(BrateLinSettings.FilePath, D("license.json"), D("license-tier.txt"), D("tier-change.json"), flag))
            {
                Gone(D("license.json"), flag);
                var b = new Bridge(null);
                Assert.True(b.HasFeature("fileguard"));
                Assert.False(b.HasFeature("WebProtection"));
                Assert.False(b.HasFeature("NoSuchFeature"));
                Assert.Contains("\"tier\":0,", b.GetTierInfo());
                Assert.Contains("\"status\":\"Free\"", b.GetTierInfo());
                string feats = b.GetEnabledFeatures();
                Assert.Contains("\"FileGuard\"", feats);
                Assert.DoesNotContain("\"WebProtection\"", feats);
                // Turning the gated feature on keeps the choice but does not switch it live.
                Assert.Equal("", b.SetWebProtectMaster("1"));
                Assert.Equal("{\"enabled\":true,\"allowed\":false,\"live\":false}", b.GetWebProtectMaster());
                Assert.False(File.Exists(flag));
                // A licence that does not verify is no licence: no log-based RDP protection on it
                // (RdpGuard), no signature updates on an expired one (VdbUpdater).
                Assert.False(LicenseManager.RealtimeAllowed(new LicenseInfo { Status = LicenseStatus.Unregistered }));
                Assert.False(LicenseManager.UpdatesAllowed(new LicenseInfo { Status = LicenseStatus.Expired }));
            }
        }

        [Fact]
        public void PipeUnavailableGivesTheErrorReply()
        {
            // Nothing listens on the scan pipe: the connect times out and the page gets it as an error.
            string r = new Bridge(null).VaultBackupNow().Result;
            Assert.StartsWith("{\"error\":", r);
            Assert.DoesNotContain("no response", r);
        }

        [Fact]
        public void AdminPromptUnlocksOnlyWithTheSettingsPassword()
        {
            string flag = D("admin-unlocked.flag");
            using (new Keep(BrateLinSettings.FilePath, flag))
            {
                Gone(flag);
                var s = BrateLinSettings.Load();
                s.UiAdminPassword = "Pw-16";
                s.Save();
                Assert.False(Bridge.TryAdminUnlock("admin"));
                Assert.False(Bridge.TryAdminUnlock(""));
                Assert.False(File.Exists(flag));
                Assert.True(Bridge.TryAdminUnlock("Pw-16"));
                Assert.True(File.Exists(flag));
                // A second main window's start leaves the unlock a running CALRITRO holds; one no
                // running CALRITRO holds is cleared.
                string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bl-ui-" + Guid.NewGuid().ToString("N"))).FullName;
                string exe = Path.Combine(dir, "CALRITRO");
                File.Copy("/bin/sleep", exe);
                using (var open = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "60") { UseShellExecute = false }))
                {
                    // Process.Start can return before the child has taken its new name.
                    Assert.True(ServiceTests.WaitFor(() => System.Diagnostics.Process.GetProcessesByName("CALRITRO").Length > 0, 15000));
                    Bridge.ClearLeftoverAdminUnlock();
                    Assert.True(File.Exists(flag));
                    open.Kill();
                    open.WaitForExit();
                }
                Directory.Delete(dir, true);
                Bridge.ClearLeftoverAdminUnlock();
                Assert.False(File.Exists(flag));
            }
        }
    }
}
