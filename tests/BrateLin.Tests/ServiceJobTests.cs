using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BrateLin.Engine;
using BrateLin.Service;
using Xunit;

namespace BrateLin.Tests
{
    // Service jobs 3-6 and 18, each module built the way AntivirusCore builds it.
    [Collection("service-core")]
    public class ServiceJobTests
    {
        private static readonly string Data = BrateLinSettings.DataDir;
        private static readonly string QLog = Path.Combine("quarantine", Quarantine.LogFileName), DetLog = Path.Combine("logs", "detections.jsonl");

        // Puts the named DataDir files back and removes files new in the quarantine folder.
        internal sealed class Snapshot : IDisposable
        {
            private static readonly string QDir = Path.Combine(Data, "quarantine");
            private readonly string[] _qFiles = Directory.Exists(QDir) ? Directory.GetFiles(QDir) : new string[0];
            private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
            public Snapshot(params string[] rels)
            {
                foreach (string p in rels.Select(r => Path.Combine(Data, r))) _files[p] = File.Exists(p) ? File.ReadAllBytes(p) : null;
            }
            public void Dispose()
            {
                foreach (string f in Directory.Exists(QDir) ? Directory.GetFiles(QDir) : new string[0])
                    if (!_qFiles.Contains(f) && !_files.ContainsKey(f)) { try { File.Delete(f); } catch { } }
                foreach (var f in _files) { try { if (f.Value == null) File.Delete(f.Key); else File.WriteAllBytes(f.Key, f.Value); } catch { } }
            }
        }

        private static string NewTemp() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bl-job-" + Guid.NewGuid().ToString("N"))).FullName; }

        private static TQScanEngine DataEngine() { return new TQScanEngine(Path.Combine(Data, "engine")); }
        private static Quarantine DataQuarantine() { return new Quarantine(Path.Combine(Data, "quarantine")); }
        private static string Read(string rel) { string p = Path.Combine(Data, rel); return File.Exists(p) ? File.ReadAllText(p) : ""; }

        // A running copy of sleep whose bytes carry the EICAR string.
        private static Process StartSample(string exe)
        {
            File.Copy("/bin/sleep", exe);
            File.AppendAllText(exe, ServiceTests.Eicar);
            Process.Start("chmod", "+x " + exe).WaitForExit();
            return Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
        }

        private static void Cleanup(Process p, string dir)
        {
            try { if (p != null && !p.HasExited) p.Kill(); } catch { }
            try { Directory.Delete(dir, true); } catch { }
        }

        // One request as the pipe's client: magic, length, [name], body; reply magic + verdict.
        internal static uint PipeAsk(string pipe, uint magic, byte[] name, byte[] body, uint rspMagic)
        {
            using (var c = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
            {
                c.Connect(5000);
                var req = BitConverter.GetBytes(magic).Concat(BitConverter.GetBytes((uint)body.Length)).Concat(name ?? new byte[0]).Concat(body).ToArray();
                c.Write(req, 0, req.Length);
                c.Flush();
                var rsp = new byte[8];
                for (int got = 0, n = 1; got < 8 && n > 0; got += n) n = c.Read(rsp, got, 8 - got);
                Assert.Equal(rspMagic, BitConverter.ToUInt32(rsp, 0));
                return BitConverter.ToUInt32(rsp, 4);
            }
        }

        [Fact]
        public void OnOpenPipe_BlocksAndQuarantinesInfectedPath_PassesCleanAndBadMagic()
        {
            string dir = NewTemp();
            using (new Snapshot(QLog, DetLog))
            {
                var quar = DataQuarantine();
                var s = new OavIpcServer(DataEngine(), quar, new PublisherGuard());
                s.Start();
                try
                {
                    string bad = Path.Combine(dir, "invoice.exe"), clean = Path.Combine(dir, "notes.txt");
                    File.WriteAllText(bad, ServiceTests.Eicar);
                    File.WriteAllText(clean, "nothing to see");
                    // The filter sends the path as UTF-16LE with a terminating NUL.
                    Func<uint, string, uint> ask = (m, p) => PipeAsk(OavIpcServer.PipeName, m, null, Encoding.Unicode.GetBytes(p + "\0"), 0x54514F52);
                    Assert.Equal(1u, ask(0x54514F41, bad));
                    Assert.False(File.Exists(bad));
                    Assert.Contains(quar.GetItems(), i => i.OriginalPath == bad && i.Source == "on-open");
                    Assert.Contains("invoice.exe", Read(DetLog));
                    Assert.Equal(0u, ask(0x54514F41, clean));
                    Assert.True(File.Exists(clean));
                    Assert.Equal(0u, ask(0xDEADBEEF, clean));
                }
                finally { s.Stop(); Cleanup(null, dir); }
            }
        }

        [Fact]
        public void AmsiPipe_BlocksUnicodeEicarScript_AllowsCleanAndAuditMode()
        {
            using (new Snapshot(QLog, DetLog))
            {
                var settings = new BrateLinSettings();
                var s = new AmsiIpcServer(DataEngine(), new PublisherGuard(), DataQuarantine()) { Settings = settings };
                s.Start();
                try
                {
                    var name = new byte[256];
                    Encoding.ASCII.GetBytes("PowerShell_eicar-test").CopyTo(name, 0);
                    // PowerShell hands AMSI UTF-16LE text.
                    Func<string, uint> ask = t => PipeAsk(AmsiIpcServer.PipeName, 0x54524551, name, Encoding.Unicode.GetBytes(t), 0x54525350);
                    Assert.Equal(0u, ask("Get-ChildItem C:\\Users | Sort-Object Name"));
                    Assert.Equal(2u, ask("Write-Host '" + ServiceTests.Eicar + "'"));
                    Assert.Contains("\"action\":\"Blocked\"", Read(DetLog));
                    Assert.Matches("\"malware\":\"EICAR-Test-File\".*\"status\":\"blocked\",\"source\":\"amsi\"", Read(QLog));
                    settings.AmsiMode = "audit";
                    Assert.Equal(0u, ask("Write-Host '" + ServiceTests.Eicar + "'"));
                    Assert.Contains("\"action\":\"Audited\"", Read(DetLog));
                }
                finally { s.Stop(); }
            }
        }

        [Fact]
        public void ProcessGuard_KillsRunningMalwareAndQuarantinesItsImage()
        {
            string dir = NewTemp(), img = Path.Combine(dir, "updater-helper");
            Process p = null;
            using (new Snapshot(QLog, "bad-parents.txt", Path.Combine("engine", "proc-cache.bin"), DetLog, "remediation_log.jsonl"))
            {
                var quar = DataQuarantine();
                var core = new AntivirusCore();
                try
                {
                    p = StartSample(img);
                    core.Start(AppDomain.CurrentDomain.BaseDirectory, new string[0]);
                    Assert.True(ServiceTests.WaitFor(() => p.HasExited && quar.GetItems().Any(i => i.OriginalPath == img), 60000), "sample not killed/quarantined");
                    Assert.False(File.Exists(img));
                    QuarantineItem it = quar.GetItems().First(i => i.OriginalPath == img);
                    Assert.Equal("process|EICAR-Test-File", it.Source + "|" + it.Malware);
                    Assert.StartsWith("killed " + p.Id, it.Killed);
                    // The detection reaches the detections log as the file guard's do.
                    Assert.True(ServiceTests.WaitFor(() => Read(DetLog).Contains("\"guard\":\"Process Guard\",\"threat\":\"EICAR-Test-File\",\"category\":\"Malware\",\"path\":\"" + img + "\",\"action\":\"quarantined\""), 15000), Read(DetLog));
                    // Remembered as a bad image, so a relaunch is killed on sight.
                    BadParentTracker.Entry e;
                    Assert.True(ServiceTests.WaitFor(() => BadParentTracker.IsBad(img, out e), 15000));
                    BadParentTracker.Forget(img);
                }
                finally
                {
                    core.Dispose();
                    Thread.Sleep(800); // the tracker's debounced save lands before the snapshot is put back
                    Cleanup(p, dir);
                }
            }
        }

        [Fact]
        public void ConnKiller_ActsOnKillQueueAndDnsBlockLines_WritesTrayWebBlocks()
        {
            string dir = NewTemp(), img = Path.Combine(dir, "beacon");
            Process p = null;
            using (new Snapshot(QLog, DetLog, "kill-queue.jsonl", "dns-block.jsonl", "dns-attrib.flag"))
            {
                var quar = DataQuarantine();
                int from = Read(QLog).Length;
                Func<string> added = () => Read(QLog).Substring(from);
                var k = new MaliciousConnKiller(null, quar);
                try
                {
                    p = StartSample(img);
                    k.Start();
                    File.AppendAllText(Path.Combine(Data, "kill-queue.jsonl"), "{\"ip\":\"203.0.113.7\",\"image\":\"" + img + "\",\"pid\":" + p.Id + "}\n");
                    File.AppendAllText(Path.Combine(Data, "dns-block.jsonl"),
                        "{\"domain\":\"ads.example\",\"cat\":\"ads\"}\n{\"domain\":\"login-verify.example\",\"cat\":\"phishing\"}\n");
                    // On a loaded machine both lines took some 15 s to appear.
                    Assert.True(ServiceTests.WaitFor(() => Regex.Matches(added(), "web-block").Count >= 2, 60000), "no web-block lines");
                    Assert.True(p.WaitForExit(3000));
                    Assert.False(File.Exists(img));
                    Assert.Contains(quar.GetItems(), i => i.OriginalPath == img && i.Source == "malicious-connection");
                    // Only harm categories toast, in the fields the tray's DetectionWatcher reads.
                    string wb = "{\"type\":\"web-block\",\"cat\":\"";
                    Assert.Contains(wb + "ip\",\"host\":\"203.0.113.7\",\"proc\":\"beacon (pid " + p.Id + ")\",\"killed\":\"1\",\"ts\":\"", added());
                    Assert.Contains(wb + "phishing\",\"host\":\"login-verify.example\",\"proc\":\"\",\"killed\":\"\",\"ts\":\"", added());
                    Assert.DoesNotContain("ads.example", added());
                }
                finally { k.Stop(); Cleanup(p, dir); }
            }
        }

        [Fact]
        public void Retention_TrimsOldLinesAndPurgesOldQuarantine_LogProtectionRestoresSettings()
        {
            string dd = NewTemp();
            using (new Snapshot("settings.json"))
            {
                try
                {
                    var cfg = BrateLinSettings.Load();
                    cfg.LogRetentionDays = 10; cfg.QuarantineRetentionDays = 15;
                    cfg.Save();

                    string old = DateTime.Now.AddDays(-20).ToString("yyyy-MM-dd HH:mm:ss");
                    string[] lines = { old + " INFO gone", "{\"ts\":\"" + DateTime.UtcNow.AddDays(-11).ToString("o") + "\"}",
                                       DateTime.Now.ToString("yyyy-MM-dd") + " INFO kept", "no date kept" };
                    string det = Path.Combine(Directory.CreateDirectory(Path.Combine(dd, "logs")).FullName, "detections.jsonl");
                    File.WriteAllLines(det, lines);

                    // 20 recent items, then two old quarantined ones and one old held for review.
                    var q = new Quarantine(Path.Combine(dd, "quarantine"));
                    for (int i = 0; i < 23; i++)
                    {
                        string f = Path.Combine(dd, "s" + i), st;
                        File.WriteAllText(f, "sample " + i);
                        q.Apply(new ScanResult(f, ScanVerdict.Infected, "T" + i, null, "Test"), i == 22 ? "ask" : "quarantine", "test", out st);
                    }
                    foreach (QuarantineItem it in q.GetItems().Where(it => new[] { "T20", "T21", "T22" }.Contains(it.Malware)))
                    {
                        string rec = Path.Combine(dd, "quarantine", it.Id + ".json");
                        File.WriteAllText(rec, Regex.Replace(File.ReadAllText(rec), "\"time\":\"[^\"]*\"", "\"time\":\"" + old + "\""));
                    }

                    new RetentionSweeper(dd, null).RunOnce();

                    Assert.Equal(lines.Skip(2), File.ReadAllLines(det));
                    var left = q.GetItems().Select(it => it.Malware).ToList();
                    Assert.Equal(21, left.Count);
                    Assert.Contains("T22", left);
                    Assert.DoesNotContain("T20", left);

                    // Log protection keeps a locked copy of settings.json and puts it back when it goes.
                    string sj = Path.Combine(dd, "settings.json");
                    File.WriteAllText(sj, "{}");
                    LogProtection.HardenAll(dd, null);
                    File.Delete(sj);
                    LogProtection.RestoreCriticalStateIfMissing(dd, null);
                    Assert.Equal("{}", File.ReadAllText(sj));
                }
                finally { Cleanup(null, dd); }
            }
        }
    }
}
