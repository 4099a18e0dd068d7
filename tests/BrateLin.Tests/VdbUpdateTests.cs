using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using BrateLin.Engine;
using BrateLin.Service;
using Xunit;

namespace BrateLin.Tests
{
    public class VdbUpdateTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "bl-vdb-" + Guid.NewGuid().ToString("N"));
        readonly string _engineDir;
        readonly string _served;
        readonly string _marker = "BL-ONLY-IN-NEW-DB-" + Guid.NewGuid().ToString("N");
        Process _server;

        public VdbUpdateTests()
        {
            _engineDir = Path.Combine(_dir, "data", "engine");
            _served = Path.Combine(_dir, "served");
            Directory.CreateDirectory(_engineDir);
        }

        public void Dispose()
        {
            try { if (_server != null && !_server.HasExited) _server.Kill(); } catch { }
            try { _server?.Dispose(); } catch { }
            try { Directory.Delete(_dir, true); } catch { }
        }

        // Starts the update server stand-in on a free loopback port, publishing build 2 of a
        // database that holds one signature the shipped database lacks; the updater is pointed
        // at it through the base-URL override beside the engine folder.
        string StartServer()
        {
            string db = Path.Combine(_dir, "new-tiq.db");
            File.WriteAllText(db, "BL.Test.NewOnly|Test|text|" + _marker + "\n");
            _server = StartVdbServer(db, 2, _served, out string url);
            File.WriteAllText(Path.Combine(_dir, "data", "vdb-baseurl.txt"), url);
            return url;
        }

        // The update server stand-in (stubs/VdbServer) on a free loopback port, publishing db as build.
        internal static Process StartVdbServer(string db, int build, string folder, out string url)
        {
            string script = FindUp(Path.Combine("stubs", "VdbServer", "vdb_server.py"));
            Assert.NotNull(script);
            var psi = new ProcessStartInfo("python3", "\"" + script + "\" --db \"" + db + "\" --build " + build + " --port 0 --dir \"" + folder + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = false, CreateNoWindow = true };
            var server = Process.Start(psi);
            var first = server.StandardOutput.ReadLineAsync();
            Assert.True(first.Wait(15000), "update server stand-in did not start");
            string line = first.Result ?? "";
            Assert.StartsWith("listening on http://127.0.0.1:", line);
            url = line.Substring("listening on ".Length);
            return server;
        }

        static string FindUp(string rel)
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            for (; d != null; d = d.Parent) { string p = Path.Combine(d.FullName, rel); if (File.Exists(p)) return p; }
            return null;
        }

        [Fact]
        public async Task ManualCheckInstallsNewDatabaseAndEngineDetectsItsSignature()
        {
            StartServer();
            var engine = new TQScanEngine(_engineDir);
            string sample = Path.Combine(_dir, "sample.bin");
            File.WriteAllText(sample, "xx " + _marker + " yy");
            Assert.Equal(ScanVerdict.Clean, engine.ScanFile(sample).Verdict);

            var up = new VdbUpdater(_engineDir, Path.Combine(_engineDir, "tiq.db"), null);
            Assert.True(await up.CheckAndUpdateAsync(true));
            Assert.Equal("installed", up.LastResult);
            Assert.Equal("2", File.ReadAllText(Path.Combine(_engineDir, "vdb-staged.txt")).Trim());

            Assert.True(engine.Reload(), engine.LastError);
            Assert.Equal(ScanVerdict.Infected, engine.ScanFile(sample).Verdict);
            Assert.Equal("BL.Test.NewOnly", engine.ScanFile(sample).MalwareName);
        }

        [Fact]
        public void DownloadWithBadChecksumIsRefusedAndNothingIsStaged()
        {
            string url = StartServer();
            // The served database no longer matches the md5 its manifest announces.
            File.AppendAllText(Path.Combine(_served, "tiq-2.db"), "Tampered|Test|text|XYZ\n");
            string liveBefore = File.Exists(Path.Combine(_engineDir, "tiq.db")) ? File.ReadAllText(Path.Combine(_engineDir, "tiq.db")) : null;

            // The new-format check on its own: a failed one is followed in CheckAndUpdateAsync by
            // the fixed vendor address, which no test calls.
            var up = new VdbUpdater(_engineDir, Path.Combine(_engineDir, "tiq.db"), null);
            var check = typeof(VdbUpdater).GetMethod("DoCheckNewFormat", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.False((bool)check.Invoke(up, new object[] { url, true }));
            Assert.Contains("md5 mismatch", File.ReadAllText(Path.Combine(_engineDir, "vdb-update.log")));
            Assert.False(File.Exists(Path.Combine(_engineDir, "tiq.db.new")));
            Assert.False(File.Exists(Path.Combine(_engineDir, "tiq.db.assembling")));
            Assert.False(File.Exists(Path.Combine(_engineDir, "vdb-staged.txt")));
            string liveAfter = File.Exists(Path.Combine(_engineDir, "tiq.db")) ? File.ReadAllText(Path.Combine(_engineDir, "tiq.db")) : null;
            Assert.Equal(liveBefore, liveAfter);
        }
    }
}
