using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BrateLin.Engine;
using Xunit;

namespace BrateLin.Tests
{
    public class EngineCoreTests : IDisposable
    {
        const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        readonly string _dir = Path.Combine(Path.GetTempPath(), "bl-core-" + Guid.NewGuid().ToString("N"));

        public EngineCoreTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        string Write(string name, string text) { string p = Path.Combine(_dir, name); File.WriteAllText(p, text); return p; }

        [Fact]
        public void ShippedDatabaseDetectsEicarInFileAndBufferAndPassesCleanFile()
        {
            // The engine folder starts empty and is seeded from the tiq.db shipped beside the engine.
            var eng = new TQScanEngine(Path.Combine(_dir, "engine"));
            Assert.True(File.Exists(Path.Combine(_dir, "engine", "tiq.db")));

            ScanResult r = eng.ScanFile(Write("eicar_test.txt", Eicar));
            Assert.Equal(ScanVerdict.Infected, r.Verdict);
            Assert.Equal("EICAR-Test-File", r.MalwareName);
            Assert.Equal(ScanVerdict.Clean, eng.ScanFile(Write("clean.txt", "hello world")).Verdict);
            // The shipped database holds its patterns in hex, so it never matches itself.
            Assert.Equal(ScanVerdict.Clean, eng.ScanFile(Path.Combine(_dir, "engine", "tiq.db")).Verdict);

            // A buffer whose signature straddles two 1 MiB read chunks.
            byte[] buf = new byte[3 * 1024 * 1024];
            byte[] e = Encoding.ASCII.GetBytes(Eicar);
            Buffer.BlockCopy(e, 0, buf, 1024 * 1024 - 20, e.Length);
            Assert.Equal(ScanVerdict.Infected, eng.ScanBuffer(buf, null, "script").Verdict);
            Assert.Equal(ScanVerdict.Error, eng.ScanFile(Path.Combine(_dir, "missing.bin")).Verdict);
        }

        [Fact]
        public void ReloadPromotesStagedDatabaseAndRefusesOneWithoutSignatures()
        {
            string engDir = Path.Combine(_dir, "engine");
            Directory.CreateDirectory(engDir);
            File.WriteAllText(Path.Combine(engDir, "tiq.db"), "Test.Pattern|Test|text|MARKER-ONE\n");
            var eng = new TQScanEngine(engDir);
            string sample = Write("s.bin", "payload-two");
            Assert.Equal(ScanVerdict.Clean, eng.ScanFile(sample).Verdict);

            // sha256("payload-two") as a whole-file hash signature in the staged update.
            string sha;
            using (var h = System.Security.Cryptography.SHA256.Create())
                sha = BitConverter.ToString(h.ComputeHash(Encoding.ASCII.GetBytes("payload-two"))).Replace("-", "");
            File.WriteAllText(Path.Combine(engDir, "tiq.db.new"), "# update\nTest.Hash|Trojan|sha256|" + sha + "\nbroken line\n");
            File.WriteAllText(Path.Combine(engDir, "vdb-pending.md5"), "x");
            Assert.True(eng.Reload());
            Assert.False(File.Exists(Path.Combine(engDir, "tiq.db.new")));
            Assert.False(File.Exists(Path.Combine(engDir, "vdb-pending.md5")));
            ScanResult r = eng.ScanFile(sample);
            Assert.Equal("Test.Hash", r.MalwareName);
            Assert.Equal("Trojan", r.Category);

            // An update that holds no valid signature is refused; the loaded set stays.
            File.WriteAllText(Path.Combine(engDir, "tiq.db.new"), "garbage\n");
            Assert.False(eng.Reload());
            Assert.Equal(ScanVerdict.Infected, eng.ScanFile(sample).Verdict);
        }

        [Fact]
        public void QuarantineApplyListRestoreAndDeleteRoundTrip()
        {
            var q = new Quarantine(Path.Combine(_dir, "quarantine"));
            string a = Write("a.exe", Eicar), b = Write("b.exe", "other");
            string st;
            string vault = q.Apply(new ScanResult(a, ScanVerdict.Infected, "EICAR-Test-File", null, "Test"), "quarantine", "realtime", out st, "killed 4120 (a.exe)");
            Assert.Equal("quarantined", st);
            Assert.True(File.Exists(vault));
            Assert.False(File.Exists(a));
            Assert.NotNull(q.Apply(new ScanResult(b, ScanVerdict.Infected, "Trojan.X", null, "Trojan"), "ask", "realtime", out st));
            Assert.Equal("review", st);
            // "log" only records; the file stays and no item is made.
            string c = Write("c.exe", "third");
            Assert.Null(q.Apply(new ScanResult(c, ScanVerdict.Infected, "Trojan.Y", null, null), "log", "realtime", out st));
            Assert.Equal("logged", st);
            Assert.True(File.Exists(c));

            List<QuarantineItem> items = q.GetItems();
            Assert.Equal(2, items.Count);
            QuarantineItem ia = items.Single(i => i.OriginalPath == a);
            Assert.Equal("275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f", ia.Sha256);
            Assert.True(items.Single(i => i.OriginalPath == b).NeedsReview);

            BrateLinSettings settings = BrateLinSettings.Load();
            string err;
            try
            {
                Assert.True(q.Restore(ia, settings, out err), err);
                Assert.Equal(Eicar, File.ReadAllText(a));
                Assert.True(settings.IsExcluded(a));
            }
            finally { settings.RemoveExclusion(a); }
            // A second restore finds the copy gone and the file back in place.
            Assert.False(q.Restore(ia, null, out err));

            QuarantineItem ib = q.GetItems().Single();
            Assert.True(q.Delete(ib, out err));
            Assert.Empty(q.GetItems());
            Assert.False(File.Exists(b));

            // The tray reads these lines: the first detection line carries the kill note.
            string[] log = File.ReadAllLines(q.LogPath);
            Assert.Contains("\"status\":\"quarantined\"", log[0]);
            Assert.Contains("\"killed\":\"killed 4120 (a.exe)\"", log[0]);
            Assert.Contains(log, l => l.Contains("\"status\":\"restored\""));
            Assert.Contains(log, l => l.Contains("\"status\":\"deleted\""));
        }

        // A running process is stopped, by pid and by its image file; a missing one is reported.
        [Fact]
        public void KillStopsRunningProcessesAndReportsAMissingOne()
        {
            string why, image = Path.Combine(_dir, "bl-sleeper");
            File.Copy("/bin/sleep", image);
            using (Process byPid = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            using (Process byFile = Process.Start(new ProcessStartInfo(image, "60") { UseShellExecute = false }))
            {
                Assert.True(ProcessKiller.KillByPid(byPid.Id, out why), why);
                Assert.Equal(byPid.Id + " (sleep)", why);
                Assert.True(byPid.HasExited);
                KillResult kr = ProcessKiller.KillTreeForFile(image);
                Assert.Equal(new[] { byFile.Id }, kr.Killed.ToArray());
                Assert.True(byFile.HasExited);
            }
            Assert.False(ProcessKiller.KillByPid(int.MaxValue - 7, out why));
            Assert.Contains("no process", why);
            Assert.False(ProcessKiller.KillTreeForFile(image).AnyKilled);
        }

        [Fact]
        public void LnkParserReadsLinkInfoStringsAndItemIdList()
        {
            // Link 1: link info with a local path, a Unicode name and arguments.
            var li = new List<byte>();
            byte[] vol = Concat(U32(0x11), U32(3), U32(0x1234), U32(0x10), new byte[] { 0 });
            byte[] local = Encoding.ASCII.GetBytes(@"C:\Program Files\App\app.exe" + "\0");
            int localOff = 0x1C + vol.Length, suffixOff = localOff + local.Length;
            li.AddRange(Concat(U32(suffixOff + 1), U32(0x1C), U32(1), U32(0x1C), U32(localOff), U32(0), U32(suffixOff), vol, local, new byte[] { 0 }));
            byte[] link1 = Concat(Header(0x2 | 0x4 | 0x20 | 0x80), li.ToArray(), Counted("Docs"), Counted("/c start x.vbs"), U32(0));
            LnkInfo a = LnkParser.Parse(link1);
            Assert.True(a.ParseOk);
            Assert.Equal(@"C:\Program Files\App\app.exe", a.TargetPath);
            Assert.Equal("\"C:\\Program Files\\App\\app.exe\" /c start x.vbs", a.EffectiveCommand());

            // Link 2: only an item-ID list (drive, folder with a long name, file).
            byte[] drive = Concat(U16(25), new byte[] { 0x2F }, Encoding.ASCII.GetBytes(@"C:\"), new byte[19]);
            byte[] name = Encoding.Unicode.GetBytes("System32\0");
            byte[] ext = Concat(U16(46 + name.Length + 2), U16(9), new byte[] { 0x04, 0x00, 0xEF, 0xBE }, new byte[38], name, U16(0));
            byte[] folder = FileItem(0x31, "SYSTEM~1", ext);
            byte[] file = FileItem(0x32, "cmd.exe", new byte[0]);
            byte[] ids = Concat(drive, folder, file, U16(0));
            byte[] link2 = Concat(Header(0x1 | 0x20 | 0x80), U16(ids.Length), ids, Counted("/c calc"), U32(0));
            LnkInfo b = LnkParser.Parse(link2);
            Assert.True(b.ParseOk);
            Assert.Equal(@"C:\System32\cmd.exe", b.TargetPath);
            Assert.Equal(@"C:\System32\cmd.exe /c calc", b.EffectiveCommand());

            // A link cut inside its string data does not parse.
            Assert.False(LnkParser.Parse(link1.Take(link1.Length - 10).ToArray()).ParseOk);
        }

        static byte[] Header(uint flags)
        {
            var h = new byte[76];
            U32(0x4C).CopyTo(h, 0);
            new byte[] { 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 }.CopyTo(h, 4);
            U32(flags).CopyTo(h, 20);
            U32(1).CopyTo(h, 60);
            return h;
        }

        static byte[] FileItem(byte type, string shortName, byte[] ext)
        {
            byte[] sn = Encoding.ASCII.GetBytes(shortName + "\0");
            if (sn.Length % 2 != 0) sn = Concat(sn, new byte[] { 0 });
            byte[] body = Concat(new byte[] { type, 0 }, new byte[10], sn, ext);
            return Concat(U16(body.Length + 2), body);
        }

        static byte[] Counted(string s) { return Concat(U16(s.Length), Encoding.Unicode.GetBytes(s)); }
        static byte[] U16(int v) { return new[] { (byte)v, (byte)(v >> 8) }; }
        static byte[] U32(long v) { return BitConverter.GetBytes((uint)v); }
        static byte[] Concat(params byte[][] parts) { return parts.SelectMany(p => p).ToArray(); }
    }
}
