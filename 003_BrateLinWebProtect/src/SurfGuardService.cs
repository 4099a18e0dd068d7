// SurfGuardDns - Windows-service mode (--service), service name TQWebProtect.
// Runs the same proxy as console mode on 127.0.0.1:53, with its settings from
// ProgramData\EAgent\WebProtect (where the protection service's policy writes
// config.json and the allowlist) or, when no config.json is there, from the
// exe's folder. A list that is not in that folder is read from the exe's
// folder. Events go to WebProtect\service.log. The custom block list, the
// app-service lists and the manual upstream (upstream-manual.txt) are read
// from ProgramData as well; a reload.flag there makes the running proxy re-read
// everything.
using System;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading;

namespace BrateLin.WebProtect
{
    public sealed class SurfGuardService : ServiceBase
    {
        private const int ReloadPollMs = 2000;

        private DnsProxy _proxy;
        private Thread _starter;
        private Timer _watch;
        private readonly object _logLock = new object();

        private static string DataDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "EAgent", "WebProtect");
            }
        }

        public SurfGuardService()
        {
            ServiceName = "TQWebProtect";
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            // Loading large lists can take a while; the SCM wants OnStart back quickly.
            _starter = new Thread(StartProxy) { IsBackground = true, Name = "SurfGuardDns start" };
            _starter.Start();
        }

        protected override void OnStop()
        {
            var w = _watch;
            if (w != null) w.Dispose();
            var p = _proxy;
            if (p != null)
            {
                p.Stop();
                Log("stopped  Q=" + p.Queries + "  Blocked=" + p.Blocked + "  Forwarded=" + p.Forwarded);
            }
        }

        protected override void OnShutdown() { OnStop(); }

        private void StartProxy()
        {
            try
            {
                string exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                Config cfg; string upstream;
                DomainMatcher matcher = Load(DataDir, exeDir, Log, out cfg, out upstream);

                var proxy = new DnsProxy(matcher, IPAddress.Parse(upstream));
                proxy.SafeSearchEnabled = cfg.SafeSearch;
                proxy.OnBlock += (host, who, cat) => Log("BLOCKED [" + cat + "] " + host + " (" + who + ")");
                proxy.OnError += msg => Log("warn " + msg);
                proxy.Start(IPAddress.Loopback, 53);
                _proxy = proxy;
                Log("ready on 127.0.0.1:53, upstream " + upstream + ", safe search " + (cfg.SafeSearch ? "on" : "off"));
                _watch = new Timer(_ =>
                {
                    try { Reload(DataDir, exeDir, proxy, Log); }
                    catch (Exception e) { Log("reload failed: " + e.Message); }
                }, null, ReloadPollMs, ReloadPollMs);
            }
            catch (Exception e)
            {
                Log("start failed: " + e.Message);
                ExitCode = 1;
                try { Stop(); } catch { }
            }
        }

        /// <summary>
        /// reload.flag (written last by the protection service's policy, the app-service lists and
        /// the main window) asks for a re-read: the flag is deleted, then the matcher and upstream
        /// are rebuilt from the folder as at start and swapped into the running proxy.
        /// </summary>
        public static bool Reload(string dataDir, string exeDir, DnsProxy proxy, Action<string> log)
        {
            string flag = Path.Combine(dataDir, "reload.flag");
            if (!File.Exists(flag)) return false;
            File.Delete(flag);
            Config cfg; string upstream;
            DomainMatcher matcher = Load(dataDir, exeDir, log, out cfg, out upstream);
            proxy.Reload(matcher, IPAddress.Parse(upstream));
            proxy.SafeSearchEnabled = cfg.SafeSearch;
            log("reloaded, upstream " + upstream + ", safe search " + (cfg.SafeSearch ? "on" : "off"));
            return true;
        }

        /// <summary>
        /// config.json's categories, then the custom block list (policy) and the app-service lists,
        /// then the allowlists. Upstream: the manual override, else upstream-dns.txt, else config.
        /// </summary>
        private static DomainMatcher Load(string dataDir, string exeDir, Action<string> log, out Config cfg, out string upstream)
        {
            string baseDir = File.Exists(Path.Combine(dataDir, "config.json")) ? dataDir : exeDir;
            cfg = Config.Load(Path.Combine(baseDir, "config.json"));

            var matcher = new DomainMatcher();
            foreach (var entry in cfg.Categories)
            {
                if (!entry.Enabled) continue;
                matcher.LoadCategory(entry.Name, ListPath(baseDir, exeDir, entry.File));
                int cnt; matcher.Counts.TryGetValue(entry.Name, out cnt);
                log("category " + entry.Name + ": " + cnt + " domains");
            }
            matcher.LoadCategory("custom", ListPath(dataDir, exeDir, Path.Combine("blocklists", "custom-block.txt")));
            matcher.LoadCategory("app-service", ListPath(dataDir, exeDir, Path.Combine("blocklists", "app-service.txt")));
            matcher.LoadAllowlist(ListPath(baseDir, exeDir, Path.Combine("blocklists", "allowlist.txt")));
            matcher.LoadAllowlist(ListPath(dataDir, exeDir, Path.Combine("blocklists", "app-service-allow.txt")));
            log("allowlist " + matcher.AllowCount + ", total blocked " + matcher.TotalCount);

            // upstream-dns.txt (first usable non-loopback IP) overrides config, as in console mode.
            upstream = cfg.Upstream;
            string dnsFile = Path.Combine(baseDir, "upstream-dns.txt");
            if (File.Exists(dnsFile))
            {
                foreach (var raw in File.ReadAllLines(dnsFile))
                {
                    string ln = raw.Trim();
                    if (ln.Length == 0 || ln.StartsWith("#")) continue;
                    if (ln == "127.0.0.1" || ln == "::1") continue;
                    IPAddress parsed;
                    if (IPAddress.TryParse(ln, out parsed)) { upstream = ln; break; }
                }
            }
            upstream = ManualUpstream(dataDir) ?? upstream;
            return matcher;
        }

        /// <summary>
        /// The main window's manual override: the first non-comment line of upstream-manual.txt,
        /// an IP as typed or a host name taken as its first IPv4 address, loopback lines skipped.
        /// Null when unset or unresolvable.
        /// </summary>
        internal static string ManualUpstream(string dir)
        {
            string mf = Path.Combine(dir, "upstream-manual.txt");
            if (!File.Exists(mf)) return null;
            foreach (var raw in File.ReadAllLines(mf))
            {
                string ln = raw.Trim();
                if (ln.Length == 0 || ln.StartsWith("#")) continue;
                IPAddress parsed;
                if (!IPAddress.TryParse(ln, out parsed))
                {
                    try { parsed = Array.Find(Dns.GetHostAddresses(ln), a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork); }
                    catch { }
                    if (parsed == null) return null;
                }
                // Loopback is skipped as in upstream-dns.txt: this proxy itself listens on 127.0.0.1.
                if (parsed.Equals(IPAddress.Loopback) || parsed.Equals(IPAddress.IPv6Loopback)) continue;
                return parsed.ToString();
            }
            return null;
        }

        private static string ListPath(string baseDir, string exeDir, string file)
        {
            if (Path.IsPathRooted(file)) return file;
            string path = Path.Combine(baseDir, file);
            return File.Exists(path) ? path : Path.Combine(exeDir, file);
        }

        private void Log(string msg)
        {
            try
            {
                lock (_logLock)
                {
                    Directory.CreateDirectory(DataDir);
                    File.AppendAllText(Path.Combine(DataDir, "service.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
