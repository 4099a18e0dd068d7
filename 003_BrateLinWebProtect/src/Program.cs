// SurfGuardDns — entry point.
//   (default)            console mode for development / foreground use
//   --service            Windows-service mode; spawned by ServiceBase.Run()
//   --tray               tray-icon UI mode (NotifyIcon), runs as the
//                        logged-in user.
//   --reset-dns          restore DHCP-owned DNS and revert the DoH policies.
//   --pack DIR OUT CATS  build the encrypted pack: reads CATS….txt from DIR,
//                        writes OUT.
//   --verify-pack DIR PACK CATS  lossless check: text list == decrypted pack.
//   --enc-tqdb IN OUT    (legacy) whole-file encrypt helper, kept for compat.
using System;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading;

namespace BrateLin.WebProtect
{
    static class Program
    {
        /// <summary>
        /// STAThread is needed for the tray branch, which runs a WinForms message loop on this main
        /// thread. The apartment state has to be set on Main because it can't be changed once the
        /// thread has started.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // `--reset-dns` — an explicit, user-invoked recovery knob: force the
            // system back to DHCP-owned DNS + clear the DoH/DNS-over-TLS
            // group-policies.
            if (args != null && args.Length >= 1 && args[0].Equals("--reset-dns", StringComparison.OrdinalIgnoreCase))
            {
                // Console writes are wrapped in try/catch so that a missing or broken console
                // can't abort the reset halfway between Restore and Revert.
                Action<string> say = m => { try { Console.WriteLine(m); } catch { } };
                // Reset the adapters' DNS, then revert the DoH/DNS-over-TLS
                // group-policies.
                DnsSwitch.Restore(say);
                DohPolicy.Revert(say);
                // Always returns 0, because neither call hands back a status here.
                return 0;
            }

            // Argument order is --pack DIR OUT CATS, so args[1] is the source folder, args[2] the
            // output pack and args[3] the category list. With fewer than four arguments this check
            // fails and control falls through to the later modes, ending in console mode.
            if (args != null && args.Length >= 4 && args[0].Equals("--pack", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Empty entries are dropped, so "ads,,malware," yields two categories. That
                    // length is the count printed on success.
                    string[] cats = args[3].Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries);
                    DomainMatcher.BuildEncryptedPack(args[1], cats, args[2]);
                    Console.WriteLine("packed " + cats.Length + " categories -> " + args[2]);
                    return 0;
                }
                catch (Exception ex) { Console.WriteLine("pack failed: " + ex.Message); return 1; }
            }
            // Exit codes are 0 when the totals agree, 2 when they differ and 1 when any step
            // throws, such as a missing text file or an unreadable pack.
            if (args != null && args.Length >= 4 && args[0].Equals("--verify-pack", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    string[] cats = args[3].Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries);
                    var text = new DomainMatcher();
                    // Each category is read from DIR/<name>.txt into the first matcher, while the
                    // pack is loaded into a separate matcher so their totals can be compared.
                    foreach (string c in cats) text.LoadCategory(c, Path.Combine(args[1], c + ".txt"));
                    var dec = new DomainMatcher();
                    var got = dec.LoadEncryptedPack(args[2]);
                    Console.WriteLine("text total=" + text.TotalCount + "  pack total=" + dec.TotalCount
                                      + "  cats=" + got.Count + "  MATCH=" + (text.TotalCount == dec.TotalCount));
                    // The comparison uses only the two TotalCount values.
                    return text.TotalCount == dec.TotalCount ? 0 : 2;
                }
                catch (Exception ex) { Console.WriteLine("verify failed: " + ex.Message); return 1; }
            }
            // Usage is --enc-tqdb IN OUT with at least three arguments.
            if (args != null && args.Length >= 3 && args[0].Equals("--enc-tqdb", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    TqdnsLocalDb.EncryptFile(args[1], args[2]);
                    // The output size is read after EncryptFile returns, from the file it has just
                    // written.
                    Console.WriteLine("encrypted " + args[1] + " -> " + args[2] + " (" + new FileInfo(args[2]).Length + " bytes)");
                    return 0;
                }
                catch (Exception ex) { Console.WriteLine("enc-tqdb failed: " + ex.Message); return 1; }
            }
            // Service entry. ServiceBase.Run() blocks while the service
            // runs and invokes SurfGuardService.OnStart/OnStop.
            if (args != null && args.Length >= 1 && args[0].Equals("--service", StringComparison.OrdinalIgnoreCase))
            {
                // ServiceBase.Run returns only when the service process stops, so return 0 is
                // reached at shutdown.
                ServiceBase.Run(new ServiceBase[] { new SurfGuardService() });
                return 0;
            }

            // Tray-icon UI mode for the desktop user.
            // Needs an STA thread + WinForms message loop, so it is
            // dispatched from Main BEFORE any console output/init.
            //
            // A named Mutex makes this a single-instance tray: the first
            // process owns the mutex and keeps its icon; later instances
            // see createdNew==false and exit.
            if (args != null && args.Length >= 1 && args[0].Equals("--tray", StringComparison.OrdinalIgnoreCase))
            {
                bool createdNew;
                // initiallyOwned is true, so the first process owns the mutex at once. The using
                // block holds it for as long as Application.Run loops and releases it on exit. The
                // Local\ prefix limits the single-instance rule to one logon session.
                using (var singleInstance = new System.Threading.Mutex(true, @"Local\SurfGuardDnsTray", out createdNew))
                {
                    // A duplicate launch is not treated as an error, so it exits with code 0.
                    if (!createdNew) return 0;   // another --tray already runs

                    System.Windows.Forms.Application.EnableVisualStyles();
                    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
                    System.Windows.Forms.Application.Run(new TrayApp());   // blocks for process lifetime
                }
                return 0;
            }

            // UTF-8 output lets the em dash in the fallback message print correctly.
            Console.OutputEncoding = System.Text.Encoding.UTF8;

            Banner();

            // All files are resolved against the executable's folder, not the current working
            // directory, so the paths still work when the program is started from elsewhere.
            string baseDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            Config cfg = Config.Load(Path.Combine(baseDir, "config.json"));

            // Fallback: if no config, run with legacy v1 test list only.
            if (cfg.Categories.Count == 0)
            {
                // test.txt is loaded only if it exists; otherwise the proxy runs with nothing
                // loaded. The two-argument Run leaves SafeSearch off.
                var matcher0 = new DomainMatcher();
                string legacy = Path.Combine(baseDir, "blocklists", "test.txt");
                if (File.Exists(legacy)) matcher0.LoadCategory("test", legacy);
                Console.WriteLine("[INIT] No config.json — using fallback test list (" + matcher0.TotalCount + " domains)");
                Run(matcher0, "1.1.1.1");
                return 0;
            }

            var matcher = new DomainMatcher();

            foreach (var entry in cfg.Categories)
            {
                if (!entry.Enabled)
                {
                    Console.WriteLine("[INIT] " + entry.Name + "  (disabled)");
                    continue;
                }
                // A rooted path from config.json is used unchanged; a relative one such as
                // blocklists\ads.txt becomes baseDir\blocklists\ads.txt.
                string path = Path.IsPathRooted(entry.File)
                    ? entry.File
                    : Path.Combine(baseDir, entry.File);

                matcher.LoadCategory(entry.Name, path);
                // If the category is absent from Counts, TryGetValue leaves cnt at 0. PadRight(10)
                // and PadLeft(7) keep the name and count columns aligned.
                int cnt; matcher.Counts.TryGetValue(entry.Name, out cnt);
                Console.WriteLine("[INIT] " + entry.Name.PadRight(10)
                    + " " + cnt.ToString().PadLeft(7)
                    + " domains  <-  " + Path.GetFileName(path));
            }

            // v1.3: global explicit allowlist (blocklists/allowlist.txt).
            string allowPath = Path.Combine(baseDir, "blocklists", "allowlist.txt");
            // The allowlist is loaded after every category, and a line is printed only when it
            // holds at least one domain.
            matcher.LoadAllowlist(allowPath);
            if (matcher.AllowCount > 0)
                Console.WriteLine("[INIT] allowlist  " + matcher.AllowCount.ToString().PadLeft(7) + " domains  (never blocked)");

            // The custom list is always loaded under the name "custom", whatever config.json says.
            matcher.LoadCategory("custom", Path.Combine(baseDir, "blocklists", "custom-block.txt"));
            Console.WriteLine("[INIT] Total unique blocked domains: " + matcher.TotalCount);

            // v1.4: upstream-dns.txt holds the detected DHCP-issued DNS.
            // The first usable IP in it overrides upstream-dns in
            // config.json; otherwise the config default is used.
            string upstreamOverride = cfg.Upstream;
            string dnsFile = Path.Combine(baseDir, "upstream-dns.txt");
            if (File.Exists(dnsFile))
            {
                string foundIp = null;
                foreach (var raw in File.ReadAllLines(dnsFile))
                {
                    string ln = raw.Trim();
                    if (ln.Length == 0 || ln.StartsWith("#")) continue;
                    if (ln == "127.0.0.1" || ln == "::1") continue;
                    IPAddress parsed;
                    // The first line that parses as an IP address wins, and the loop stops there.
                    if (IPAddress.TryParse(ln, out parsed)) { foundIp = ln; break; }
                }
                if (foundIp != null)
                {
                    upstreamOverride = foundIp;
                    Console.WriteLine("[INIT] Upstream DNS auto-detected: " + upstreamOverride + "  (from upstream-dns.txt)");
                }
                else
                {
                    Console.WriteLine("[INIT] Upstream DNS: " + upstreamOverride + "  (config default)");
                }
            }
            else
            {
                Console.WriteLine("[INIT] Upstream DNS: " + upstreamOverride + "  (config default)");
            }
            // This override is applied last, so a non-null manual value beats both the config
            // default and the auto-detected address.
            string manualUp = SurfGuardService.ManualUpstream(baseDir);
            if (manualUp != null) { upstreamOverride = manualUp; Console.WriteLine("[INIT] Upstream DNS: " + manualUp + "  (manual, upstream-manual.txt)"); }
            Run(matcher, upstreamOverride, cfg.SafeSearch);
            return 0;
        }

        static void Run(DomainMatcher matcher, string upstream)
        {
            Run(matcher, upstream, false);
        }

        static void Run(DomainMatcher matcher, string upstream, bool safeSearch)
        {
            // Parse throws FormatException on a malformed address. Values taken from
            // upstream-dns.txt were already checked with TryParse, but the config value reaches
            // here unchecked.
            var dns = new DnsProxy(matcher, IPAddress.Parse(upstream));
            dns.SafeSearchEnabled = safeSearch;
            Console.WriteLine("[INIT] SafeSearch: " + (safeSearch ? "ON" : "off"));

            // Both handlers are attached before Start, so events raised as soon as the proxy
            // begins are not missed.
            dns.OnBlock += (host, who, cat) =>
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("[BLOCKED] [" + cat.PadRight(10) + "] " + host);
                Console.ResetColor();
            };

            dns.OnError += (msg) =>
            {
                Console.ForegroundColor = ConsoleColor.DarkYellow;
                Console.WriteLine("[warn]    " + msg);
                Console.ResetColor();
            };

            // A bind failure ends the process with exit code 3. Other exceptions from Start are
            // not caught here.
            try { dns.Start(IPAddress.Loopback, 53); }
            catch (System.Net.Sockets.SocketException e)
            {
                Console.WriteLine("[FATAL] Bind 127.0.0.1:53 failed: " + e.Message);
                Console.WriteLine("  Something else is using port 53. Try: net stop SharedAccess");
                Environment.Exit(3);
            }
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("[READY] DNS proxy on 127.0.0.1:53. Press Ctrl+C to stop.");
            Console.WriteLine("[HINT ] Test: nslookup doubleclick.net 127.0.0.1");
            Console.ResetColor();

            // The handler and the timer read the statistics and call Stop through this captured
            // reference.
            var proxyRef = dns; // closure
            Console.CancelKeyPress += (s, e) =>
            {
                // Setting Cancel stops the default Ctrl+C termination so the final counters print
                // and Stop runs before the explicit exit with code 0.
                e.Cancel = true;
                Console.WriteLine();
                Console.WriteLine("[EXIT] Q=" + proxyRef.Queries + "  Blocked=" + proxyRef.Blocked + "  Forwarded=" + proxyRef.Forwarded);
                proxyRef.Stop();
                Environment.Exit(0);
            };

            // The due time of 0 and period of 1000 ms refresh the window title at once and then
            // every second.
            var timer = new System.Threading.Timer((_) =>
            {
                Console.Title = "SurfGuardDns  |  Q=" + proxyRef.Queries
                    + "  blocked=" + proxyRef.Blocked
                    + "  fwd=" + proxyRef.Forwarded;
            }, null, 0, 1000);
            // prevent timer from being collected
            Thread.Sleep(Timeout.Infinite);
            // Because this call comes after the timer's last use in the method, the timer stays
            // referenced for as long as Sleep blocks. Sleep never returns, so the process ends
            // only through Environment.Exit in the Ctrl+C handler.
            GC.KeepAlive(timer);
        }

        /// <summary>
        /// The banner text is fixed and does not reflect which categories were actually loaded or
        /// enabled.
        /// </summary>
        static void Banner()
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("======================================================");
            Console.WriteLine("  SurfGuardDns  P2  |  local DNS blocker");
            Console.WriteLine("  5 categories: malware / trackers / ads / annoy / adult");
            Console.WriteLine("======================================================");
            Console.ResetColor();
        }
    }
}
