using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BrateLin.Engine;
using BrateLin.Service;
using Microsoft.Win32;
using Xunit;

namespace BrateLin.Tests
{
    public class RansomTests : IDisposable
    {
        // The guard's detections go to the data folder's detections log: put back afterwards.
        private readonly MainUiTests.Keep _detections = new MainUiTests.Keep(Path.Combine(BrateLinSettings.DataDir, "logs", "detections.jsonl"));
        public void Dispose() { _detections.Dispose(); }

        private static string NewTemp()
        {
            string d = Path.Combine(Path.GetTempPath(), "bl-ransom-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        private static void Cleanup(string d)
        {
            try { Directory.Delete(d, true); } catch { }
        }

        private static bool WaitFor(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { if (cond()) return true; Thread.Sleep(100); }
            return cond();
        }

        private static string ReadLog(string dataDir)
        {
            try { return File.ReadAllText(Path.Combine(dataDir, "logs", "ransom-guard.log")); } catch { return ""; }
        }

        private static string WriteText(string path, int lines)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < lines; i++) sb.Append("Quarterly report line ").Append(i).Append(": totals unchanged.\n");
            File.WriteAllText(path, sb.ToString());
            return sb.ToString();
        }

        private static void WriteRandom(string path, Random rnd)
        {
            var b = new byte[8192];
            rnd.NextBytes(b);
            File.WriteAllBytes(path, b);
        }

        // A process rewriting many files with random bytes: the behaviour verdict fires and the
        // guard kills the writer, quarantines its image and logs the block.
        [Fact]
        public void BurstOfHighEntropyRewritesTripsVerdictAndGuardActs()
        {
            string root = NewTemp();
            Process writer = null;
            RansomGuard guard = null;
            try
            {
                string data = Path.Combine(root, "data"), docs = Path.Combine(root, "docs");
                Directory.CreateDirectory(data); Directory.CreateDirectory(docs);
                string image = Path.Combine(root, "locker.exe");
                File.WriteAllText(image, "not really a program");
                var files = new List<string>();
                for (int i = 0; i < 16; i++) { var f = Path.Combine(docs, "doc" + i + ".txt"); WriteText(f, 50); files.Add(f); }

                writer = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
                int wpid = writer.Id;
                var logs = new List<string>();
                guard = new RansomGuard(new Quarantine(Path.Combine(data, "quarantine")), s => { lock (logs) logs.Add(s); },
                    pid => pid == wpid ? image : null);
                guard.Start(data, RansomBehavior.Sensitivity.Normal);

                var rnd = new Random(1);
                foreach (var f in files) { WriteRandom(f, rnd); guard.Feed(wpid, f); }

                // The block's last line: the response (kill, quarantine, restore, records) is done.
                Assert.True(WaitFor(() => { lock (logs) return logs.Any(l => l.Contains("BLOCKED reason=behavior+entropy")); }, 20000), string.Join("\n", logs));
                Assert.Contains("reason=behavior+entropy", ReadLog(data));
                Assert.True(WaitFor(() => writer.HasExited, 15000), "writer still running");
                Assert.False(File.Exists(image), "writer image not quarantined");
                Assert.Contains("\"reason\":\"behavior+entropy\"", File.ReadAllText(Path.Combine(data, "ransom-event.json")));
            }
            finally
            {
                try { guard?.Stop(); } catch { }
                try { if (writer != null && !writer.HasExited) writer.Kill(); } catch { }
                Cleanup(root);
            }
        }

        // Writes of ordinary text by one process never make a verdict, however many files.
        [Fact]
        public void NormalLowEntropyWritesDoNotTrip()
        {
            string root = NewTemp();
            var b = new RansomBehavior(null, _ => null, RansomBehavior.Sensitivity.High);
            int fired = 0;
            b.Fired += _ => Interlocked.Increment(ref fired);
            try
            {
                b.Start();
                for (int i = 0; i < 40; i++)
                {
                    var f = Path.Combine(root, "d" + (i % 4), "note" + i + ".txt");
                    Directory.CreateDirectory(Path.GetDirectoryName(f));
                    WriteText(f, 40);
                    b.Observe(424242, f);
                    if (i % 10 == 9) Thread.Sleep(1100);   // let each burst be evaluated
                }
                Thread.Sleep(500);
                Assert.Equal(0, fired);
            }
            finally { b.Stop(); Cleanup(root); }
        }

        // A decoy planted in a user profile (found through the ProfileList registry key, as the
        // service finds profiles) trips the guard when something writes to it.
        [Fact]
        public void TouchedCanaryTrips()
        {
            const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
            string sid = "S-1-5-21-7777-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string root = NewTemp();
            RansomGuard guard = null;
            try
            {
                string profile = Path.Combine(root, "alice"), data = Path.Combine(root, "data");
                Directory.CreateDirectory(Path.Combine(profile, "Documents"));
                Directory.CreateDirectory(data);
                using (var k = Registry.LocalMachine.CreateSubKey(ProfileList + "\\" + sid))
                    k.SetValue("ProfileImagePath", profile);

                var logs = new List<string>();
                guard = new RansomGuard(new Quarantine(Path.Combine(data, "quarantine")), m => { lock (logs) logs.Add(m); }, _ => null);
                guard.Start(data, RansomBehavior.Sensitivity.Normal);
                var canary = Directory.GetFiles(profile, "*", SearchOption.AllDirectories).FirstOrDefault(f => f.Contains("~$"));
                Assert.NotNull(canary);

                File.WriteAllBytes(canary, new byte[] { 1, 2, 3, 4 });
                Assert.True(WaitFor(() => { lock (logs) return logs.Any(l => l.Contains("BLOCKED reason=canary-written")); }, 15000), string.Join("\n", logs));
                Assert.Contains("reason=canary-written", ReadLog(data));
            }
            finally
            {
                try { guard?.Stop(); } catch { }
                try { Registry.LocalMachine.DeleteSubKeyTree(ProfileList + "\\" + sid); } catch { }
                Cleanup(root);
            }
        }

        // A changed file is snapshotted; after ransomware overwrites it, RollbackRestore puts the
        // original back. A file that already looks encrypted is never snapshotted.
        [Fact]
        public void CachedFileIsRestoredAfterOverwrite()
        {
            string root = NewTemp();
            var rc = new RollbackCache(null);
            try
            {
                string doc = Path.Combine(root, "budget.csv"), enc = Path.Combine(root, "already.txt");
                string original = WriteText(doc, 200);
                WriteRandom(enc, new Random(2));
                // Older than the brand-new window, as a user's existing documents are.
                File.SetLastWriteTimeUtc(doc, DateTime.UtcNow.AddHours(-2));
                File.SetLastWriteTimeUtc(enc, DateTime.UtcNow.AddHours(-2));

                rc.Start(Path.Combine(root, "data"));
                rc.OnFileChanged(doc);
                rc.OnFileChanged(enc);
                Assert.True(WaitFor(() => rc.TryGet(doc) != null, 20000), "not cached");
                Assert.Null(rc.TryGet(enc));

                var eventTime = DateTime.UtcNow;
                Thread.Sleep(50);
                WriteRandom(doc, new Random(3));
                var r = RollbackRestore.Restore(rc, eventTime, null, null);

                Assert.Equal(1, r.Restored);
                Assert.Equal(original, File.ReadAllText(doc));

                // Changed again after the 15-minute window: the new copy replaces the old one.
                var first = rc.TryGet(doc);
                first.CachedAtUtc = DateTime.UtcNow.AddMinutes(-20);
                string second = WriteText(doc, 300);
                File.SetLastWriteTimeUtc(doc, DateTime.UtcNow.AddHours(-1));
                rc.OnFileChanged(doc);
                Assert.True(WaitFor(() => rc.TryGet(doc) != first, 20000), "not snapped again");
                eventTime = DateTime.UtcNow;
                Thread.Sleep(50);
                WriteRandom(doc, new Random(4));
                Assert.Equal(1, RollbackRestore.Restore(rc, eventTime, null, null).Restored);
                Assert.Equal(second, File.ReadAllText(doc));
            }
            finally { rc.Stop(); Cleanup(root); }
        }
    }
}
