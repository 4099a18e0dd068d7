using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using BrateLin.Engine;
using BrateLin.Service;
using Microsoft.Win32;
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
            string manifests = D("vault-manifests");
            var oldManifests = new HashSet<string>(Directory.Exists(manifests) ? Directory.GetFiles(manifests) : new string[0]);
            try
            {
                using (new MainUiTests.Keep(BrateLinSettings.FilePath, D("vault-base.txt"), D("vault-status.json"),
                                            D("vault-files.json"), D("vault-sched-last.txt"), D("vault-manifest-first.flag"),
                                            D("vault-history.jsonl"), D("vault-log.jsonl"), D(Path.Combine("quarantine", Quarantine.LogFileName)),
                                            D(Path.Combine("logs", "detections.jsonl")),
                                            D("usb-dlp-managed.flag"), D("scan-cancel.flag"), D("scan-paused.flag"), D("defender-state.json"),
                                            D("license-tier.txt"), D("tier-change.json")))
                using (var core = new AntivirusCore())
                {
                    // The vault backs up the test's folder into a store of its own; it is off at start.
                    var s = BrateLinSettings.Load();
                    s.RansomVaultEnabled = false; s.RansomVaultUseVhdx = false; s.RansomVaultEncrypt = false;
                    s.RansomVaultCustomPaths = docs;
                    s.RansomVaultLocation = Path.Combine(root, "store");
                    s.Save();
                    string doc = Path.Combine(docs, "report.docx");
                    File.WriteAllText(doc, "quarterly figures");
                    core.Start(AppDomain.CurrentDomain.BaseDirectory, new string[0]);
                    var b = new Bridge(null);

                    // Switched on from the main window (vault-apply), it runs without a restart.
                    b.SetVaultEnabled("1");
                    Assert.Equal("{\"type\":\"vault-backup\",\"ok\":true,\"state\":\"started\"}", b.VaultBackupNow().Result);
                    string vers = null;
                    Assert.True(ServiceTests.WaitFor(() => (vers = b.GetVaultFileVersions(doc).Result).Contains("\"bytes\":17}")
                                              && !AntivirusCore.Vault.IsBackupRunning, 20000), vers);
                    Assert.StartsWith("{\"type\":\"vault-versions\",\"path\":" + Js(doc) + ",\"versions\":[{\"hash\":", vers);
                    // Switched off, it is stopped and cleared as at service stop: "Back up now" is refused.
                    b.SetVaultEnabled("0");
                    Assert.Equal("{\"type\":\"vault-backup\",\"ok\":false,\"error\":\"vault is off\"}", b.VaultBackupNow().Result);

                    // A folder scan (Startup Guard "Scan Targets") reports the EICAR file by name; a
                    // Stop pressed before it, with no scan running, does not cancel it.
                    File.WriteAllText(Path.Combine(scan, "e.com"), ServiceTests.Eicar);
                    File.WriteAllText(Path.Combine(scan, "readme.txt"), "clean");
                    b.StopRunningScan();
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

                    // The console's Stop (its cancel flag) ends a running scan before the next file:
                    // here one held by the console's pause.
                    File.WriteAllText(D("scan-paused.flag"), "");
                    Task<string> held = Task.Run(() => b.ScanStartupTargets(scan));
                    // On a loaded machine the request can take seconds to reach the service.
                    Assert.True(ServiceTests.WaitFor(() => File.Exists(ScanActiveFlag.Path), 30000));
                    b.StopRunningScan();
                    Assert.Contains("\"scanned\":0,\"infected\":0,\"results\":[],\"cancelled\":true}", held.Result);
                    Assert.False(File.Exists(D("scan-cancel.flag")));

                    // The Defender state comes from the service by way of defender-state.json.
                    Assert.StartsWith("{\"available\":", b.GetDefenderState().Result);
                    Assert.True(File.Exists(D("defender-state.json")));

                    // USB device control: a console setter saves the policy and the service writes it
                    // into the removable-storage policy values, which the list reports; switched off,
                    // the policy is lifted.
                    File.Delete(D("usb-dlp-managed.flag"));
                    bool hadClass = Registry.LocalMachine.OpenSubKey(UsbDlp.ClassKey) != null;
                    object autorun = Registry.LocalMachine.OpenSubKey(UsbDlp.ExplorerKey)?.GetValue("NoDriveTypeAutoRun");
                    try
                    {
                        s = BrateLinSettings.Load();
                        s.UsbDlpEnabled = true; s.UsbDlpDevicePolicy = new List<string> { "AB12:readonly" };
                        s.Save();
                        Assert.Equal("{\"type\":\"usbdlp-apply\",\"ok\":true,\"live\":{\"denyread\":true,\"denywrite\":true,"
                                   + "\"denyexecute\":false,\"noautorun\":true}}", b.SetUsbDlpGlobal("defaultmode", "block"));
                        string list = b.GetUsbDlp();
                        Assert.Contains("\"defaultmode\":\"block\"", list);
                        Assert.EndsWith("\"denyread\":true,\"denywrite\":true,\"denyexecute\":false,\"noautorun\":true},"
                                      + "\"devices\":[{\"serial\":\"AB12\",\"mode\":\"readonly\"}]}", list);
                        Assert.Contains("\"live\":{\"denyread\":false,\"denywrite\":false,\"denyexecute\":false,\"noautorun\":false}",
                                        b.SetUsbDlpGlobal("enabled", "0"));
                    }
                    finally
                    {
                        if (!hadClass) Registry.LocalMachine.DeleteSubKeyTree(UsbDlp.ClassKey, false);
                        using (var k = Registry.LocalMachine.CreateSubKey(UsbDlp.ExplorerKey))
                            if (autorun == null) k.DeleteValue("NoDriveTypeAutoRun", false); else k.SetValue("NoDriveTypeAutoRun", autorun);
                    }

                    // Profile backup over the pipe reaches its handler, which refuses it on the free tier.
                    Assert.Equal("{\"type\":\"bmig-backup\",\"busy\":false,\"error\":\"unlicensed\"}", Ask("{\"op\":\"bmig-backup\",\"name\":\"Test pkg\"}"));

                    Assert.Equal("{\"type\":\"error\",\"op\":\"nope\",\"error\":\"unknown op\"}",
                                 new ScanPipeServer(null, null, null, null).Dispatch("{\"op\":\"nope\"}"));
                }
            }
            finally
            {
                try { Directory.Delete(root, true); } catch { }
                foreach (string f in Directory.Exists(manifests) ? Directory.GetFiles(manifests) : new string[0])
                    if (!oldManifests.Contains(f)) { try { File.Delete(f); } catch { } }
            }
        }

        // One request line over the command pipe, as the main window sends it; the reply line.
        private static string Ask(string request)
        {
            using (var c = new NamedPipeClientStream(".", ScanPipeServer.PipeName, PipeDirection.InOut))
            {
                c.Connect(5000);
                new StreamWriter(c, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(request);
                return new StreamReader(c).ReadLine();
            }
        }

        private static string Js(string s) { return "\"" + s.Replace("\\", "\\\\") + "\""; }
    }
}
