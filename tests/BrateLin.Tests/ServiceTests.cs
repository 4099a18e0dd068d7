using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using BrateLin.Engine;
using BrateLin.Service;
using Xunit;

namespace BrateLin.Tests
{
    // The service core as --selftest and --console start it, the signature reload, and the
    // tray's heartbeat pipe (the command pipe is in PipeTests).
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
                using (var core = new AntivirusCore())
                {
                    core.Start(AppDomain.CurrentDomain.BaseDirectory, new[] { root });
                    Thread.Sleep(400);
                    string clean = Path.Combine(root, "notes.txt");
                    string bad = Path.Combine(root, "incoming_download.txt");
                    File.WriteAllText(clean, "just a shopping list");
                    File.WriteAllText(bad, Eicar);

                    Assert.True(WaitFor(() => core.Detected > 0 && !File.Exists(bad), 15000), "EICAR not removed");
                    Assert.True(WaitFor(() => core.Scanned >= 2, 5000));
                    Assert.Equal(1, core.Detected);
                    Assert.True(File.Exists(clean));
                    Assert.Contains(bad.Replace("\\", "\\\\"), QuarantineLog());
                    string det = File.ReadAllText(Path.Combine(BrateLinSettings.DataDir, "logs", "detections.jsonl"));
                    Assert.Contains("incoming_download.txt", det);
                }
            }
            finally { try { Directory.Delete(root, true); } catch { } }
        }

        [Fact]
        public void RequestSignatureReload_PromotesStagedDatabaseIntoRunningEngine()
        {
            string engineDir = Path.Combine(BrateLinSettings.DataDir, "engine");
            string db = Path.Combine(engineDir, "tiq.db");
            string root = NewTemp();
            string marker = "BL-RELOAD-MARKER-" + Guid.NewGuid().ToString("N");
            byte[] original = null;
            try
            {
                using (var core = new AntivirusCore())
                {
                    core.Start(AppDomain.CurrentDomain.BaseDirectory, new string[0]);
                    original = File.ReadAllBytes(db);
                    string sample = Path.Combine(root, "sample.bin");
                    File.WriteAllText(sample, "header " + marker + " trailer");
                    Assert.Equal(ScanVerdict.Clean, AntivirusCore.EngineInstance.ScanFile(sample).Verdict);

                    File.WriteAllText(db + ".new", File.ReadAllText(db) + "\nReload-Test|Test|text|" + marker + "\n");
                    File.WriteAllText(Path.Combine(engineDir, "vdb-pending.md5"), "0123456789abcdef0123456789abcdef");
                    ServiceHost.RequestSignatureReload("test");

                    Assert.False(File.Exists(db + ".new"));
                    Assert.Equal("0123456789abcdef0123456789abcdef", File.ReadAllText(Path.Combine(engineDir, "vdb-installed.md5")));
                    ScanResult r = AntivirusCore.EngineInstance.ScanFile(sample);
                    Assert.Equal(ScanVerdict.Infected, r.Verdict);
                    Assert.Equal("Reload-Test", r.MalwareName);
                }
            }
            finally
            {
                if (original != null) { try { File.WriteAllBytes(db, original); } catch { } }
                try { Directory.Delete(root, true); } catch { }
            }
        }

        // ---- heartbeat pipe, on a name of its own ----

        private static string RoundTrip(string pipeName, string request)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                pipe.Connect(5000);
                using (var w = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true })
                using (var r = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true))
                {
                    w.WriteLine(request);
                    return r.ReadLine();
                }
            }
        }

        [Fact]
        public void Heartbeat_AnswersPingWithPong()
        {
            string name = "bl-test-hb-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var hb = new HeartbeatServer(name);
            hb.Start();
            try { Assert.Equal("PONG", RoundTrip(name, "PING")); }
            finally { hb.Stop(); }
        }
    }
}
