using System;
using System.IO;
using BrateLin.Engine;
using BrateLin.Service;
using MisaTro.AntiMalware;
using Xunit;

namespace BrateLin.Tests
{
    // Main UI jobs 5, 7, 9, 12 and 14 through the main window's Bridge; where a call goes over
    // the command pipe a service core is started, so the class shares the "ScanPipe" collection.
    [Collection("ScanPipe")]
    public class UiJobTests
    {
        private static string D(params string[] parts) { return Path.Combine(BrateLinSettings.DataDir, Path.Combine(parts)); }
        private static void Gone(string p) { if (File.Exists(p)) File.Delete(p); }

        // Job 5: a reviewed detection the user ignores is recorded by the service (the process
        // guard reads that list); a path that cannot be kept, or none, is refused.
        [Fact]
        public void IgnoredDetectionIsRecordedByTheService()
        {
            using (new MainUiTests.Keep(D("suspicious-ignored.txt")))
            using (var core = new AntivirusCore())
            {
                core.Start(AppDomain.CurrentDomain.BaseDirectory, new string[0]);
                var b = new Bridge(null);
                string p = Path.Combine(Path.GetTempPath(), "bl-review-" + Guid.NewGuid().ToString("N") + ".exe");
                Assert.Equal("{\"type\":\"ignore-suspicious\",\"ok\":true,\"status\":\"ignored\"}", b.IgnoreDetection(p));
                Assert.True(SuspiciousReview.IsIgnored(p));
                Assert.Equal("{\"type\":\"ignore-suspicious\",\"ok\":false,\"status\":\"failed\"}", b.IgnoreDetection("C:\\a\nb.exe"));
                Assert.Equal("{\"ok\":false,\"status\":\"no-path\"}", b.IgnoreDetection(""));
                // A file already gone cannot be quarantined.
                Assert.Equal("{\"type\":\"quarantine-path\",\"ok\":false,\"status\":\"not-found\"}", b.QuarantineDetection(p));
            }
        }

        // Job 7: without the cure helper (TQCure32.exe) scans and cures are refused; the cure
        // window's quarantine still backs the file up and removes it, and Undo brings it back.
        [Fact]
        public void CureWithoutTheHelperIsRefusedQuarantineAndUndoStillWork()
        {
            string eagent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent");
            string name = "bl-cure-" + Guid.NewGuid().ToString("N") + ".exe";
            string f = Path.Combine(Path.GetTempPath(), name);
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "curescanner.dll");
            using (new MainUiTests.Keep(Path.Combine(eagent, "logs", "cure-scan.log")))
            {
                try
                {
                    File.WriteAllText(f, "sample body");
                    var b = new Bridge(null);
                    Assert.Equal("{\"ok\":false,\"err\":\"no targets\"}", b.CureScanTargets(""));
                    // The stand-in helper is built beside the tests: its placeholder dll is taken away meanwhile.
                    File.Move(dll, dll + ".off");
                    try
                    {
                        Assert.Equal("{\"ok\":false,\"err\":\"cure engine not installed\"}", b.CureScanTargets(f));
                        Assert.Equal("{\"status\":\"failed\",\"reason\":\"engine-missing\"}", b.CureFileNow(f));
                    }
                    finally { File.Move(dll + ".off", dll); }
                    Assert.Equal("{\"ok\":false,\"err\":\"no backup\"}", b.CureUndo(f));
                    Assert.Equal("{\"status\":\"quarantined\",\"undo\":true}", b.CureQuarantineNow(f));
                    Assert.False(File.Exists(f));
                    Assert.Equal("{\"ok\":true}", b.CureUndo(f));
                    Assert.Equal("sample body", File.ReadAllText(f));
                    Assert.Equal("{\"status\":\"failed\",\"reason\":\"nofile\"}", b.CureQuarantineNow(f + ".gone"));
                }
                finally
                {
                    Gone(f);
                    string bk = Path.Combine(eagent, "cure-tool-backup");
                    if (Directory.Exists(bk)) foreach (var x in Directory.GetFiles(bk, "*_" + name)) File.Delete(x);
                }
            }
        }

        // Job 7 with the cure engine beside the program (the stand-in in stubs/CureEngine): a folder
        // scan posts the one infected file and a done line; a cure, or an Expiro repair, that cannot
        // repair the file reports it and leaves the original in place.
        [Fact]
        public void CureScanFindsTheInfectedFileAndAFailedCureLeavesIt()
        {
            const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
            string eagent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent");
            string name = "bl-cure-" + Guid.NewGuid().ToString("N") + ".com";
            string dir = Path.Combine(Path.GetTempPath(), "bl-cure-" + Guid.NewGuid().ToString("N"));
            string f = Path.Combine(dir, name);
            var posted = new System.Collections.Concurrent.BlockingCollection<string>();
            using (new MainUiTests.Keep(Path.Combine(eagent, "logs", "cure-scan.log"), D("engine", "tiq.db"), D("engine", "vdb-info.json")))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "clean.txt"), "sample body");
                    File.WriteAllText(f, Eicar);
                    var b = new Bridge(posted.Add);
                    Assert.Equal("{\"ok\":true}", b.CureScanTargets(dir));
                    string find = null, done = null;
                    Assert.True(posted.TryTake(out find, 30000) && posted.TryTake(out done, 30000));
                    Assert.Equal("{\"type\":\"cfind\",\"path\":\"" + f + "\",\"name\":\"EICAR-Test-File\",\"verdict\":\"infected\"}", find);
                    Assert.Equal("{\"type\":\"cdone\",\"scanned\":2,\"found\":1}", done);
                    Assert.Equal("{\"status\":\"failed\",\"name\":\"EICAR-Test-File\",\"verdict\":\"infected\",\"undo\":true}", b.CureFileNow(f));
                    Assert.Equal(Eicar, File.ReadAllText(f));

                    // The Expiro repair: a file the engine still finds as that family gets its original back.
                    File.AppendAllText(D("engine", "tiq.db"), "\nVirus.Win32.Expiro.test|Virus|text|bl-expiro-sample\n");
                    string host = Path.Combine(dir, "expiro-" + name);
                    File.WriteAllText(host, "MZ host bl-expiro-sample");
                    Assert.Equal("{\"status\":\"engine-cant-cure\",\"undo\":false}", b.CureExpiroTry(host));
                    Assert.Equal("MZ host bl-expiro-sample", File.ReadAllText(host));
                }
                finally
                {
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    string bk = Path.Combine(eagent, "cure-tool-backup");
                    if (Directory.Exists(bk)) foreach (var x in Directory.GetFiles(bk, "*" + name)) File.Delete(x);
                }
            }
        }

        // Job 9: with no history file the service answers the history; a file is read directly,
        // newest first. The auto backup run stays behind the licence.
        [Fact]
        public void AutoBackupIsRefusedUnlicensedAndHistoryIsNewestFirst()
        {
            string hist = D("bmig-history.jsonl");
            using (new MainUiTests.Keep(D("license.json"), D("license-tier.txt"), D("tier-change.json"), hist))
            using (var core = new AntivirusCore())
            {
                Gone(D("license.json"));
                Gone(hist);
                core.Start(AppDomain.CurrentDomain.BaseDirectory, new string[0]);
                var b = new Bridge(null);
                Assert.Equal("{\"type\":\"bmig-history\",\"runs\":[]}", b.GetBackupHistory());
                Assert.Equal("{\"type\":\"bmig-backup\",\"busy\":false,\"error\":\"unlicensed\"}", b.RunAutoBackupNow().Result);
                File.WriteAllText(hist, "{\"n\":1}\n\n{\"n\":2}\n");
                Assert.Equal("{\"type\":\"bmig-history\",\"runs\":[{\"n\":2},{\"n\":1}]}", b.GetBackupHistory());
            }
        }

        // Job 12: module toggles land in the settings the guards read, the tile shows the
        // feature unlicensed, and the guards' events are listed newest first only while on.
        [Fact]
        public void SystemGuardTogglesAndEventsFollowTheMasterSwitch()
        {
            string ev = D("system-guard-events.jsonl");
            using (new MainUiTests.Keep(BrateLinSettings.FilePath, D("license.json"), D("license-tier.txt"), D("tier-change.json"), ev))
            {
                Gone(D("license.json"));
                var b = new Bridge(null);
                b.SetSystemGuardModule("enabled", false);
                b.SetSystemGuardModule("DriverGuard", true);
                b.SetSystemGuardModule("nosuch", false);
                Assert.True(BrateLinSettings.Load().SysGuardDriverGuard);
                string g = b.GetSystemGuard();
                Assert.StartsWith("{\"licensed\":false,\"enabled\":false,", g);
                Assert.EndsWith("\"driverGuard\":true}", g);
                string e1 = "{\"ts\":\"2024-01-01T00:00:00Z\",\"module\":\"persistence\",\"kind\":\"service\"}";
                string e2 = "{\"ts\":\"2024-01-02T00:00:00Z\",\"module\":\"driver-guard\",\"kind\":\"driver\"}";
                File.WriteAllText(ev, e1 + "\r\nnot json\n" + e2 + "\n");
                Assert.Equal("[]", b.GetSystemGuardEvents());
                b.SetSystemGuardModule("Enabled", true);
                Assert.Equal("[" + e2 + "," + e1 + "]", b.GetSystemGuardEvents());
            }
        }

        // Job 14: "Check now" reaches the running updater (flag taken, the update server stand-in
        // asked, its verdict logged); "Reload" promotes a staged database and its
        // checksum into the running engine, and the database info shows the signature count
        // before and after.
        [Fact]
        public void UpdateCheckAndReloadReachTheUpdaterAndDbInfoFollows()
        {
            string e = D("engine"), db = Path.Combine(e, "tiq.db"), log = Path.Combine(e, "vdb-update.log");
            string served = Path.Combine(Path.GetTempPath(), "bl-vdb-" + Guid.NewGuid().ToString("N"));
            using (new MainUiTests.Keep(D("vdb-check-now.flag"), D("vdb-baseurl.txt"), D("vdb-events.log"), db, db + ".new", log,
                                        Path.Combine(e, "vdb-info.json"), Path.Combine(e, "vdb-status.json"), Path.Combine(e, "vdb-events.log"),
                                        Path.Combine(e, "vdb-check-now.flag"), Path.Combine(e, "vdb-reload-now.flag"),
                                        Path.Combine(e, "vdb-pending.md5"), Path.Combine(e, "vdb-installed.md5"), Path.Combine(e, "vdb-build.txt"),
                                        Path.Combine(e, ".vdb-firstcheck.done")))
            using (var core = new AntivirusCore())
            using (var server = VdbUpdateTests.StartVdbServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tiq.db"), 1, served, out string url))
            {
                try
                {
                    Gone(log);
                    // The update source publishes build 1, the build installed here.
                    File.WriteAllText(Path.Combine(e, "vdb-build.txt"), "1");
                    File.WriteAllText(D("vdb-baseurl.txt"), url);
                    core.Start(AppDomain.CurrentDomain.BaseDirectory, new string[0]);
                    var b = new Bridge(null);
                    int sigs = AntivirusCore.EngineInstance.SignatureCount;
                    Assert.Contains("\"numSigs\":" + sigs + ",", b.GetVdbInfo());

                    b.CheckForUpdates();
                    Assert.True(ServiceTests.WaitFor(() => File.ReadAllText(log).Contains("[nf] up-to-date (build 1)."), 20000), b.GetUpdateStatus());
                    Assert.False(File.Exists(Path.Combine(e, "vdb-check-now.flag")) || File.Exists(D("vdb-check-now.flag")));
                    Assert.Contains("[flag] manual-check flag detected", File.ReadAllText(log));

                    File.WriteAllText(db + ".new", File.ReadAllText(db) + "\nUi-Reload|Test|text|BL-UI-RELOAD-" + Guid.NewGuid().ToString("N") + "\n");
                    File.WriteAllText(Path.Combine(e, "vdb-pending.md5"), "0123456789abcdef0123456789abcdef");
                    b.ReloadSignaturesNow();
                    Assert.True(ServiceTests.WaitFor(() => AntivirusCore.EngineInstance.SignatureCount == sigs + 1, 10000));
                    Assert.False(File.Exists(db + ".new"));
                    // The staged checksum becomes the installed one with the promoted database.
                    Assert.Equal("0123456789abcdef0123456789abcdef", File.ReadAllText(Path.Combine(e, "vdb-installed.md5")));
                    Assert.Contains("[flag] manual reload requested", File.ReadAllText(log));
                    // The engine writes the database info just after it swaps the signatures in.
                    Assert.True(ServiceTests.WaitFor(() => b.GetVdbInfo().Contains("\"numSigs\":" + (sigs + 1) + ","), 5000), b.GetVdbInfo());
                    // The check's status settles back to idle.
                    Assert.True(ServiceTests.WaitFor(() => b.GetUpdateStatus().Contains("\"status\":{\"phase\":\"idle\""), 10000));
                }
                finally { server.Kill(); try { Directory.Delete(served, true); } catch { } }
            }
        }
    }
}
