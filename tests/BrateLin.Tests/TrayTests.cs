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
    // tray's window-free classes (DetectionWatcher, RtBridge, TierChangeWatcher) and the files
    // they read and write.
    [Collection("DataDir")]
    public class TrayTests
    {
        private static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "bl-tray-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        private static void Append(string path, params string[] lines)
        {
            File.AppendAllText(path, string.Join("\n", lines) + "\n");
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
            var w = new DetectionWatcher(log);
            w.Threat += (malware, original, source, status, id, killed, category, preview) =>
                threats.Add(malware + "|" + original + "|" + source + "|" + status + "|" + id + "|" + killed);
            w.WebBlock += (cat, host, proc, killed) => webBlocks.Add(cat + "|" + host + "|" + proc + "|" + killed);
            w.ScanComplete += (count, breakdown, mode, hwnd) => { scanCount = count; done.Set(); };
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
                    "{\"type\":\"scan-complete\",\"count\":\"3\",\"mode\":\"quick\",\"ts\":\"2024-01-01T00:00:02Z\"}");
                Assert.True(done.Wait(10000), "scan-complete event not raised");
                // Duplicate ids and restored entries raise nothing; source defaults to realtime.
                Assert.Equal(new[] { "EICAR-Test-File|C:\\Users\\demo\\evil.exe|realtime|quarantined|q1|killed 4120" }, threats);
                // The same host at the same time toasts once; an empty host not at all.
                Assert.Equal(new[] { "phishing|bad.example|chrome.exe|1" }, webBlocks);
                Assert.Equal(3, scanCount);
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
        public void PageCallsRestoreAndDeleteThroughTheBridge()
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

                Assert.Contains("\"ok\":true", call("Restore", "[\"" + idA + "\"]"));
                Assert.Equal("first", File.ReadAllText(a));
                Assert.Contains("\"ok\":true", call("Delete", "[\"" + idB + "\"]"));
                Assert.Empty(q.GetItems());
                Assert.False(File.Exists(b));
                // An id the vault no longer holds is refused, not thrown.
                Assert.Contains("\"ok\":false", call("Restore", "[\"" + idA + "\"]"));
            }
            finally
            {
                BrateLinSettings.Load().RemoveExclusion(a);
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        [Fact]
        public void TierChangeWatcherAnnouncesAPendingChangeOnce()
        {
            string pending = Path.Combine(BrateLinSettings.DataDir, "tier-change.json");
            string before = File.Exists(pending) ? File.ReadAllText(pending) : null;
            var fired = new List<string>();
            var got = new ManualResetEventSlim();
            var w = new TierChangeWatcher();
            w.Changed += (from, to) => { lock (fired) fired.Add(from + ">" + to); got.Set(); };
            try
            {
                Directory.CreateDirectory(BrateLinSettings.DataDir);
                File.WriteAllText(pending, "{\"from\":0,\"to\":2,\"fromName\":\"Free\",\"toName\":\"Business\"}");
                w.Start();
                Assert.True(got.Wait(8000), "pending tier change not announced");
                // The next poll (5 s) sees the same pending change and stays quiet; the watcher
                // leaves it for the main window to acknowledge.
                Thread.Sleep(5600);
                lock (fired) Assert.Equal(new[] { "Free>Business" }, fired);
                Assert.True(File.Exists(pending));
            }
            finally
            {
                w.Dispose();
                if (before != null) File.WriteAllText(pending, before);
                else LicenseManager.AckTierChange();
            }
        }

        [Fact]
        public void SetRealtimeFlipsTheSavedSetting()
        {
            // --set-realtime on|off: Load, set RealtimeEnabled from the value, Save (App.OnStartup).
            string path = BrateLinSettings.FilePath;
            byte[] before = File.Exists(path) ? File.ReadAllBytes(path) : null;
            try
            {
                foreach (string arg in new[] { "off", "ON" })
                {
                    var st = BrateLinSettings.Load();
                    st.RealtimeEnabled = arg.Equals("on", StringComparison.OrdinalIgnoreCase);
                    st.Save();
                    Assert.Equal(arg == "ON", BrateLinSettings.Load().RealtimeEnabled);
                }
            }
            finally
            {
                if (before != null) File.WriteAllBytes(path, before);
                else try { File.Delete(path); } catch { }
            }
        }
    }
}
