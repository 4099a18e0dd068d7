using System;
using System.IO;
using BrateLin.Engine;
using BrateLin.Service;
using MisaTro.AntiMalware;
using Xunit;

namespace BrateLin.Tests
{
    // The main window's Bridge against the command pipe of a service core started as --console
    // starts it: the real pipe name, so the test shares the "ScanPipe" collection.
    [Collection("ScanPipe")]
    public class PipeTests
    {
        private static string D(string f) { return Path.Combine(BrateLinSettings.DataDir, f); }

        [Fact]
        public void BridgeRequestsAreAnsweredByTheRunningService()
        {
            string root = Path.Combine(Path.GetTempPath(), "bl-pipe-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string docs = Path.Combine(root, "docs"), scan = Path.Combine(root, "scan");
            Directory.CreateDirectory(docs);
            Directory.CreateDirectory(scan);
            try
            {
                using (new MainUiTests.Keep(BrateLinSettings.FilePath, D("vault-base.txt"), D("vault-status.json"),
                                            D("vault-files.json"), D("vault-sched-last.txt"), D("vault-manifest-first.flag")))
                using (var core = new AntivirusCore())
                {
                    // The vault backs up the test's folder into a store of its own.
                    var s = BrateLinSettings.Load();
                    s.RansomVaultEnabled = true; s.RansomVaultUseVhdx = false; s.RansomVaultEncrypt = false;
                    s.RansomVaultCustomPaths = docs;
                    s.RansomVaultLocation = Path.Combine(root, "store");
                    s.Save();
                    string doc = Path.Combine(docs, "report.docx");
                    File.WriteAllText(doc, "quarterly figures");
                    core.Start(AppDomain.CurrentDomain.BaseDirectory, new string[0]);
                    var b = new Bridge(null);

                    Assert.Equal("{\"type\":\"vault-backup\",\"ok\":true,\"state\":\"started\"}", b.VaultBackupNow().Result);
                    string vers = null;
                    Assert.True(ServiceTests.WaitFor(() => (vers = b.GetVaultFileVersions(doc).Result).Contains("\"bytes\":17}")
                                              && !AntivirusCore.Vault.IsBackupRunning, 20000), vers);
                    Assert.StartsWith("{\"type\":\"vault-versions\",\"path\":" + Js(doc) + ",\"versions\":[{\"hash\":", vers);

                    // A folder scan (Startup Guard "Scan Targets") reports the EICAR file by name.
                    File.WriteAllText(Path.Combine(scan, "e.com"), ServiceTests.Eicar);
                    File.WriteAllText(Path.Combine(scan, "readme.txt"), "clean");
                    string r = b.ScanStartupTargets(scan);
                    Assert.Contains("\"type\":\"scan-paths\",\"scanned\":2,\"infected\":1", r);
                    Assert.Contains("e.com\",\"verdict\":\"infected\",\"threat\":\"EICAR-Test-File\"", r);

                    // A reviewed file goes into the service's quarantine.
                    string victim = Path.Combine(root, "suspicious.exe");
                    File.WriteAllText(victim, "not a known signature");
                    Assert.Equal("{\"type\":\"quarantine-path\",\"ok\":true,\"status\":\"quarantined\"}", b.QuarantineDetection(victim));
                    Assert.False(File.Exists(victim));
                    var quar = new Quarantine(D("quarantine"));
                    QuarantineItem item = quar.GetItems().Find(i => i.OriginalPath == victim);
                    Assert.NotNull(item);
                    string err;
                    quar.Delete(item, out err);

                    // The service serves no USB device policy: the op comes back as an error line.
                    Assert.Equal("{\"type\":\"error\",\"op\":\"usbdlp-list\",\"error\":\"unknown op\"}", b.GetUsbDlp());
                }
            }
            finally { try { Directory.Delete(root, true); } catch { } }
        }

        private static string Js(string s) { return "\"" + s.Replace("\\", "\\\\") + "\""; }
    }
}
