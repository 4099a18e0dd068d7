using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrateLin.Service
{
    /// <summary>
    /// RDP brute-force protection based on the Windows Security log. We watch EventID 4625 (failed logon),
    /// persist every failure to a dated JSONL file and count failures per source IP inside a sliding window.
    /// Includes a telemetry toggle: enables failure Logon auditing via auditpol (in the background).
    /// </summary>
    public sealed class RdpProtection
    {
        private readonly string _dir;
        private const int MaxRecent = 500;
        private long _lastRecordId; // last processed Security 4625 RecordId (also bookmarked on disk)
        private bool _auditEnabled;

        private static string LastIdPath { get { return RdpPaths.Data("rdp-lastid.txt"); } }

        private readonly object _lock = new object();
        private readonly List<RdpAttempt> _recent = new List<RdpAttempt>();
        // IP -> timestamps of failures (in current window)
        private readonly Dictionary<string, List<DateTime>> _ipFails = new Dictionary<string, List<DateTime>>();

        public RdpProtection(string dir = null)
        {
            _dir = dir ?? RdpPaths.Data("rdpprotection");
            try { Directory.CreateDirectory(_dir); } catch { }
        }

        private string FileFor(DateTime d) { return Path.Combine(_dir, string.Format("rdp-{0:yyyy-MM-dd}.jsonl", d)); }

        /// <summary>
        /// Telemetry toggle: enable auditing of failed logons via auditpol — a background process
        /// (no console popup, waits at most 8 seconds). A 4625 failure is NOT emitted without auditing enabled.
        /// </summary>
        public void EnableAuditing()
        {
            if (_auditEnabled) return; _auditEnabled = true;
            try
            {
                var psi = new ProcessStartInfo("auditpol.exe", "/set /subcategory:\"Logon\" /failure:enable")
                { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi)) { p?.WaitForExit(8000); }
            }
            catch { }
        }

        /// <summary>
        /// Polls new Windows Security 4625 events since the last read (recordId bookmarked in memory and on disk,
        /// query is NOT time-bounded).
        /// For every new event it performs on the same pass:
        ///   - AppendAllText to a dated JSONL file (survives service restarts)
        ///   - add to _ipFails (counted in the sliding window)
        ///   - add to _recent (browsable in the Browser / Stats)
        /// Returns new attempts.
        /// </summary>
        public List<RdpAttempt> Poll(int windowMinutes)
        {
            // Restore bookmark from disk on the first call (service restart → don't re-read the same event).
            if (_lastRecordId == 0)
            {
                try
                {
                    if (File.Exists(LastIdPath))
                    {
                        long saved;
                        // Zero or unparsable content is ignored, so _lastRecordId stays 0 and the
                        // next query reads back up to MaxRecent events.
                        if (long.TryParse(File.ReadAllText(LastIdPath).Trim(), out saved) && saved > 0) _lastRecordId = saved;
                    }
                }
                catch { }
            }

            var added = new List<RdpAttempt>();
            try
            {
                var query = new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=4625)]]") { ReverseDirection = true };
                using (var reader = new EventLogReader(query))
                {
                    var batch = new List<RdpAttempt>();
                    // Starts at the current bookmark so a pass that reads nothing leaves the
                    // bookmark unchanged instead of resetting it to zero.
                    long maxSeenInRun = _lastRecordId;
                    EventRecord ev;
                    int read = 0;
                    // The loop stops at MaxRecent reads even when older unread events remain, so a
                    // burst larger than 500 failures between polls leaves the rest unprocessed,
                    // and the bookmark still moves past them.
                    while ((ev = reader.ReadEvent()) != null && read < MaxRecent)
                    {
                        read++;
                        using (ev)
                        {
                            long rid = ev.RecordId ?? 0;
                            // The reader runs newest first (ReverseDirection), so the first record
                            // at or below the bookmark means every older record was already
                            // handled; RecordIds rise monotonically within the log.
                            // Newest record below the bookmark: the log was cleared and numbering restarted.
                            if (read == 1 && rid < _lastRecordId) { _lastRecordId = 0; maxSeenInRun = 0; }
                            if (rid <= _lastRecordId) break; // reached the last processed event → stop
                            if (rid > maxSeenInRun) maxSeenInRun = rid;

                            RdpAttempt att = Parse(ev);
                            if (att != null) batch.Add(att);
                        }
                    }
                    // The bookmark advances over every record read, including ones Parse rejected
                    // (loopback, "-", no address), so rejected records are not read again on the
                    // next poll.
                    _lastRecordId = maxSeenInRun;
                    // Written to disk before persisting the batch; if the process stops between
                    // the two steps, those events are skipped on restart rather than written
                    // twice.
                    try { File.WriteAllText(LastIdPath, maxSeenInRun.ToString()); } catch { }
                    // Records arrive newest first; reversing puts them oldest first so the daily
                    // file and _recent stay in time order, which ReadTodayFromDisk and Recent rely
                    // on.
                    batch.Reverse(); // oldest first

                    // Persist ALL events.
                    foreach (var att in batch)
                    {
                        Persist(att);
                        added.Add(att);
                    }

                    if (added.Count > 0)
                    {
                        lock (_lock)
                        {
                            _recent.AddRange(added);
                            if (_recent.Count > MaxRecent) _recent.RemoveRange(0, _recent.Count - MaxRecent);
                            foreach (var att in added)
                            {
                                if (!string.IsNullOrEmpty(att.Ip))
                                {
                                    List<DateTime> l; if (!_ipFails.TryGetValue(att.Ip, out l)) _ipFails[att.Ip] = l = new List<DateTime>();
                                    l.Add(att.Time);
                                }
                            }
                            PruneOld(windowMinutes);
                        }
                    }
                }
            }
            catch { }
            return added;
        }

        // Strict per-record parsing. IP is taken ONLY from "Source Network Address:";
        // empty, "-" and loopback addresses are skipped.
        private RdpAttempt Parse(EventRecord rec)
        {
            try
            {
                string msg = rec.FormatDescription() ?? "";
                // Group 1 is empty when the label is missing, which the check below turns into a
                // skipped record.
                string ip = RxIp.Match(msg).Groups[1].Value;
                // Only remote sources are kept: no address, "-" (the log's placeholder for none)
                // and IPv4/IPv6 loopback return null, so local failures are neither persisted nor
                // counted.
                if (string.IsNullOrEmpty(ip) || ip == "-" || ip == "::1" || ip == "127.0.0.1") return null;

                string user = RxUser.Match(msg).Groups[1].Value;
                string typeRaw = RxType.Match(msg).Groups[1].Value;
                // A missing or non-numeric logon type becomes 0 and is shown as "Type0" by the
                // default branch.
                int typeNum; if (!int.TryParse(typeRaw, out typeNum)) typeNum = 0; string logonType;
                switch (typeNum) { case 2: logonType = "Interactive"; break; case 3: logonType = "Network"; break; case 4: logonType = "Batch"; break; case 5: logonType = "Service"; break; case 7: logonType = "Unlock"; break; case 8: logonType = "NetworkCleartext"; break; case 10: logonType = "RDP"; break; case 11: logonType = "CachedInteractive"; break; default: logonType = "Type" + typeNum; break; }

                string workstation = RxWs.Match(msg).Groups[1].Value;
                string reason = RxFail.Match(msg).Groups[1].Value.Trim();

                return new RdpAttempt
                {
                    Time = rec.TimeCreated ?? DateTime.Now,
                    Ip = ip,
                    User = user,
                    LogonType = logonType,
                    Workstation = workstation,
                    Reason = reason
                };
            }
            catch { return null; }
        }

        private void Persist(RdpAttempt a)
        {
            // One JSON object per line, appended to the file for the attempt's own date, so a late
            // event lands in its original day's file; CountForRange depends on this
            // one-line-per-event layout.
            try { File.AppendAllText(FileFor(a.Time), RdpJson.Serialize(a) + Environment.NewLine); } catch { }
        }

        /// <summary>
        /// Registers a failure reported by another source; it is persisted and counted per IP the same way
        /// as the 4625 events.
        /// </summary>
        public RdpAttempt RegisterExternalFailure(string ip, string user, string source, DateTime time, int windowMinutes)
        {
            RdpAttempt a = new RdpAttempt
            {
                Time = time == default(DateTime) ? DateTime.Now : time,
                Ip = ip ?? "",
                User = user ?? "",
                LogonType = source ?? "App",
                Workstation = "",
                Reason = "AppShield: failed login from " + source
            };
            Persist(a);
            lock (_lock)
            {
                _recent.Add(a);
                if (_recent.Count > MaxRecent) _recent.RemoveRange(0, _recent.Count - MaxRecent);
                // Attempts without an address still reach the file and _recent, but are not
                // counted per IP.
                if (!string.IsNullOrEmpty(a.Ip))
                {
                    List<DateTime> l; if (!_ipFails.TryGetValue(a.Ip, out l)) _ipFails[a.Ip] = l = new List<DateTime>();
                    l.Add(a.Time);
                    // Pruning happens only while a new failure is being added, so entries older
                    // than the keep span can linger until the next add.
                    PruneOld(windowMinutes);
                }
            }
            return a;
        }

        // Snapshot of IP → last time (for stat panel border highlights etc.)
        public List<(string, DateTime, string, string)> SnapshotIpFails()
        {
            lock (_lock)
            {
                Dictionary<string, RdpAttempt> lastByIp = new Dictionary<string, RdpAttempt>(StringComparer.OrdinalIgnoreCase);
                // Later entries overwrite earlier ones, so each IP maps to its newest attempt
                // because _recent is oldest first.
                foreach (RdpAttempt a in _recent) { if (!string.IsNullOrEmpty(a.Ip)) lastByIp[a.Ip] = a; } // last RdpAttempt per IP may carry user/reason
                return _ipFails.Select(kv =>
                {
                    RdpAttempt last; lastByIp.TryGetValue(kv.Key, out last);
                    // An IP whose list is empty gets the current time, so the highlight never
                    // shows DateTime.MinValue.
                    return (kv.Key, kv.Value.Count == 0 ? DateTime.Now : kv.Value.Max(), last != null ? last.User : null, last != null ? last.LogonType : null);
                }).ToList();
            }
        }

        // Failures in the window for a given IP
        public int FailuresInWindow(string ip, int windowMinutes)
        {
            DateTime cutoff = DateTime.Now.AddMinutes(-windowMinutes);
            lock (_lock)
            {
                List<DateTime> l; if (!_ipFails.TryGetValue(ip, out l)) return 0;
                // Counts only inside the requested window even though lists are kept for at least
                // 24 hours; e.g. window 30 at 12:00 counts entries at or after 11:30.
                return l.Count(t => t >= cutoff);
            }
        }

        /// <summary>
        /// Caller must hold _lock; this mutates the shared lists.
        /// </summary>
        private void PruneOld(int windowMinutes)
        {
            // Lists keep the larger of the window and 24 hours (1440 minutes); a 2880-minute
            // window keeps 48 hours.
            int keep = Math.Max(windowMinutes, 60 * 24); // RDP stat: keep last 24h. Auto-block uses only the window.
            DateTime cutoff = DateTime.Now.AddMinutes(-keep);
            List<string> empty = new List<string>();
            foreach (var kv in _ipFails)
            {
                kv.Value.RemoveAll(t => t < cutoff);
                if (kv.Value.Count == 0) empty.Add(kv.Key);
            }
            foreach (string e in empty) _ipFails.Remove(e);
        }

        public void Forget(string ip)
        {
            lock (_lock) _ipFails.Remove(ip);
        }

        public IReadOnlyList<RdpAttempt> Recent(int max = MaxRecent)
        {
            lock (_lock)
            {
                int n = Math.Min(max, _recent.Count);
                // Takes the last n (newest) entries and reverses them, so the result is newest
                // first; a max of 0 or less yields an empty list.
                return _recent.Skip(_recent.Count - n).Reverse().ToList();
            }
        }

        public int CountSince(DateTime since)
        {
            // Covers only the in-memory list, at most MaxRecent entries, not the files.
            lock (_lock) { return _recent.Count(a => a.Time >= since); }
        }

        public sealed class IpSummary
        {
            public string Ip { get; set; } = "";
            public int Count { get; set; }
            public DateTime First { get; set; }
            public DateTime Last { get; set; }
            // Last seen event details for the stats panel (user / logon type / source computer)
            public string LastUser { get; set; } = "";
            public string LastType { get; set; } = "";
            public string LastWorkstation { get; set; } = "";
            public string LastReason { get; set; } = "";
        }


        // Read-only, disk-based aggregation of today's events by IP. Makes statistics correct
        // even when the service has been restarted and only some entries remained in memory.
        public List<IpSummary> SummaryByIpFromDisk()
        {
            Dictionary<string, IpSummary> by = new Dictionary<string, IpSummary>();
            try
            {
                // Stats window: current day only.
                string path = FileFor(DateTime.Now); if (!File.Exists(path)) return new List<IpSummary>();
                foreach (string line in File.ReadLines(path))
                {
                    if (line.Length == 0) continue;
                    RdpAttempt a = null;
                    try { a = RdpJson.ParseAttempt(line); } catch { }
                    if (a == null || string.IsNullOrEmpty(a.Ip)) continue;
                    // First starts at the first line's time; Last starts at default and is raised
                    // by the first line, so both end as the true minimum and maximum.
                    IpSummary s; if (!by.TryGetValue(a.Ip, out s)) by[a.Ip] = s = new IpSummary { Ip = a.Ip, First = a.Time };
                    s.Count++;
                    if (a.Time > s.Last) { s.Last = a.Time; s.LastUser = a.User; s.LastType = a.LogonType; s.LastWorkstation = a.Workstation; s.LastReason = a.Reason; }
                    if (a.Time < s.First) s.First = a.Time;
                }
            }
            catch { }
            // Largest failure count first.
            return by.Values.OrderByDescending(x => x.Count).ToList();
        }

        // Count of failed-login events over an arbitrary date range (reads every day file). File format is
        // 1 JSON event per line → non-empty line count = event count.
        public int CountForRange(DateTime startDate, DateTime endDate)
        {
            int total = 0;
            try
            {
                // Dates are truncated so partial-day bounds include the whole first and last day;
                // an end before the start reads nothing.
                for (DateTime cur = startDate.Date; cur <= endDate.Date; cur = cur.AddDays(1))
                {
                    string path = FileFor(cur);
                    if (!File.Exists(path)) continue;
                    // Counts raw lines without deduplication, so it can exceed SummaryByIpForRange
                    // totals when duplicates were written.
                    foreach (string line in File.ReadLines(path)) { if (line.Length > 0) total++; }
                }
            }
            catch { }
            return total;
        }

        // Read-only, disk-based aggregation of failed-login events between startDate/endDate (inclusive) by IP.
        // Mirrors SummaryByIpFromDisk but over an arbitrary date range (reads every calendar day file).
        // DEDUPLICATED by (Ip, UnixSeconds).
        public List<IpSummary> SummaryByIpForRange(DateTime startDate, DateTime endDate)
        {
            Dictionary<string, IpSummary> by = new Dictionary<string, IpSummary>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                for (DateTime cur = startDate.Date; cur <= endDate.Date; cur = cur.AddDays(1))
                {
                    string path = FileFor(cur);
                    if (!File.Exists(path)) continue;
                    foreach (string line in File.ReadLines(path))
                    {
                        if (line.Length == 0) continue;
                        RdpAttempt a = null;
                        try { a = RdpJson.ParseAttempt(line); } catch { }
                        if (a == null || string.IsNullOrEmpty(a.Ip)) continue;
                        // Key uses whole seconds, so two failures from the same IP in one second
                        // count once; local time is converted through DateTimeOffset.
                        string key = a.Ip + "|" + new DateTimeOffset(a.Time).ToUnixTimeSeconds().ToString();
                        if (!seen.Add(key)) continue; // <— deduplicate
                        IpSummary s; if (!by.TryGetValue(a.Ip, out s)) by[a.Ip] = s = new IpSummary { Ip = a.Ip, First = a.Time };
                        s.Count++;
                        if (a.Time > s.Last) { s.Last = a.Time; s.LastUser = a.User; s.LastType = a.LogonType; s.LastWorkstation = a.Workstation; s.LastReason = a.Reason; }
                        if (a.Time < s.First) s.First = a.Time;
                    }
                }
            }
            catch { }
            return by.Values.OrderByDescending(x => x.Count).ToList();
        }

        // Read-only disk read of all events in the startDate/endDate range (for the DataGrid), newest first.
        // Ignores corrupt lines.
        public List<RdpAttempt> ReadEventsForRange(DateTime startDate, DateTime endDate)
        {
            List<RdpAttempt> list = new List<RdpAttempt>();
            try
            {
                for (DateTime cur = startDate.Date; cur <= endDate.Date; cur = cur.AddDays(1))
                {
                    string path = FileFor(cur); if (!File.Exists(path)) continue;
                    foreach (string line in File.ReadLines(path))
                    {
                        if (line.Length == 0) continue;
                        try { RdpAttempt a = RdpJson.ParseAttempt(line); if (a != null) list.Add(a); } catch { }
                    }
                }
            }
            catch { }
            // Sorted by time rather than file order because several day files are concatenated.
            list.Sort((a, b) => b.Time.CompareTo(a.Time));
            return list;
        }


        // Read-only, disk-based read of all of today's events. Newest first. Used by the RDP event list.
        public List<RdpAttempt> ReadTodayFromDisk()
        {
            List<RdpAttempt> list = new List<RdpAttempt>();
            try
            {
                string path = FileFor(DateTime.Now); if (!File.Exists(path)) return list;
                foreach (string line in File.ReadLines(path))
                {
                    if (line.Length == 0) continue;
                    try { RdpAttempt a = RdpJson.ParseAttempt(line); if (a != null) list.Add(a); } catch { }
                }
                // The file is appended oldest first, so reversing gives newest first.
                list.Reverse(); // oldest first -> newest first (same as in-memory list)
            }
            catch { }
            return list;
        }

        public List<IpSummary> SummaryByIp()
        {
            Dictionary<string, IpSummary> by = new Dictionary<string, IpSummary>();
            lock (_lock)
            {
                foreach (var a in _recent)
                {
                    // Assumes Ip is non-null; RegisterExternalFailure turns null into "".
                    if (a.Ip.Length == 0) continue;
                    IpSummary s;
                    if (!by.TryGetValue(a.Ip, out s)) by[a.Ip] = s = new IpSummary { Ip = a.Ip, First = a.Time };
                    s.Count++;
                    if (a.Time > s.Last)
                    {
                        s.Last = a.Time;
                        // Keep the last seen information of this IP — so "Who? / When? / What?" is clear
                        // in the stats panel as well, not just in the IP browser.
                        s.LastUser = a.User;
                        s.LastType = a.LogonType;
                        s.LastWorkstation = a.Workstation;
                        s.LastReason = a.Reason;
                    }
                    if (a.Time < s.First) s.First = a.Time;
                }
            }
            return by.Values.OrderByDescending(x => x.Count).ToList();
        }

        // Count / first / last / last user / last logon type per IP (for the IP browser)
        public Dictionary<string, (int, DateTime, DateTime, string, string)> StatsByIp()
        {
            Dictionary<string, (int, DateTime, DateTime, string, string)> m = new Dictionary<string, (int, DateTime, DateTime, string, string)>();
            lock (_lock)
            {
                foreach (var a in _recent)
                {
                    if (a.Ip.Length == 0) continue;
                    (int, DateTime, DateTime, string, string) t;
                    if (m.TryGetValue(a.Ip, out t))
                        m[a.Ip] = (t.Item1 + 1, a.Time < t.Item2 ? a.Time : t.Item2, a.Time > t.Item3 ? a.Time : t.Item3, a.User, a.LogonType);
                    else
                        m[a.Ip] = (1, a.Time, a.Time, a.User, a.LogonType);
                }
            }
            return m;
        }

        public void LoadToday()
        {
            try
            {
                List<RdpAttempt> all = new List<RdpAttempt>();
                // Today's and yesterday's persisted history are read so statistics survive a service restart.
                foreach (var day in new[] { DateTime.Now, DateTime.Now.AddDays(-1) })
                {
                    string path3 = FileFor(day);
                    if (!File.Exists(path3)) continue;
                    foreach (string line in File.ReadLines(path3))
                    {
                        if (line.Length == 0) continue;
                        try { var a = RdpJson.ParseAttempt(line); if (a != null) all.Add(a); } catch { }
                    }
                }
                // Deduplicate by (Ip|Time). The recent list only holds TODAY's events, ipFails holds the last 24 hours.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                // Same whole-second (Ip|time) key as SummaryByIpForRange; duplicates after a
                // restart collapse, and the first one read (today's file) wins.
                all = all.Where(a => seen.Add(a.Ip + "|" + new DateTimeOffset(a.Time).ToUnixTimeSeconds().ToString())).ToList();
                DateTime cutoff = DateTime.Now.AddHours(-24); // last 24 hours from now
                lock (_lock)
                {
                    _recent.Clear();
                    List<RdpAttempt> today = all.Where(a => a.Time.Date == DateTime.Now.Date).ToList();
                    // Keeps only the newest MaxRecent entries of today, matching the trimming done
                    // in Poll.
                    _recent.AddRange(today.Count <= MaxRecent ? today : today.Skip(today.Count - MaxRecent));
                    _ipFails.Clear();
                    foreach (var a in all)
                    {
                        // Failures without an IP, or older than 24 hours, are left out of the
                        // per-IP counts.
                        if (string.IsNullOrEmpty(a.Ip) || a.Time < cutoff) continue; // 24h window
                        List<DateTime> l; if (!_ipFails.TryGetValue(a.Ip, out l)) _ipFails[a.Ip] = l = new List<DateTime>();
                        l.Add(a.Time);
                    }
                }
            }
            catch { }
        }

        private static readonly Regex RxIp = new Regex("Source Network Address:\\s*(\\S+)", RegexOptions.Compiled);
        /// <summary>
        /// Singleline lets .*? cross lines to reach the Account Name under the failed-account
        /// section, skipping the earlier subject Account Name; \S* allows an empty name.
        /// </summary>
        private static readonly Regex RxUser = new Regex("Account For Which Logon Failed.*?Account Name:\\s*(\\S*)", RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex RxWs = new Regex("Workstation Name:\\s*(\\S+)", RegexOptions.Compiled);
        private static readonly Regex RxType = new Regex("Logon Type:\\s*(\\d+)", RegexOptions.Compiled);
        /// <summary>
        /// Without Singleline, . stops at the line end, so only the first line of the reason is
        /// taken.
        /// </summary>
        private static readonly Regex RxFail = new Regex("Failure Reason:\\s*(.+)", RegexOptions.Compiled);
    }
}
