using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrateLin.Service
{
    /// <summary>
    /// The RDP guard's ban list. A ban is recorded in rdp-bans.jsonl (one line per banned IP,
    /// read by the status snapshot and by the next service start) and, in "enforce" mode, made
    /// real by an inbound Windows Firewall block rule for that address. A ban with no until time
    /// is permanent. Every lifted ban (manual unban or expiry) is counted per IP in
    /// rdp-ban-history.txt, which is what the adaptive ban duration ramps on.
    /// </summary>
    public sealed class RdpBanManager
    {
        public sealed class BannedIp
        {
            public string Ip { get; set; } = "";
            public string Reason { get; set; } = "";
            public int Failures { get; set; }
            public DateTime BannedUtc { get; set; }
            /// <summary>Null means a permanent ban.</summary>
            public DateTime? UntilUtc { get; set; }
            public string Mode { get; set; } = "enforce";
        }

        private const string RulePrefix = "EndpointAgent-RDP-Block ";

        private readonly Action<string> _log;
        private readonly object _lock = new object();
        private readonly Dictionary<string, BannedIp> _bans = new Dictionary<string, BannedIp>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _history = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private static string BansPath { get { return RdpPaths.Data("rdp-bans.jsonl"); } }
        private static string HistoryPath { get { return RdpPaths.Data("rdp-ban-history.txt"); } }

        public RdpBanManager(Action<string> log)
        {
            _log = log ?? delegate { };
            Load();
        }

        public bool IsBanned(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            lock (_lock)
            {
                BannedIp b;
                return _bans.TryGetValue(ip, out b) && IsActive(b, DateTime.UtcNow);
            }
        }

        /// <summary>Bans in force now (permanent, or with an until time still ahead), oldest first.</summary>
        public List<BannedIp> ActiveBans()
        {
            DateTime now = DateTime.UtcNow;
            var list = new List<BannedIp>();
            lock (_lock)
            {
                foreach (BannedIp b in _bans.Values) if (IsActive(b, now)) list.Add(Copy(b));
            }
            list.Sort((a, b) => a.BannedUtc.CompareTo(b.BannedUtc));
            return list;
        }

        /// <summary>How many earlier bans of this IP have been lifted.</summary>
        public int PriorBanCount(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return 0;
            lock (_lock) { int n; return _history.TryGetValue(ip, out n) ? n : 0; }
        }

        public void Ban(string ip, string reason, int failures, DateTime? untilUtc, string mode)
        {
            if (string.IsNullOrEmpty(ip)) return;
            bool enforce = string.Equals(mode, "enforce", StringComparison.OrdinalIgnoreCase);
            var b = new BannedIp
            {
                Ip = ip, Reason = reason ?? "", Failures = failures, BannedUtc = DateTime.UtcNow,
                UntilUtc = untilUtc, Mode = enforce ? "enforce" : (mode ?? "alert"),
            };
            lock (_lock)
            {
                _bans[ip] = b;
                SaveBans();
            }
            // Alert mode records the ban (so the IP is not evaluated again) without blocking it.
            if (enforce)
                Netsh("advfirewall firewall add rule name=\"" + RulePrefix + ip + "\" dir=in action=block remoteip=" + ip + " profile=any");
            _log("[rdp-ban] " + (enforce ? "BANNED " : "flagged (alert mode) ") + ip + " until " +
                 (untilUtc.HasValue ? untilUtc.Value.ToString("o", CultureInfo.InvariantCulture) : "permanent") + " — " + reason);
        }

        /// <summary>Lifts the ban on ip. False when the IP was not banned.</summary>
        public bool Unban(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            BannedIp b;
            lock (_lock)
            {
                if (!_bans.TryGetValue(ip, out b)) return false;
                _bans.Remove(ip);
                int n; _history.TryGetValue(ip, out n); _history[ip] = n + 1;
                SaveBans();
                SaveHistory();
            }
            if (string.Equals(b.Mode, "enforce", StringComparison.OrdinalIgnoreCase))
                Netsh("advfirewall firewall delete rule name=\"" + RulePrefix + ip + "\"");
            _log("[rdp-ban] unbanned " + ip);
            return true;
        }

        /// <summary>Lifts every ban whose until time has passed; returns how many.</summary>
        public int AutoUnbanExpired()
        {
            DateTime now = DateTime.UtcNow;
            var expired = new List<string>();
            lock (_lock)
            {
                foreach (BannedIp b in _bans.Values) if (!IsActive(b, now)) expired.Add(b.Ip);
            }
            int n = 0;
            foreach (string ip in expired) if (Unban(ip)) n++;
            return n;
        }

        // ---- internals ----

        private static bool IsActive(BannedIp b, DateTime nowUtc)
        {
            return b != null && (!b.UntilUtc.HasValue || b.UntilUtc.Value > nowUtc);
        }

        private static BannedIp Copy(BannedIp b)
        {
            return new BannedIp { Ip = b.Ip, Reason = b.Reason, Failures = b.Failures, BannedUtc = b.BannedUtc, UntilUtc = b.UntilUtc, Mode = b.Mode };
        }

        private void Load()
        {
            try
            {
                if (File.Exists(BansPath))
                {
                    foreach (string line in File.ReadAllLines(BansPath))
                    {
                        if (line.Trim().Length == 0) continue;
                        string ip = RdpJson.StrOf(line, "Ip");
                        if (ip.Length == 0) continue;
                        _bans[ip] = new BannedIp
                        {
                            Ip = ip,
                            Reason = RdpJson.StrOf(line, "Reason"),
                            Failures = RdpJson.IntOf(line, "Failures"),
                            BannedUtc = RdpJson.ParseDate(RdpJson.StrOf(line, "BannedUtc")).ToUniversalTime(),
                            UntilUtc = RdpJson.IsNull(line, "UntilUtc") ? (DateTime?)null : RdpJson.ParseDate(RdpJson.StrOf(line, "UntilUtc")).ToUniversalTime(),
                            Mode = RdpJson.StrOf(line, "Mode"),
                        };
                    }
                }
            }
            catch (Exception ex) { _log("[rdp-ban] ban list unreadable: " + ex.Message); }
            try
            {
                if (File.Exists(HistoryPath))
                {
                    foreach (string line in File.ReadAllLines(HistoryPath))
                    {
                        string[] p = line.Split('\t');
                        int n;
                        if (p.Length == 2 && p[0].Length > 0 && int.TryParse(p[1], out n)) _history[p[0]] = n;
                    }
                }
            }
            catch { }
        }

        // Caller holds _lock.
        private void SaveBans()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (BannedIp b in _bans.Values)
                {
                    sb.Append("{\"Ip\":\"").Append(RdpJson.Esc(b.Ip)).Append('"');
                    sb.Append(",\"Reason\":\"").Append(RdpJson.Esc(b.Reason)).Append('"');
                    sb.Append(",\"Failures\":").Append(b.Failures.ToString(CultureInfo.InvariantCulture));
                    sb.Append(",\"BannedUtc\":\"").Append(RdpJson.IsoDate(b.BannedUtc)).Append('"');
                    sb.Append(",\"UntilUtc\":");
                    if (b.UntilUtc.HasValue) sb.Append('"').Append(RdpJson.IsoDate(b.UntilUtc.Value)).Append('"'); else sb.Append("null");
                    sb.Append(",\"Mode\":\"").Append(RdpJson.Esc(b.Mode)).Append("\"}\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(BansPath));
                File.WriteAllText(BansPath, sb.ToString());
            }
            catch (Exception ex) { _log("[rdp-ban] ban list not saved: " + ex.Message); }
        }

        // Caller holds _lock.
        private void SaveHistory()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var kv in _history) sb.Append(kv.Key).Append('\t').Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
                File.WriteAllText(HistoryPath, sb.ToString());
            }
            catch { }
        }

        private void Netsh(string args)
        {
            try
            {
                var si = new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(si))
                {
                    p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
                    p.WaitForExit(8000);
                }
            }
            catch (Exception ex) { _log("[rdp-ban] firewall rule unavailable (" + args + "): " + ex.Message); }
        }
    }
}
