using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BrateLin.Engine;
using BrateLin.Tray;
using Xunit;

namespace BrateLin.Tests
{
    // The tray is a WPF program and WPF does not run under Mono: these tests go through the
    // tray's window-free classes (DetectionWatcher, RtBridge) and the files they read and write.
    [Collection("DataDir")]
    public class TrayTests
    {
        private static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "bl-tray-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // The test's writers take turns (a second writer is refused while one appends), as the
        // engine's single writer does.
        private static readonly object AppendGate = new object();
        private static void Append(string path, params string[] lines)
        {
            lock (AppendGate) File.AppendAllText(path, string.Join("\n", lines) + "\n");
        }

        [Fact]
        public void DetectionWatcherTurnsQuarantineLogLinesIntoEvents()
        {
            string dir = TempDir();
            string log = Path.Combine(dir, "quarantine_log.jsonl");
            var threats = new List<string>();
            var webBlocks = new List<string>();
            int scanCount = -1;
            var done = new ManualResetEventSlim();
            string pos = Path.Combine(dir, ".tray-detpos.txt");
            var w = new DetectionWatcher(log);
            w.Threat += (malware, original, source, status, id, killed, category, preview) =>
                threats.Add(malware + "|" + original + "|" + source + "|" + status + "|" + id + "|" + killed);
            w.WebBlock += (cat, host, proc, killed) => webBlocks.Add(cat + "|" + host + "|" + proc + "|" + killed);
            w.ScanComplete += (count, breakdown, mode, hwnd) => { scanCount = count; done.Set(); };
            // A line the engine appends while the watcher reads is raised once, not again on the next tick.
            var asks = new List<string>();
            w.UsbAskPrompt += (root, label) =>
            {
                asks.Add(label);
                if (label == "A") Append(log, "{\"type\":\"usb-ask\",\"root\":\"F:\\\\\",\"label\":\"B\"}");
            };
            try
            {
                // Lines already in the log before the first start are never replayed.
                Append(log, "{\"id\":\"old\",\"malware\":\"Old.Threat\",\"original\":\"C:\\\\old.exe\"}");
                w.Start();
                Append(log,
                    "{\"id\":\"q1\",\"time\":\"t\",\"original\":\"C:\\\\Users\\\\demo\\\\evil.exe\",\"malware\":\"EICAR-Test-File\",\"category\":\"Test file\",\"status\":\"quarantined\",\"killed\":\"killed 4120\"}",
                    "{\"id\":\"q1\",\"original\":\"C:\\\\Users\\\\demo\\\\evil.exe\",\"malware\":\"EICAR-Test-File\",\"status\":\"quarantined\"}",
                    "{\"id\":\"q2\",\"original\":\"C:\\\\x.exe\",\"malware\":\"Trojan.X\",\"status\":\"Restored\"}",
                    "{\"type\":\"web-block\",\"cat\":\"phishing\",\"host\":\"bad.example\",\"proc\":\"chrome.exe\",\"killed\":\"1\",\"ts\":\"2024-01-01T00:00:00Z\"}",
                    "{\"type\":\"web-block\",\"cat\":\"phishing\",\"host\":\"bad.example\",\"proc\":\"chrome.exe\",\"killed\":\"1\",\"ts\":\"2024-01-01T00:00:00Z\"}",
                    "{\"type\":\"web-block\",\"cat\":\"ads\",\"host\":\"\",\"ts\":\"2024-01-01T00:00:01Z\"}",
                    "{\"type\":\"usb-ask\",\"root\":\"E:\\\\\",\"label\":\"A\"}",
                    "{\"type\":\"scan-complete\",\"count\":\"3\",\"mode\":\"quick\",\"ts\":\"2024-01-01T00:00:02Z\"}");
                Assert.True(done.Wait(10000), "scan-complete event not raised");
                // Duplicate ids and restored entries raise nothing; source defaults to realtime.
                Assert.Equal(new[] { "EICAR-Test-File|C:\\Users\\demo\\evil.exe|realtime|quarantined|q1|killed 4120" }, threats);
                // The same host at the same time toasts once; an empty host not at all.
                Assert.Equal(new[] { "phishing|bad.example|chrome.exe|1" }, webBlocks);
                Assert.Equal(3, scanCount);
                // The read offset is saved after the events are raised: wait until it holds the end.
                Assert.True(ServiceTests.WaitFor(() => File.Exists(pos) && File.ReadAllText(pos).Trim() == new FileInfo(log).Length.ToString(), 15000));
                Assert.Equal(new[] { "A", "B" }, asks);
            }
            finally { w.Dispose(); }

            // A restarted watcher resumes at the saved offset and keeps the seen cache: the
            // entry written while the tray was gone is raised, the old ones are not.
            Append(log, "{\"id\":\"q3\",\"original\":\"C:\\\\late.exe\",\"malware\":\"Worm.Late\"}",
                        "{\"id\":\"q1\",\"original\":\"C:\\\\Users\\\\demo\\\\evil.exe\",\"malware\":\"EICAR-Test-File\"}");
            var again = new List<string>();
            var got = new ManualResetEventSlim();
            var w2 = new DetectionWatcher(log);
            w2.Threat += (malware, original, source, status, id, killed, category, preview) => { again.Add(id); got.Set(); };
            try
            {
                w2.Start();
                Assert.True(got.Wait(10000), "resumed watcher raised nothing");
                Thread.Sleep(300);
                Assert.Equal(new[] { "q3" }, again);
            }
            finally { w2.Dispose(); try { Directory.Delete(dir, true); } catch { } }
        }

        [Fact]
        public void PageCallsReachTheWindowAndTheScopedActivity()
        {
            // SciterBridgeDispatch is how the (stand-in) Sciter view hands page calls to the bridge.
            Type t = typeof(RtBridge).Assembly.GetType("MisaTro.AntiMalware.Sciter.SciterBridgeDispatch", true);
            string dir = TempDir();
            var q = new Quarantine(Path.Combine(dir, "quarantine"));
            string a = Path.Combine(dir, "a.exe"), b = Path.Combine(dir, "b.exe");
            File.WriteAllText(a, "first");
            File.WriteAllText(b, "second");
            string st;
            q.Apply(new ScanResult(a, ScanVerdict.Infected, "Trojan.A", null, "Trojan"), "quarantine", "realtime", out st);
            q.Apply(new ScanResult(b, ScanVerdict.Infected, "Trojan.B", null, "Trojan"), "ask", "realtime", out st);
            string idA = q.GetItems().Find(i => i.OriginalPath == a).Id;
            string idB = q.GetItems().Find(i => i.OriginalPath == b).Id;

            var bridge = new RtBridge(q, () => { });
            object dispatch = Activator.CreateInstance(t, bridge);
            MethodInfo invoke = t.GetMethod("Invoke");
            Func<string, string, string> call = (m, args) => (string)invoke.Invoke(dispatch, new object[] { m, args });
            double w = 0, h = 0;
            bridge.OnResizeTo = (x, y) => { w = x; h = y; };
            try
            {
                Assert.Equal("", call("resizeTo", "[452, 131.5]"));
                Assert.Equal(452.0, w);
                Assert.Equal(131.5, h);

                // A scoped Activity view lists only its batch.
                bridge.BatchIds = idB;
                string rows = call("GetActivity", "[]");
                Assert.Contains(idB, rows);
                Assert.DoesNotContain(idA, rows);
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        [Fact]
        public void RebootTestQueuesTheNamesThePromptLists()
        {
            // --reboot-test: two RebootFlag.Set calls, then the prompt lists RebootFlag.Names().
            byte[] before = File.Exists(RebootFlag.Path) ? File.ReadAllBytes(RebootFlag.Path) : null;
            try
            {
                RebootFlag.Clear();
                Assert.False(RebootFlag.IsSet());
                RebootFlag.Set("Trojan.Win32.Demo");
                RebootFlag.Set("Worm.Persist.Test");
                RebootFlag.Set("Trojan.Win32.Demo");
                Assert.True(RebootFlag.IsSet());
                Assert.Equal(new[] { "Trojan.Win32.Demo", "Worm.Persist.Test" }, RebootFlag.Names());
            }
            finally
            {
                if (before != null) File.WriteAllBytes(RebootFlag.Path, before);
                else RebootFlag.Clear();
            }
        }
    }
}
