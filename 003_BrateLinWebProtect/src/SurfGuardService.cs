// SurfGuardDns - Windows-service mode (--service), service name TQWebProtect.
// Runs the same proxy as console mode on 127.0.0.1:53, with its settings from
// ProgramData\EAgent\WebProtect (where the protection service's policy writes
// config.json and the allowlist) or, when no config.json is there, from the
// exe's folder. A list that is not in that folder is read from the exe's
// folder. Events go to WebProtect\service.log.
using System;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Threading;

namespace BrateLin.WebProtect
{
    public sealed class SurfGuardService : ServiceBase
    {
        private DnsProxy _proxy;
        private Thread _starter;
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
                string baseDir = File.Exists(Path.Combine(DataDir, "config.json")) ? DataDir : exeDir;
                Config cfg = Config.Load(Path.Combine(baseDir, "config.json"));

                var matcher = new DomainMatcher();
                foreach (var entry in cfg.Categories)
                {
                    if (!entry.Enabled) continue;
                    matcher.LoadCategory(entry.Name, ListPath(baseDir, exeDir, entry.File));
                    int cnt; matcher.Counts.TryGetValue(entry.Name, out cnt);
                    Log("category " + entry.Name + ": " + cnt + " domains");
                }
                matcher.LoadAllowlist(ListPath(baseDir, exeDir, Path.Combine("blocklists", "allowlist.txt")));
                Log("allowlist " + matcher.AllowCount + ", total blocked " + matcher.TotalCount);

                // upstream-dns.txt (first usable non-loopback IP) overrides config, as in console mode.
                string upstream = cfg.Upstream;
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

                var proxy = new DnsProxy(matcher, IPAddress.Parse(upstream));
                proxy.SafeSearchEnabled = cfg.SafeSearch;
                proxy.OnBlock += (host, who, cat) => Log("BLOCKED [" + cat + "] " + host + " (" + who + ")");
                proxy.OnError += msg => Log("warn " + msg);
                proxy.Start(IPAddress.Loopback, 53);
                _proxy = proxy;
                Log("ready on 127.0.0.1:53, upstream " + upstream + ", safe search " + (cfg.SafeSearch ? "on" : "off"));
            }
            catch (Exception e)
            {
                Log("start failed: " + e.Message);
                ExitCode = 1;
                try { Stop(); } catch { }
            }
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
