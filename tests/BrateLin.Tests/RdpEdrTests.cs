using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using BrateLin.Engine;
using BrateLin.Service;
using BrateLin.Service.Telemetry;
using Xunit;

namespace BrateLin.Tests
{
    /// <summary>
    /// RDP guard bans, the EDR agent's outbox kept while the console stand-in
    /// (stubs/EdrServer, python3 on a free loopback port) refuses the registration, and its answer to the tray's "Sync now",
    /// the web guard watchdog's fail-open, and the telemetry bundle's scrubbing.
    /// </summary>
    public class RdpEdrTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "rdp-edr-" + Guid.NewGuid().ToString("N"));

        public RdpEdrTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

        // Five failed logons from one outside address within the fast window ban it; the fourth
        // does not. An expired ban is lifted and counts as a prior ban of that address.
        [Fact]
        public void RepeatedFailuresBanTheAddress_ExpiredBanIsLifted()
        {
            const string ip = "203.0.113.77";
            // The guard keeps its records in the data folder: they are put back as they were.
            string[] kept = { Path.Combine("rdpprotection", "rdp-" + DateTime.Now.ToString("yyyy-MM-dd") + ".jsonl"), "rdp-bans.jsonl", "rdp-ban-history.txt" };
            var before = new Dictionary<string, string>();
            foreach (string k in kept) { string f = Path.Combine(BrateLinSettings.DataDir, k); before[f] = File.Exists(f) ? File.ReadAllText(f) : null; }
            try
            {
                new RdpBanManager(null).Unban(ip);   // a ban left by an interrupted run
                var guard = new RdpGuard(null);
                for (int i = 0; i < 4; i++) Fail(guard, ip);
                Assert.DoesNotContain(ip, guard.BansJson());
                Fail(guard, ip);
                string bans = guard.BansJson();
                Assert.Contains("\"ip\":\"" + ip + "\"", bans);
                Assert.Contains("5 failed logon(s) in 5 min", bans);

                // A private address is never banned (LAN whitelist), however often it fails.
                for (int i = 0; i < 6; i++) Fail(guard, "192.168.1.20");
                Assert.DoesNotContain("192.168.1.20", guard.BansJson());

                const string old = "198.51.100.9";
                var bm = new RdpBanManager(null);
                int prior = bm.PriorBanCount(old);
                bm.Ban(old, "test", 7, DateTime.UtcNow.AddSeconds(-1), "alert");
                Assert.False(bm.IsBanned(old));
                Assert.Equal(1, bm.AutoUnbanExpired());
                var reread = new RdpBanManager(null);
                Assert.Equal(prior + 1, reread.PriorBanCount(old));
                Assert.True(reread.IsBanned(ip));   // the unexpired ban is kept, and persisted
            }
            finally
            {
                foreach (var kv in before)
                    try { if (kv.Value == null) File.Delete(kv.Key); else File.WriteAllText(kv.Key, kv.Value); } catch { }
            }
        }

        // A failed logon reported by another source (RdpProtection.RegisterExternalFailure), run
        // through the guard's rules as its poll runs the 4625 events.
        private static void Fail(RdpGuard guard, string ip)
        {
            const BindingFlags F = BindingFlags.NonPublic | BindingFlags.Instance;
            var rdp = (RdpProtection)typeof(RdpGuard).GetField("Rdp", F).GetValue(guard);
            var cfg = (RdpProtectionConfig)typeof(RdpGuard).GetField("_cfg", F).GetValue(guard);
            typeof(RdpGuard).GetMethod("EvaluateRdpAttempt", F).Invoke(guard,
                new object[] { rdp.RegisterExternalFailure(ip, "administrator", "AppShield", DateTime.Now, cfg.WindowMinutes), cfg });
        }

        // The console refuses the registration (the stand-in refuses every licence), so it takes
        // nothing and the event waits in the outbox. The tray's "Sync now" (edr-sync-now.flag)
        // is answered in logs/sync-now.json.
        [Fact]
        public void EdrEventIsQueuedWhileConsoleRefusesRegistration()
        {
            string console = Path.Combine(_dir, "console");
            string flag = Path.Combine(_dir, "edr-sync-now.flag"), synced = Path.Combine(_dir, "logs", "sync-now.json");
            Process stub = StartConsole(console, out int port);
            try
            {
                var log = new List<string>();
                var cfg = new AgentCfg { ConsoleUrl = "http://127.0.0.1:" + port, Hwid = "hw-test" };
                var agent = new EdrAgent(cfg, _dir, m => { lock (log) log.Add(m); });
                agent.Tick();
                Assert.False(File.Exists(synced));   // no request, no answer
                new Quarantine(Path.Combine(_dir, "quarantine")).LogAlert("Trojan.Win32.Agent", @"C:\Users\x\evil.exe", "Trojan", "process");
                File.WriteAllText(flag, "now");
                agent.Tick();

                string outbox = Path.Combine(_dir, "edr", "edr-outbox.jsonl");
                Assert.Contains("Trojan.Win32.Agent", File.ReadAllText(outbox));
                Assert.Contains(log, m => m.Contains("registration refused"));
                Assert.False(File.Exists(Path.Combine(console, "events.jsonl")));
                Assert.False(File.Exists(flag));
                Assert.Contains("\"ok\":false", File.ReadAllText(synced));
                // netsh cannot run here: isolation says so and records no isolated state.
                Assert.Equal("failed", HostIsolation.Isolate(cfg.ConsoleUrl, m => { lock (log) log.Add(m); }));
                Assert.False(HostIsolation.IsIsolated);
            }
            finally { try { stub.Kill(); } catch { } stub.Dispose(); }
        }

        // The proxy (no service, nothing on 127.0.0.1:53) down for less than the limit: nothing
        // happens; down past it: DNS is restored once and the fail-open latch is set.
        [Fact]
        public void WatchdogRestoresDnsOnceProxyStaysDownPastLimit()
        {
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent");
            string flag = Path.Combine(data, "WebProtect", "enabled.flag");
            string stamp = Path.Combine(data, "webguard-up.txt");
            string latch = Path.Combine(data, "webguard-failopen.flag");
            bool hadFlag = File.Exists(flag);
            Directory.CreateDirectory(Path.GetDirectoryName(flag));
            File.WriteAllText(flag, "on");
            try
            {
                var w = new WebGuardWatchdog();
                MethodInfo tick = typeof(WebGuardWatchdog).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance);
                File.Delete(latch);
                File.WriteAllText(stamp, DateTime.UtcNow.AddSeconds(-30).Ticks.ToString());
                tick.Invoke(w, new object[] { null });
                Assert.False(File.Exists(latch));

                File.WriteAllText(stamp, DateTime.UtcNow.AddMinutes(-5).Ticks.ToString());
                tick.Invoke(w, new object[] { null });
                Assert.True(File.Exists(latch));
            }
            finally
            {
                try { File.Delete(latch); File.Delete(stamp); if (!hadFlag) File.Delete(flag); } catch { }
            }
        }

        // A telemetry bundle carries the logs scrubbed: user names in paths, JSON secrets,
        // inline passwords and card numbers are gone; a too-short password value is left. The
        // per-drive USB scan states (usb-scan-state-<letter>.json) go in with the state files.
        [Fact]
        public void TelemetryBundleLogsAreRedacted()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "logs"));
            File.WriteAllText(Path.Combine(_dir, "usb-scan-state-E.json"), "{\"root\":\"E:\\\\\"}");
            var sb = new StringBuilder();
            sb.Append(@"scan C:\Users\alice\Documents\a.doc and /home/bob/.ssh/id").Append('\n');
            sb.Append("{\"token\":\"tok-991\",\"Password\":\"pw-77\"} password=hunter22 pwd=ab\n");
            sb.Append("card 4111 1111 1111 1111 paid\n");
            sb.Append("{\"path\":\"C:\\\\Users\\\\carol\\\\x.exe\"}\n");
            for (int i = 0; i < 60; i++) sb.Append(Guid.NewGuid().ToString("N")).Append('\n');
            File.WriteAllText(Path.Combine(_dir, "logs", "bratelin.log"), sb.ToString());

            string zip = new LogCollector(_dir, null).BuildBundle("test", true);
            Assert.NotNull(zip);
            string text;
            using (var z = ZipFile.OpenRead(zip))
            {
                Assert.NotNull(z.GetEntry("state/usb-scan-state-E.json"));
                using (var r = new StreamReader(z.GetEntry("logs/bratelin.log").Open())) text = r.ReadToEnd();
            }
            foreach (string secret in new[] { "alice", "bob", "carol", "tok-991", "pw-77", "hunter22", "4111 1111" })
                Assert.DoesNotContain(secret, text);
            Assert.Contains(@"C:\Users\<USER>\Documents", text);
            Assert.Contains("pwd=ab", text);
        }

        private static Process StartConsole(string outDir, out int port)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory, script = null;
            for (; dir != null && script == null; dir = Path.GetDirectoryName(dir))
            {
                string s = Path.Combine(dir, "stubs", "EdrServer", "edr_server.py");
                if (File.Exists(s)) script = s;
            }
            Assert.NotNull(script);
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port 0 --out \"" + outDir + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true });
            p.ErrorDataReceived += (s, e) => { };
            p.BeginErrorReadLine();
            var first = p.StandardOutput.ReadLineAsync();
            string line = first.Wait(15000) ? first.Result ?? "" : "";
            if (!line.StartsWith("listening on 127.0.0.1:", StringComparison.Ordinal)) { try { p.Kill(); } catch { } }
            Assert.StartsWith("listening on 127.0.0.1:", line);
            port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
            return p;
        }
    }
}
