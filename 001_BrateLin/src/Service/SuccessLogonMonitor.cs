/*
 * Collects successful network, cleartext and remote desktop logons from Security event 4624. It
 * keeps a rolling in-memory list of up to 500 and writes one JSON-lines file per day.
 * EnableAuditing turns on the logon audit subcategory so the events are generated. Poll then reads
 * the log newest first down to the bookmarked record id, parses each description with regexes,
 * writes the batch in time order and appends it to _recent. LoadToday refills _recent from today's
 * file; Recent and CountSince answer from memory, while CountForRange and ReadEventsForRange read
 * the day files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrateLin.Service
{
    public sealed class SuccessfulLogon
    {
        public string   Ip           { get; set; } = "";
        public string   User         { get; set; } = "";
        public DateTime Time         { get; set; }
        /// <summary>
        /// Computed from Time on every read rather than stored.
        /// </summary>
        public string   Timestamp    => Time.ToString("yyyy-MM-dd HH:mm:ss");
        /// <summary>
        /// Holds the name chosen by Parse (Network, NetworkCleartext or RDP), not the numeric logon
        /// type.
        /// </summary>
        public string   LogonType    { get; set; } = "";
        public string   Workstation  { get; set; } = "";
        public string   AuthPackage  { get; set; } = "";
    }

    public sealed class SuccessLogonMonitor
    {
        readonly object            _lock = new object();
        /// <summary>
        /// Kept oldest first and capped at MaxRecent; Poll, LoadToday and the query methods share
        /// it under _lock.
        /// </summary>
        readonly List<SuccessfulLogon> _recent = new List<SuccessfulLogon>();
        readonly string              _dir;

        /// <summary>
        /// Caps both _recent and the number of records a single Poll reads, and is the default for
        /// Recent.
        /// </summary>
        const int  MaxRecent = 500;
        long _lastRecordId; // last processed Security 4624 RecordId (also bookmarked on disk)
        /// <summary>
        /// Set before the attempt, so a failed auditpol run is not retried by this instance.
        /// </summary>
        bool _auditEnabled;

        public SuccessLogonMonitor(string dir = null)
        {
            _dir = dir ?? RdpPaths.Data("successlogons");
            try { Directory.CreateDirectory(_dir); } catch { }
        }

        /// <summary>
        /// This bookmark lives inside _dir, so each directory keeps its own.
        /// </summary>
        private string LastIdPath { get { return Path.Combine(_dir, "success-lastid.txt"); } }

        /// <summary>
        /// One JSON-lines file per calendar day, named by the date in yyyy-MM-dd form.
        /// </summary>
        private string FileFor(DateTime d)
        {
            return Path.Combine(_dir,
                string.Format("success-{0:yyyy-MM-dd}.jsonl", d));
        }

        // ---- enable auditing --------------------------------------------

        /// <summary>Enable Logon auditing so EventID 4624 is generated.
        /// Runs once per instance; failures are ignored.</summary>
        public void EnableAuditing()
        {
            if (_auditEnabled) return;
            _auditEnabled = true;
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName               = "auditpol.exe",
                    Arguments              = "/set /subcategory:\"Logon\" /success:enable",
                    CreateNoWindow         = true,
                    UseShellExecute        = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError  = true,
                };
                // Waits up to 8 seconds for auditpol to finish and ignores its exit code and
                // output.
                using (var p = System.Diagnostics.Process.Start(psi))
                    p?.WaitForExit(8000);
            }
            catch { }
        }

        // ---- poll -------------------------------------------------------

        /// <summary>Returns the newly seen logon records; also adds them to _recent.</summary>
        public List<SuccessfulLogon> Poll()
        {
            // Restore bookmark from disk on the first call (service restart → don't re-read the same event).
            if (_lastRecordId == 0)
            {
                // Only a positive saved id is accepted. Otherwise the first poll reads back from
                // the newest event, up to MaxRecent records.
                try
                {
                    long saved;
                    if (File.Exists(LastIdPath) && long.TryParse(File.ReadAllText(LastIdPath).Trim(), out saved) && saved > 0) _lastRecordId = saved;
                }
                catch { }
            }

            var found = new List<SuccessfulLogon>();
            try
            {
                EventLogQuery q = new EventLogQuery("Security", PathType.LogName,
                    "*[System[(EventID=4624)]]");
                // Reading newest first lets the loop stop at the first record at or below the
                // bookmark instead of walking the whole log.
                q.ReverseDirection = true;

                using (EventLogReader r = new EventLogReader(q))
                {
                    List<SuccessfulLogon> batch = new List<SuccessfulLogon>();
                    long newLast = _lastRecordId;
                    EventRecord rec;
                    int read = 0;

                    // Reads at most 500 records per poll. If more have arrived since the last
                    // poll, the older surplus is passed over, because the bookmark moves to the
                    // newest id read.
                    while ((rec = r.ReadEvent()) != null && read < MaxRecent)
                    {
                        read++;
                        using (rec)
                        {
                            long rid = rec.RecordId ?? 0;
                            // Newest record below the bookmark: the log was cleared and numbering restarted.
                            if (read == 1 && rid < _lastRecordId) { _lastRecordId = 0; newLast = 0; }
                            if (rid <= _lastRecordId) break;
                            if (rid > newLast) newLast = rid;
                            // Records that Parse rejects still advance the bookmark, so they are
                            // not read again.
                            var row = Parse(rec);
                            if (row != null) batch.Add(row);
                        }
                    }

                    _lastRecordId = newLast;
                    try { File.WriteAllText(LastIdPath, newLast.ToString()); } catch { }
                    // Reversed back to oldest first, so the day files and _recent stay in time
                    // order.
                    batch.Reverse();
                    foreach (var b in batch)
                    {
                        Persist(b);
                        found.Add(b);
                    }

                    if (found.Count > 0)
                    {
                        lock (_lock)
                        {
                            _recent.AddRange(found);
                            // Trims from the front, dropping the oldest entries. For example, 480
                            // held plus 40 found makes 520, so the first 20 are removed.
                            if (_recent.Count > MaxRecent)
                                _recent.RemoveRange(0, _recent.Count - MaxRecent);
                        }
                    }
                }
            }
            catch { }
            return found;
        }

        // Pre-compiled regexes for the 4624 event description text.
        static readonly Regex RxIp    = new Regex(@"Source Network Address:\s*(\S+)",        RegexOptions.Compiled);
        /// <summary>
        /// The first "Account Name" after "New Logon:" in the description is taken.
        /// </summary>
        static readonly Regex RxUser  = new Regex(@"New Logon:[\s\S]*?Account Name:\s*(\S+)\s", RegexOptions.Compiled);
        static readonly Regex RxWs    = new Regex(@"Workstation Name:\s*(\S+)",              RegexOptions.Compiled);
        static readonly Regex RxType  = new Regex(@"Logon Type:\s*(\d+)",                   RegexOptions.Compiled);
        static readonly Regex RxAuth  = new Regex(@"Authentication Package:\s*(\S+)",       RegexOptions.Compiled);

        private SuccessfulLogon Parse(EventRecord rec)
        {
            try
            {
                // Every field comes from the rendered description text, so a description without
                // these English labels yields logon type 0 and is rejected below.
                string desc = rec.FormatDescription() ?? "";

                Match mType = RxType.Match(desc);
                int ltype = mType.Success && int.TryParse(mType.Groups[1].Value, out var lt) ? lt : 0;
                // Only types 3, 8 and 10 pass; a missing type reads as 0 and is rejected.
                if (ltype != 3 && ltype != 8 && ltype != 10) return null;

                Match mIp = RxIp.Match(desc);
                string ip = mIp.Success ? mIp.Groups[1].Value : "";
                // Logons with no source address, shown as '-' or empty, are dropped, as are those
                // from ::1 or 127.0.0.1.
                if (string.IsNullOrEmpty(ip) || ip == "-" || ip == "::1" || ip == "127.0.0.1") return null;

                string typeName;
                switch (ltype)
                {
                    case 3:  typeName = "Network";         break;
                    case 8:  typeName = "NetworkCleartext"; break;
                    case 10: typeName = "RDP";             break;
                    default: typeName = "Type" + ltype;    break;
                }

                Match mUser = RxUser.Match(desc);
                string user = mUser.Success ? mUser.Groups[1].Value : "";

                // Skip computer accounts and ANONYMOUS.
                if (user.EndsWith("$", StringComparison.Ordinal)) return null;
                if (string.Equals(user, "ANONYMOUS", StringComparison.OrdinalIgnoreCase)) return null;

                Match mWs  = RxWs.Match(desc);
                Match mAuth = RxAuth.Match(desc);

                return new SuccessfulLogon
                {
                    Time         = rec.TimeCreated ?? DateTime.Now,
                    Ip           = ip,
                    User         = user,
                    LogonType    = typeName,
                    Workstation  = mWs.Success   ? mWs.Groups[1].Value   : "",
                    AuthPackage  = mAuth.Success ? mAuth.Groups[1].Value  : ""
                };
            }
            catch { return null; }
        }

        private void Persist(SuccessfulLogon s)
        {
            try
            {
                // Filed by the event's own time, so one batch can be split across two day files.
                File.AppendAllText(FileFor(s.Time), RdpJson.Serialize(s) + Environment.NewLine);
            }
            catch { }
        }

        // ---- queries ----------------------------------------------------

        public IReadOnlyList<SuccessfulLogon> Recent(int max = MaxRecent)
        {
            // Returns up to max of the newest entries, newest first. For example, with 500 held
            // and max 10, Skip passes over 490 and Reverse orders the last 10 newest first.
            lock (_lock)
            {
                int n = Math.Min(max, _recent.Count);
                return _recent.Skip(_recent.Count - n).Reverse().ToList();
            }
        }

        public int CountSince(DateTime since)
        {
            // Counts only what is held in memory, so it sees at most the last MaxRecent logons,
            // not the day files.
            lock (_lock) return _recent.Count(s => s.Time >= since);
        }

        /// <summary>Total stored logon records in the date window (direct file-line count).</summary>
        public int CountForRange(DateTime startDate, DateTime endDate)
        {
            // Counts non-empty lines without parsing them, so the result can differ from
            // ReadEventsForRange, which drops lines it cannot parse. Any I/O error returns the
            // count reached so far.
            int n = 0;
            try
            {
                for (DateTime d = startDate.Date; d <= endDate.Date; d = d.AddDays(1))
                {
                    string path = FileFor(d);
                    if (!File.Exists(path)) continue;
                    foreach (string line in File.ReadLines(path))
                        if (line.Length > 0) n++;
                }
            }
            catch { }
            return n;
        }

        /// <summary>All stored logon records in the date window, most-recent first.</summary>
        public List<SuccessfulLogon> ReadEventsForRange(DateTime startDate, DateTime endDate)
        {
            // Both dates are inclusive by calendar day. An I/O error stops the scan but still
            // returns the records read so far, sorted.
            var results = new List<SuccessfulLogon>();
            try
            {
                for (DateTime d = startDate.Date; d <= endDate.Date; d = d.AddDays(1))
                {
                    string path = FileFor(d);
                    if (!File.Exists(path)) continue;
                    foreach (string line in File.ReadLines(path))
                    {
                        if (line.Length == 0) continue;
                        try
                        {
                            var l = RdpJson.ParseSuccess(line);
                            if (l != null) results.Add(l);
                        }
                        catch { }
                    }
                }
            }
            catch { }
            results.Sort((a, b) => b.Time.CompareTo(a.Time)); // most-recent first
            return results;
        }

        public void LoadToday()
        {
            try
            {
                // Uses today's date from the clock. The file replaces the in-memory list rather
                // than merging with it.
                string path = FileFor(DateTime.Now);
                if (!File.Exists(path)) return;
                var loaded = new List<SuccessfulLogon>();
                foreach (string line in File.ReadLines(path))
                {
                    if (line.Length == 0) continue;
                    try
                    {
                        var l = RdpJson.ParseSuccess(line);
                        if (l != null) loaded.Add(l);
                    }
                    catch { }
                }
                lock (_lock)
                {
                    _recent.Clear();
                    // Keeps only the last MaxRecent lines of the file, which Poll writes oldest
                    // first, so the newest entries survive.
                    _recent.AddRange(loaded.Count <= MaxRecent ? loaded
                        : loaded.Skip(loaded.Count - MaxRecent));
                }
            }
            catch { }
        }
    }
}
