using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrateLin.Engine;
using BrateLin.Service;
using Xunit;

namespace BrateLin.Tests
{
    public class UsbGuardTests : IDisposable
    {
        const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        readonly string _dir = Path.Combine(Path.GetTempPath(), "bl-usb-" + Guid.NewGuid().ToString("N"));

        public UsbGuardTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        // A shell link (MS-SHLLINK) with relative path, arguments and icon as Unicode strings.
        internal static byte[] Lnk(string target, string args, string icon, int show)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0x4C);
            w.Write(new byte[] { 0x01, 0x14, 0x02, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 });
            w.Write(0x08 | 0x20 | 0x40 | 0x80);          // relative path, arguments, icon, Unicode
            w.Write(new byte[60 - 24]);
            w.Write(show);
            w.Write(new byte[76 - 64]);
            foreach (string s in new[] { target, args, icon })
            {
                w.Write((ushort)s.Length);
                w.Write(Encoding.Unicode.GetBytes(s));
            }
            w.Write(0);
            return ms.ToArray();
        }

        [Fact]
        public void DriveScanQuarantinesWormShortcutAndEicarVaccinatesAndRecordsHistory()
        {
            string drive = Path.Combine(_dir, "STICK-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(drive, "_"));
            string lnk = Path.Combine(drive, "Documents.lnk");
            File.WriteAllBytes(lnk, Lnk(@"C:\Windows\System32\cmd.exe", @"/c start /b _\payload.exe & explorer Documents",
                                        @"%SystemRoot%\system32\shell32.dll", 7));
            string payload = Path.Combine(drive, "_", "payload.exe");
            File.WriteAllText(payload, Eicar);
            File.WriteAllText(Path.Combine(drive, "notes.txt"), "clean");

            var engine = new TQScanEngine(Path.Combine(_dir, "engine"));
            var quarantine = new Quarantine(Path.Combine(_dir, "quarantine"));
            var log = new List<string>();
            // The history, events and scan state go to the data folder: put back afterwards (a
            // folder that is no drive root has the state file's fallback letter X).
            string[] kept = { "usb_scan_history.jsonl", "usb_events.jsonl", "usb_infected_history.jsonl", "usb-scan-state-X.json" };
            using (new MainUiTests.Keep(kept.Select(f => Path.Combine(BrateLinSettings.DataDir, f)).ToArray()))
            {
                int threats = new UsbGuard(engine, quarantine, null, null, m => { lock (log) log.Add(m); }).ScanDrive(drive, "quick");

                Assert.True(threats >= 2, string.Join("\n", log));
                Assert.False(File.Exists(lnk));
                Assert.False(File.Exists(payload));
                Assert.True(File.Exists(Path.Combine(drive, "notes.txt")));
                Assert.True(Directory.Exists(Path.Combine(drive, "autorun.inf")));
                var items = quarantine.GetItems();
                Assert.Contains(items, i => i.Malware == "EICAR-Test-File");
                Assert.Contains(items, i => i.Malware.StartsWith("Trojan.LNK.ScriptLauncher", StringComparison.Ordinal));

                // History and events land where the tray and the main window read them.
                string label = "\"label\":\"" + Path.GetFileName(drive) + "\"";
                Assert.Contains(File.ReadAllLines(Path.Combine(BrateLinSettings.DataDir, "usb_scan_history.jsonl")),
                                l => l.Contains(label) && l.Contains("\"clean\":false"));
                Assert.Contains(File.ReadAllLines(Path.Combine(BrateLinSettings.DataDir, "usb_events.jsonl")), l => l.Contains(label));
                Assert.Contains(File.ReadAllLines(quarantine.LogPath), l => l.Contains("\"type\":\"usb-scan-open\""));
            }
        }

        [Fact]
        public void ScorerLeavesPlainShortcutAndFlagsFolderDecoyAsSuspect()
        {
            LnkInfo plain = LnkParser.Parse(Lnk(@"C:\Program Files\App\app.exe", "-minimized", @"C:\Program Files\App\app.exe", 1));
            var p = LnkScorer.Score(plain, "App.lnk", false, 900);
            Assert.True(p.Score < 25, string.Join(", ", p.Reasons));
            // The same program behind a folder decoy is suspect, not auto-quarantined.
            var d = LnkScorer.Score(plain, "App.lnk", true, 900);
            Assert.InRange(d.Score, 25, 49);
            Assert.Equal("Worm.LNK.FolderDecoy", d.Family);
        }
    }
}
