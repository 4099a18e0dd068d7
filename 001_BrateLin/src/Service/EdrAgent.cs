using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using BrateLin.Engine;

namespace BrateLin.Service {
    // EDR agent: links this endpoint to the management console named in the settings.
    // Registers the device (the console issues device id + agent secret for the EDR licence),
    // turns new quarantine-log records into events, queues them and the fleet events of other
    // guards (RDP attacks) in the outbox, delivers the outbox, sends heartbeats, and applies the
    // policy and the isolate / restore commands that come back.
    sealed class EdrAgent {
        private const int TickMs = 15000;
        private const int BatchMax = 100;

        private readonly AgentCfg _cfg;
        private readonly Action<string> _log;
        private readonly EdrOutbox _outbox;
        private readonly string _qlog;
        private readonly string _posPath;
        private readonly string _syncFlag;
        private readonly string _syncResult;
        private readonly object _tickLock = new object();
        private Timer _timer;
        private long _qpos = -1;
        private DateTime _nextHeartbeatUtc = DateTime.MinValue;
        private DateTime _nextRegisterUtc = DateTime.MinValue;

        public EdrAgent(AgentCfg cfg, string dataDir, Action<string> log) {
            _cfg = cfg ?? AgentCfg.Load();
            _log = log ?? delegate { };
            string dir = Path.Combine(dataDir, "edr");
            try { Directory.CreateDirectory(dir); } catch { }
            _outbox = new EdrOutbox(dir);
            _qlog = Path.Combine(dataDir, "quarantine", Quarantine.LogFileName);
            _posPath = Path.Combine(dir, "quarantine-log.pos");
            _syncFlag = Path.Combine(dataDir, "edr-sync-now.flag");
            _syncResult = Path.Combine(dataDir, "logs", "sync-now.json");
        }

        /// <summary>True when a console is configured; the agent and the uploader idle otherwise.</summary>
        public bool Active { get { return _cfg.IsActive(); } }

        public void Start() {
            if (!_cfg.IsActive()) { _log("[edr] no management console configured — agent idle."); return; }
            _log("[edr] agent armed → console " + _cfg.ConsoleUrl + (string.IsNullOrEmpty(_cfg.DeviceId) ? " (not registered yet)" : " (device " + _cfg.DeviceId + ")"));
            _timer = new Timer(_ => { try { Tick(); } catch (Exception e) { _log("[edr] tick: " + e.Message); } }, null, 2000, TickMs);
        }

        public void Stop() { try { if (_timer != null) _timer.Dispose(); } catch { } _timer = null; }

        /// <summary>A ready event envelope from another guard (e.g. the RDP guard's attack event).</summary>
        public void Enqueue(string json) {
            if (string.IsNullOrEmpty(json) || !_cfg.IsActive()) return;
            _outbox.Append(json);
        }

        /// <summary>One pass: collect, register when needed, deliver, heartbeat.</summary>
        internal void Tick() {
            if (!Monitor.TryEnter(_tickLock)) return;
            try {
                // The tray's "Sync now" drops edr-sync-now.flag: this pass registers and sends its
                // heartbeat at once, and leaves {"ok":...} in logs/sync-now.json for the tray.
                bool sync = File.Exists(_syncFlag);
                if (sync) { try { File.Delete(_syncFlag); } catch { } _nextRegisterUtc = _nextHeartbeatUtc = DateTime.MinValue; }
                CollectQuarantine();
                if (!EnsureRegistered()) { if (sync) SyncResult(false); return; }
                Flush();
                if (DateTime.UtcNow >= _nextHeartbeatUtc) {
                    bool ok = Heartbeat();
                    if (sync) SyncResult(ok);
                    _nextHeartbeatUtc = DateTime.UtcNow.AddSeconds(_cfg.HeartbeatSeconds);
                }
            } finally { Monitor.Exit(_tickLock); }
        }

        private void SyncResult(bool ok) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(_syncResult));
                File.WriteAllText(_syncResult, "{\"ok\":" + (ok ? "true" : "false") + ",\"whenUtc\":" + J(IsoZ(null)) + "}");
            } catch { }
        }

        // ---- quarantine log → outbox ----

        private void CollectQuarantine() {
            if (_qpos < 0) {
                // Resume from the saved position; on the first run start at the end so old
                // history is not replayed as new events.
                long saved;
                try { if (File.Exists(_posPath) && long.TryParse(File.ReadAllText(_posPath).Trim(), out saved)) _qpos = saved; } catch { }
                if (_qpos < 0) { try { _qpos = File.Exists(_qlog) ? new FileInfo(_qlog).Length : 0; } catch { _qpos = 0; } SavePos(); }
            }
            if (!File.Exists(_qlog)) return;
            long len; try { len = new FileInfo(_qlog).Length; } catch { return; }
            if (len < _qpos) _qpos = 0;   // trimmed / replaced
            if (len == _qpos) return;
            string text;
            using (var fs = new FileStream(_qlog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                fs.Seek(_qpos, SeekOrigin.Begin);
                using (var r = new StreamReader(fs, Encoding.UTF8)) text = r.ReadToEnd();
            }
            // Only whole lines are taken; a line still being written waits for the next pass.
            int end = text.LastIndexOf('\n');
            if (end < 0) return;
            int n = 0;
            var ser = new JavaScriptSerializer();
            foreach (string raw in text.Substring(0, end).Split('\n')) {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                try {
                    var d = ser.DeserializeObject(line) as Dictionary<string, object>;
                    if (d == null || d.ContainsKey("type")) continue;   // web-block / remediation notes are not detections
                    var it = new QuarantineItem {
                        Id = Str(d, "id"), Time = Str(d, "time"), OriginalPath = Str(d, "original"),
                        Malware = Str(d, "malware"), Category = Str(d, "category"), Status = Str(d, "status"),
                        Source = Str(d, "source"), Killed = Str(d, "killed"),
                        Md5 = Str(d, "md5"), Sha1 = Str(d, "sha1"), Sha256 = Str(d, "sha256"),
                    };
                    if (string.IsNullOrEmpty(it.Malware) && string.IsNullOrEmpty(it.OriginalPath)) continue;
                    _outbox.Append(EdrEvt.FromQuarantine(it, _cfg.Hwid));
                    n++;
                } catch { }
            }
            _qpos += Encoding.UTF8.GetByteCount(text.Substring(0, end + 1));
            SavePos();
            if (n > 0) _log("[edr] queued " + n + " detection event(s).");
        }

        private void SavePos() { try { File.WriteAllText(_posPath, _qpos.ToString(CultureInfo.InvariantCulture)); } catch { } }

        // ---- console calls ----

        /// <summary>
        /// A device id and secret issued for the current console and licence are needed before
        /// anything is sent; otherwise the agent registers, and the console decides on the licence.
        /// </summary>
        private bool EnsureRegistered() {
            if (!string.IsNullOrEmpty(_cfg.DeviceId) && !string.IsNullOrEmpty(_cfg.AgentSecret)
                && _cfg.RegConsole == _cfg.ConsoleUrl && _cfg.RegLicense == _cfg.LicenseKey) return true;
            // A refused or failed registration is retried at the heartbeat cadence, not every pass.
            if (DateTime.UtcNow < _nextRegisterUtc) return false;
            _nextRegisterUtc = DateTime.UtcNow.AddSeconds(_cfg.HeartbeatSeconds);
            string body = "{\"hwid\":" + J(_cfg.Hwid) + ",\"license\":" + J(_cfg.LicenseKey) +
                          ",\"hostname\":" + J(Environment.MachineName) + ",\"os\":" + J(Environment.OSVersion.ToString()) +
                          ",\"edition\":" + J(ProductInfo.EditionId) + ",\"channel\":" + J(_cfg.Channel) + "}";
            int status; string resp;
            if (!Post("/api/agent/register", "application/json", Encoding.UTF8.GetBytes(body), false, out status, out resp)) return false;
            if (status != 200) {
                _log("[edr] registration refused by console (" + status + "): " + Short(resp));
                return false;
            }
            string id = StrVal(resp, "device_id"), secret = StrVal(resp, "agent_secret");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(secret)) { _log("[edr] registration answer incomplete."); return false; }
            _cfg.DeviceId = id; _cfg.AgentSecret = secret;
            _cfg.RegConsole = _cfg.ConsoleUrl; _cfg.RegLicense = _cfg.LicenseKey;
            int hb = IntVal(resp, "heartbeat_seconds"); if (hb > 0) _cfg.HeartbeatSeconds = hb;
            _cfg.Save();
            _log("[edr] registered as device " + id);
            return true;
        }

        private void Flush() {
            List<string> batch = _outbox.ReadAll(BatchMax);
            if (batch.Count == 0) return;
            string body = "{\"device_id\":" + J(_cfg.DeviceId) + ",\"hwid\":" + J(_cfg.Hwid) + ",\"events\":[" + string.Join(",", batch) + "]}";
            int status; string resp;
            if (!Post("/api/agent/events", "application/json", Encoding.UTF8.GetBytes(body), true, out status, out resp)) return;
            if (status >= 200 && status < 300) {
                _outbox.DropSent(batch.Count);
                _log("[edr] delivered " + batch.Count + " event(s).");
            } else _log("[edr] events refused (" + status + "): " + Short(resp) + " — kept in outbox.");
        }

        /// <summary>Uploads one telemetry bundle (zip) to the console; true when it took it.</summary>
        internal bool SendBundle(string reason, byte[] zip) {
            if (!_cfg.IsActive()) return false;
            lock (_tickLock) {
                if (!EnsureRegistered()) return false;
                int status; string resp;
                if (!Post("/api/agent/telemetry?reason=" + Uri.EscapeDataString(reason ?? ""), "application/zip", zip, true, out status, out resp)) return false;
                if (status >= 200 && status < 300) return true;
                _log("[edr] telemetry refused (" + status + "): " + Short(resp));
                return false;
            }
        }

        private bool Heartbeat() {
            string body = "{\"device_id\":" + J(_cfg.DeviceId) + ",\"hwid\":" + J(_cfg.Hwid) +
                          ",\"ts\":" + J(IsoZ(null)) + ",\"isolated\":" + (HostIsolation.IsIsolated ? "true" : "false") +
                          ",\"policy_version\":" + _cfg.PolicyVersion.ToString(CultureInfo.InvariantCulture) + "}";
            int status; string resp;
            if (!Post("/api/agent/heartbeat", "application/json", Encoding.UTF8.GetBytes(body), true, out status, out resp)) return false;
            if (status < 200 || status >= 300 || string.IsNullOrEmpty(resp)) return false;
            bool save = false;
            int hb = IntVal(resp, "heartbeat_seconds");
            if (hb > 0 && hb != _cfg.HeartbeatSeconds) { _cfg.HeartbeatSeconds = hb; save = true; }
            // A newer policy document is applied onto the local settings.
            int pv = IntVal(resp, "policy_version");
            int pk = resp.IndexOf("\"policy\"", StringComparison.Ordinal);
            int po = pk < 0 ? -1 : resp.IndexOf('{', pk);
            if (pv > _cfg.PolicyVersion && po > 0) {
                int n = EdrPolicy.Apply(ExtractObject(resp, po), _log);
                _log("[edr] policy v" + pv + " applied (" + n + " setting(s)).");
                _cfg.PolicyVersion = pv; save = true;
            }
            string cmd = StrVal(resp, "command");
            if (cmd == "isolate" && !HostIsolation.IsIsolated) HostIsolation.Isolate(_cfg.ConsoleUrl, _log);
            else if (cmd == "restore" && HostIsolation.IsIsolated) HostIsolation.Restore(_log);
            if (save) _cfg.Save();
            return true;
        }

        private bool Post(string route, string contentType, byte[] data, bool signed, out int status, out string resp) {
            status = 0; resp = null;
            try {
                string baseUrl = _cfg.ConsoleUrl.Trim().TrimEnd('/');
                if (!baseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) baseUrl = "https://" + baseUrl;
                var req = (HttpWebRequest)WebRequest.Create(baseUrl + route);
                req.Method = "POST";
                req.ContentType = contentType;
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.Headers["X-Agent-Hwid"] = _cfg.Hwid ?? "";
                if (signed) {
                    req.Headers["X-Agent-Device"] = _cfg.DeviceId ?? "";
                    req.Headers["X-Agent-Signature"] = Sign(_cfg.AgentSecret, data);
                }
                req.ContentLength = data.Length;
                using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                HttpWebResponse r;
                try { r = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) when (we.Response is HttpWebResponse) { r = (HttpWebResponse)we.Response; }
                using (r) {
                    status = (int)r.StatusCode;
                    using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) resp = sr.ReadToEnd();
                }
                return true;
            } catch (Exception e) {
                _log("[edr] console unreachable (" + route + "): " + e.Message);
                return false;
            }
        }

        /// <summary>HMAC-SHA256 of the body under the agent secret, lowercase hex.</summary>
        internal static string Sign(string secret, byte[] body) {
            using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? "")))
                return BitConverter.ToString(h.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
        }

        // ---- shared JSON helpers (event envelope, agent.json, policy documents) ----

        /// <summary>A JSON string literal, quotes included; null gives "".</summary>
        public static string J(string s) { return Quarantine.J(s); }

        /// <summary>
        /// A record time (local "yyyy-MM-dd HH:mm:ss" or any parseable form) as UTC ISO-8601
        /// with a Z; a missing or unreadable time gives now.
        /// </summary>
        public static string IsoZ(string t) {
            DateTime d;
            if (string.IsNullOrEmpty(t) || !DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out d)) d = DateTime.Now;
            return d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>Event severity from the threat category, with the event kind as fallback.</summary>
        public static string Severity(string cat, string kind) {
            switch ((cat ?? "").ToLowerInvariant()) {
                case "ransomware": case "rootkit": case "backdoor": return "critical";
                case "trojan": case "worm": case "virus": case "spyware": case "exploit": case "dropper":
                case "downloader": case "fileless": case "script": case "malware": return "high";
                case "adware": case "pua": case "pup": case "riskware": case "test": return "low";
            }
            switch ((kind ?? "").ToLowerInvariant()) {
                case "process-block": case "script-block": return "high";
                default: return "medium";
            }
        }

        /// <summary>
        /// The JSON object that opens at doc[start] ('{'), up to its matching '}', strings and
        /// escapes respected. An unclosed object gives the rest of the text.
        /// </summary>
        public static string ExtractObject(string doc, int start) {
            if (string.IsNullOrEmpty(doc) || start < 0 || start >= doc.Length) return "";
            int depth = 0; bool inStr = false;
            for (int i = start; i < doc.Length; i++) {
                char c = doc[i];
                if (inStr) {
                    if (c == '\\') i++;
                    else if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"') inStr = true;
                else if (c == '{') depth++;
                else if (c == '}' && --depth == 0) return doc.Substring(start, i - start + 1);
            }
            return doc.Substring(start);
        }

        private static string Str(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v != null ? v.ToString() : null; }

        private static string StrVal(string t, string k) {
            try { var d = new JavaScriptSerializer().DeserializeObject(t) as Dictionary<string, object>; return d == null ? null : Str(d, k); } catch { return null; }
        }

        private static int IntVal(string t, string k) { int v; return int.TryParse(StrVal(t, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0; }

        private static string Short(string s) { s = (s ?? "").Trim(); return s.Length > 200 ? s.Substring(0, 200) : s; }
    }
}
