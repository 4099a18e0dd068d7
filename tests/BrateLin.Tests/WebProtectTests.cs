using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrateLin.WebProtect;
using Xunit;

namespace BrateLin.Tests
{
    /// <summary>
    /// Web protect (003): the proxy as Program.Run builds it, and Program.Main's pack modes.
    /// The upstream resolver is the stand-in program stubs/UpstreamDns on a loopback address, port 53
    /// (the port DnsProxy forwards to; binding it needs root, as CI runs).
    /// </summary>
    public class WebProtectTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "wp-tests-" + Guid.NewGuid().ToString("N"));

        // Every block the proxy answers is appended to the data folder's dns-block.jsonl: put back.
        private readonly ServiceJobTests.Snapshot _blocks = new ServiceJobTests.Snapshot("dns-block.jsonl");

        public WebProtectTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { _blocks.Dispose(); try { Directory.Delete(_dir, true); } catch { } }

        private string Write(string name, string text)
        {
            string p = Path.Combine(_dir, name);
            File.WriteAllText(p, text);
            return p;
        }

        [Fact]
        public void Proxy_BlocksListedName_ForwardsOthers_AllowlistWins()
        {
            var m = new DomainMatcher();
            m.LoadCategory("ads", Write("ads.txt", "# ads\ndoubleclick.net\n"));
            m.LoadAllowlist(Write("allowlist.txt", "cdn.doubleclick.net\n"));

            var upstream = IPAddress.Parse("127.0.0.66");
            using (Process up = Upstream(upstream))
            {
                var proxy = new DnsProxy(m, upstream);
                var blocks = new List<string>();
                proxy.OnBlock += (host, who, cat) => { lock (blocks) blocks.Add(host + "|" + cat); };
                int port = StartOnFreePort(proxy);
                try
                {
                    Assert.Equal("0.0.0.0", Query(port, "ads.doubleclick.net").Ip);
                    Assert.Equal("127.0.0.9", Query(port, "cdn.doubleclick.net").Ip);   // allowlisted sub-domain
                    Assert.Equal("127.0.0.9", Query(port, "example.org").Ip);
                    Assert.Equal(3, proxy.Queries);
                    Assert.Equal(1, proxy.Blocked);
                    Assert.Equal(2, proxy.Forwarded);
                    Assert.Equal(new[] { "ads.doubleclick.net|ads" }, blocks.ToArray());
                }
                finally { proxy.Stop(); up.Kill(); }
            }
        }

        [Fact]
        public void Proxy_SafeSearchOn_AnswersSearchHostWithForcedIp()
        {
            var proxy = new DnsProxy(new DomainMatcher(), IPAddress.Parse("127.0.0.67"));
            proxy.SafeSearchEnabled = true;
            int port = StartOnFreePort(proxy);
            try
            {
                Assert.Equal("216.239.38.120", Query(port, "www.google.com").Ip);
                Assert.Equal(0, proxy.Forwarded);
            }
            finally { proxy.Stop(); }
        }

        [Fact]
        public void PackThenVerifyPack_GivesMatch_AndPackIsNotPlainText()
        {
            Write("ads.txt", "doubleclick.net\nadnxs.com\n");
            Write("trackers.txt", "# overlap with ads counts once\n0.0.0.0 adnxs.com\nhotjar.com\n");
            string pack = Path.Combine(_dir, "lists.pack");

            string outText;
            Assert.Equal(0, RunMain(out outText, "--pack", _dir, pack, "ads,trackers"));
            Assert.Equal(0, RunMain(out outText, "--verify-pack", _dir, pack, "ads,trackers"));
            Assert.Contains("text total=3  pack total=3  cats=2  MATCH=True", outText);
            Assert.DoesNotContain("doubleclick", Encoding.UTF8.GetString(File.ReadAllBytes(pack)));
        }

        [Fact]
        public void ErrorPaths_MissingList_TamperedPack_DeadUpstream()
        {
            string outText;
            Assert.Equal(1, RunMain(out outText, "--pack", _dir, Path.Combine(_dir, "x.pack"), "nosuch"));
            Assert.Contains("pack failed", outText);

            Write("ads.txt", "doubleclick.net\n");
            string pack = Path.Combine(_dir, "ads.pack");
            DomainMatcher.BuildEncryptedPack(_dir, new[] { "ads" }, pack);
            byte[] b = File.ReadAllBytes(pack); b[b.Length - 40] ^= 1; File.WriteAllBytes(pack, b);
            Assert.Equal(1, RunMain(out outText, "--verify-pack", _dir, pack, "ads"));

            // Nothing listens on this upstream: the client gets SERVFAIL and OnError fires.
            var proxy = new DnsProxy(new DomainMatcher(), IPAddress.Parse("127.0.0.68"));
            var errors = new List<string>();
            proxy.OnError += msg => { lock (errors) errors.Add(msg); };
            int port = StartOnFreePort(proxy);
            try
            {
                var r = Query(port, "example.org");
                Assert.Equal(2, r.Rcode);
                Assert.Equal(0, proxy.Forwarded);
                lock (errors) Assert.Contains(errors, e => e.Contains("example.org"));
            }
            finally { proxy.Stop(); }
        }

        [Fact]
        public void ServiceReload_OnFlag_LoadsCustomBlock_ManualUpstreamWins()
        {
            var proxy = new DnsProxy(new DomainMatcher(), IPAddress.Parse("127.0.0.70"));
            string exeDir = Path.Combine(_dir, "exe");
            Directory.CreateDirectory(Path.Combine(_dir, "blocklists"));
            Write(Path.Combine("blocklists", "custom-block.txt"), "blocked.example\n");
            Write("upstream-dns.txt", "127.0.0.71\n");                  // nothing listens there
            Write("upstream-manual.txt", "# manual\n127.0.0.69\n");
            Action<string> log = _ => { };
            Assert.False(SurfGuardService.Reload(_dir, exeDir, proxy, log));   // no flag, no reload

            var manual = IPAddress.Parse("127.0.0.69");
            using (Process up = Upstream(manual))
            {
                int port = StartOnFreePort(proxy);
                try
                {
                    Write("reload.flag", "now");
                    Assert.True(SurfGuardService.Reload(_dir, exeDir, proxy, log));
                    Assert.False(File.Exists(Path.Combine(_dir, "reload.flag")));
                    Assert.Equal("0.0.0.0", Query(port, "www.blocked.example").Ip);
                    Assert.Equal("127.0.0.9", Query(port, "example.org").Ip);
                }
                finally { proxy.Stop(); up.Kill(); }
            }
        }

        [Fact]
        public void Proxy_MalwareBlock_ReachesServiceKiller_AsTrayWebBlock()
        {
            var m = new DomainMatcher();
            m.LoadCategory("malware", Write("malware.txt", "phishing.example-bad.test\n"));
            var proxy = new DnsProxy(m, IPAddress.Parse("127.0.0.73"));
            string qlog = Path.Combine("quarantine", BrateLin.Engine.Quarantine.LogFileName);
            using (new ServiceJobTests.Snapshot(qlog, "dns-attrib.flag"))
            {
                var killer = new BrateLin.Service.MaliciousConnKiller(null, null);
                killer.Start();
                int port = StartOnFreePort(proxy);
                try
                {
                    Assert.Equal("0.0.0.0", Query(port, "x.phishing.example-bad.test").Ip);
                    string data = BrateLin.Engine.BrateLinSettings.DataDir;
                    string wb = "{\"type\":\"web-block\",\"cat\":\"malware\",\"host\":\"x.phishing.example-bad.test\",\"proc\":\"\",\"killed\":\"\",\"ts\":\"";
                    Assert.True(ServiceTests.WaitFor(() => File.Exists(Path.Combine(data, qlog)) && File.ReadAllText(Path.Combine(data, qlog)).Contains(wb), 10000), "no web-block line");
                    Assert.EndsWith("{\"domain\":\"x.phishing.example-bad.test\",\"query\":\"x.phishing.example-bad.test\",\"cat\":\"malware\"}\n",
                        File.ReadAllText(Path.Combine(data, "dns-block.jsonl")));
                }
                finally { proxy.Stop(); killer.Stop(); }
            }
        }

        [Fact]
        public void ServiceReload_LoopbackManualUpstream_FallsBackToConfigured()
        {
            Write("config.json", "{ \"upstream\": \"127.0.0.72\", \"categories\": {} }");
            Write("upstream-manual.txt", "127.0.0.1\n::1\nlocalhost\n");
            Write("reload.flag", "now");
            var logs = new List<string>();
            Assert.True(SurfGuardService.Reload(_dir, Path.Combine(_dir, "exe"), new DnsProxy(new DomainMatcher(), IPAddress.Loopback), logs.Add));
            Assert.Contains("reloaded, upstream 127.0.0.72, safe search off", logs);
        }

        // --reset-dns: the adapters' DNS reset goes through WMI, which fails under Mono and is
        // reported; the planted DoH policies (a value and a whole key) are removed.
        [Fact]
        public void ResetDns_ReportsWmiFailure_RevertsDohPolicies()
        {
            const string edge = @"SOFTWARE\Policies\Microsoft\Edge", moz = @"SOFTWARE\Policies\Mozilla";
            const string ff = moz + @"\Firefox\DNSOverHTTPS";
            var hklm = Microsoft.Win32.Registry.LocalMachine;
            bool hadEdge = hklm.OpenSubKey(edge) != null, hadMoz = hklm.OpenSubKey(moz) != null;
            object oldMode = hklm.OpenSubKey(edge)?.GetValue("DnsOverHttpsMode");
            Assert.Null(hklm.OpenSubKey(ff));
            try
            {
                using (var k = hklm.CreateSubKey(edge)) k.SetValue("DnsOverHttpsMode", "off");
                using (var k = hklm.CreateSubKey(ff)) k.SetValue("Enabled", 0);
                string outText;
                Assert.Equal(0, RunMain(out outText, "--reset-dns"));
                Assert.Contains("DNS reset unavailable: ", outText);
                Assert.Contains(@"DoH policy removed: HKLM\" + edge + @"\DnsOverHttpsMode", outText);
                Assert.Contains(@"DoH policy removed: HKLM\" + ff, outText);
                Assert.Null(hklm.OpenSubKey(edge).GetValue("DnsOverHttpsMode"));
                Assert.Null(hklm.OpenSubKey(ff));
            }
            finally
            {
                if (!hadEdge) hklm.DeleteSubKeyTree(edge, false);
                else if (oldMode != null) using (var k = hklm.CreateSubKey(edge)) k.SetValue("DnsOverHttpsMode", oldMode);
                if (!hadMoz) hklm.DeleteSubKeyTree(moz, false);
            }
        }

        // ---- helpers ----

        private static int RunMain(out string output, params string[] args)
        {
            var sw = new StringWriter();
            TextWriter old = Console.Out;
            Console.SetOut(sw);
            try { return (int)typeof(DomainMatcher).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(old); output = sw.ToString(); }
        }

        private static int StartOnFreePort(DnsProxy proxy)
        {
            int port;
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            proxy.Start(IPAddress.Loopback, port);
            return port;
        }

        private struct Reply { public int Rcode; public string Ip; }

        private static Reply Query(int port, string name)
        {
            var q = new List<byte> { 0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (string label in name.Split('.')) { q.Add((byte)label.Length); q.AddRange(Encoding.ASCII.GetBytes(label)); }
            q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            using (var c = new UdpClient())
            {
                c.Client.ReceiveTimeout = 8000;
                c.Send(q.ToArray(), q.Count, new IPEndPoint(IPAddress.Loopback, port));
                IPEndPoint from = null;
                byte[] r = c.Receive(ref from);
                Assert.True(r[0] == 0x12 && r[1] == 0x34 && (r[2] & 0x80) != 0);
                int ancount = (r[6] << 8) | r[7];
                return new Reply { Rcode = r[3] & 0x0F, Ip = ancount > 0 ? r[r.Length - 4] + "." + r[r.Length - 3] + "." + r[r.Length - 2] + "." + r[r.Length - 1] : null };
            }
        }

        /// <summary>The upstream stand-in on ip:53, answering every A query with 127.0.0.9.</summary>
        private static Process Upstream(IPAddress ip)
        {
            var p = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpstreamDns.exe"),
                ip + " 53 127.0.0.9") { UseShellExecute = false, RedirectStandardOutput = true });
            p.StandardOutput.ReadLine();   // it prints once its socket is bound
            return p;
        }
    }
}
