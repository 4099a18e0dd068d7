/*
 * Rebuilds remote desktop sessions from the LocalSessionManager Operational log and keeps the
 * sessions still open in memory. Each Poll reads the matching events past the bookmarked record
 * id, hands each one to ProcessEvent, then saves the new bookmark. ProcessEvent updates the _open
 * table under _lock and appends a JSON line to a per-day file when a session disconnects, logs off
 * or is closed as a timeout, so one session can appear on several lines. ActiveSessions returns
 * copies of the open records, and SessionsForRange reads the day files back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;

namespace BrateLin.Service
{
    /// <summary>
    /// A single RDP session, reconstructed from the TerminalServices-
    /// LocalSessionManager/Operational events.
    /// </summary>
    public sealed class RdpSessionRecord
    {
        /// <summary>
        /// Empty-string defaults mean a freshly built record never returns null from these
        /// properties.
        /// </summary>
        public string   User           { get; set; } = "";
        public string   Domain         { get; set; } = "";
        public string   SourceIp       { get; set; } = "";
        /// <summary>
        /// ProcessEvent never sets SourceCountry, so records built in this file leave it empty;
        /// Clone still copies it.
        /// </summary>
        public string   SourceCountry  { get; set; } = "";
        public int      SessionId      { get; set; }

        public DateTime LogonTime      { get; set; }
        /// <summary>
        /// Null while a session is active. A disconnect sets it tentatively and a reconnect clears
        /// it again.
        /// </summary>
        public DateTime? LogoffTime    { get; set; }

        // Duration in minutes, measured up to now while the session has no logoff time
        public int      DurationMinutes
        {
            // Example: a logon at 10:00:00 and a logoff at 10:29:40 give 29.67 minutes, which
            // rounds to 30. Math.Round uses banker's rounding, so exactly 30.5 gives 30. While
            // LogoffTime is null, the value grows on every read.
            get
            {
                if (LogoffTime.HasValue)
                    return (int)Math.Round((LogoffTime.Value - LogonTime).TotalMinutes);
                else
                    return (int)Math.Round((DateTime.Now - LogonTime).TotalMinutes);
            }
        }

        /// <summary>
        /// Counted per record. A reconnect for an unknown session starts a record at ReconnectCount
        /// 1 with no disconnect counted.
        /// </summary>
        public int      DisconnectCount { get; set; }
        public int      ReconnectCount  { get; set; }
        public string   EndType         { get; set; } = "active"; // active|logoff|disconnect|timeout
    }

    /// <summary>
    /// Tails the TerminalServices-LocalSessionManager Operational channel and
    /// reconstructs RDP sessions:
    ///   - Event 21: Session logon succeeded
    ///   - Event 23: Session logoff succeeded
    ///   - Event 24: Session disconnected
    ///   - Event 25: Session reconnected
    ///
    /// Last-seen EventRecord.RecordId persisted in rdpsession-lastid.txt.
    /// </summary>
    public sealed class RdpSessionMonitor
    {
        /// <summary>
        /// Guards _open. Poll runs without it, and only ProcessEvent and ActiveSessions take it.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// Holds one record per session id. A new logon on an id that is still open first closes
        /// the old record as a timeout, then replaces it.
        /// </summary>
        readonly Dictionary<int, RdpSessionRecord> _open = new Dictionary<int, RdpSessionRecord>(); // keyed by SessionId
        readonly string _dir;

        /// <summary>
        /// A fixed path under the data directory that does not depend on _dir, so a monitor built
        /// with a custom dir still uses this bookmark file.
        /// </summary>
        static string LastIdPath => RdpPaths.Data("rdpsession-lastid.txt");
        const string ChannelName = "Microsoft-Windows-TerminalServices-LocalSessionManager/Operational";

        /// <summary>
        /// Zero means not yet loaded. Poll rereads the file whenever the value is still 0,
        /// including after polls that found nothing.
        /// </summary>
        long _lastRecordId;

        /// <summary>
        /// A null dir selects the rdpsessions data folder. Errors creating the directory are
        /// ignored here.
        /// </summary>
        public RdpSessionMonitor(string dir = null)
        {
            _dir = dir ?? RdpPaths.Data("rdpsessions");
            try { Directory.CreateDirectory(_dir); } catch { }
        }

        /// <summary>
        /// One JSON-lines file per calendar day, named by the date in yyyy-MM-dd form.
        /// </summary>
        private string FileFor(DateTime d)
        {
            return Path.Combine(_dir,
                string.Format("rdp-sessions-{0:yyyy-MM-dd}.jsonl", d));
        }

        public List<RdpSessionRecord> ActiveSessions()
        {
            // Clones under the lock, so callers get a snapshot that later events cannot change.
            lock (_lock)
                return _open.Values.Select(s => Clone(s)).ToList();
        }

        public int Poll()
        {
            // Load persisted record-id on first poll.
            if (_lastRecordId == 0)
            {
                // A missing, unreadable or non-positive value leaves the bookmark at 0, so every
                // matching event in the log is processed.
                try
                {
                    if (File.Exists(LastIdPath))
                    {
                        long v;
                        if (long.TryParse(File.ReadAllText(LastIdPath).Trim(), out v) && v > 0)
                            _lastRecordId = v;
                    }
                }
                catch { }
            }

            // Counts the events ProcessEvent handled without throwing, including those it ignores,
            // such as local logons.
            int named = 0;
            try
            {
                EventLogQuery q = new EventLogQuery(ChannelName, PathType.LogName,
                    "*[System[(EventID=21 or EventID=23 or EventID=24 or EventID=25)]]");
                // Reads oldest first, so a logon is seen before its logoff. Each poll walks the
                // log from the start and skips records at or below the bookmark.
                q.ReverseDirection = false;

                using (EventLogReader r = new EventLogReader(q))
                {
                    long newLast = _lastRecordId;
                    EventRecord rec;
                    int read = 0;
                    // Reads at most 1000 new records per poll. Skipped old records do not count
                    // toward the limit, and newer records wait for the next poll because newLast
                    // stops at the last one read.
                    while ((rec = r.ReadEvent()) != null && read < 1000)
                    {
                        using (rec)
                        {
                            // A record with no id counts as 0, which is never above the bookmark,
                            // so it is always skipped.
                            long rid = rec.RecordId ?? 0;
                            if (rid <= _lastRecordId) continue;
                            read++;
                            if (rid > newLast) newLast = rid;
                            try
                            {
                                // A failure in one event is swallowed, and the bookmark still
                                // moves past that event.
                                ProcessEvent(rec);
                                named++;
                            }
                            catch { }
                        }
                    }
                    // Saved even when nothing new was read. A write error is ignored, leaving only
                    // the in-memory bookmark advanced.
                    _lastRecordId = newLast;
                    try { File.WriteAllText(LastIdPath, newLast.ToString()); }
                    catch { }
                }
            }
            catch { }

            return named;
        }

        void ProcessEvent(EventRecord rec)
        {
            int id = rec.Id;
            // The event's own time is preferred; when it is absent, the processing time is used
            // instead.
            DateTime when = rec.TimeCreated ?? DateTime.Now;
            var props = rec.Properties;

            // Properties are read by position: 0 is the user, 1 the session id and 2 the source
            // address. A missing or unparsable id becomes session 0.
            string user      = props.Count > 0 ? props[0]?.Value?.ToString() ?? "" : "";
            int    sessionId = props.Count > 1 && int.TryParse(props[1]?.Value?.ToString(), out int sid) ? sid : 0;
            string address   = props.Count > 2 ? props[2]?.Value?.ToString() ?? "" : "";

            // Split domain from user.
            string udomain = user;
            string ushort_ = "";
            // For "X\Y", the part before the backslash goes to ushort_ (stored as Domain) and the
            // rest to udomain (stored as User). With no backslash, or one at position 0, the whole
            // string stays in udomain and the domain is empty.
            int slash = user.IndexOf('\\');
            if (slash > 0)
            {
                ushort_ = user.Substring(0, slash);
                udomain = user.Substring(slash + 1);
            }

            // An empty address is treated the same as LOCAL. Only the logon case drops such
            // events.
            bool isLocal = string.Equals(address, "LOCAL", StringComparison.OrdinalIgnoreCase)
                        || string.IsNullOrEmpty(address);

            lock (_lock)
            {
                switch (id)
                {
                    case 21: // logon
                        if (isLocal) return;
                        // Close any open session with the same SessionId (shouldn't happen, but guard).
                        if (_open.TryGetValue(sessionId, out RdpSessionRecord stale))
                        {
                            // A logoff time already set by an earlier disconnect is kept;
                            // otherwise the new logon's time closes the stale record.
                            stale.EndType = "timeout";
                            stale.LogoffTime = stale.LogoffTime ?? when;
                            Persist(stale);
                        }
                        // Starts as active with no logoff time, and is not written to disk until
                        // it disconnects or ends.
                        _open[sessionId] = new RdpSessionRecord
                        {
                            User       = udomain,
                            Domain     = ushort_,
                            SourceIp   = address,
                            SessionId  = sessionId,
                            LogonTime  = when,
                        };
                        break;

                    case 23: // logoff
                        RdpSessionRecord logoffSess;
                        // The record is removed after being written, so a later event for this id
                        // starts a fresh record.
                        if (_open.TryGetValue(sessionId, out logoffSess))
                        {
                            logoffSess.LogoffTime = when;
                            logoffSess.EndType    = "logoff";
                            Persist(logoffSess);
                            _open.Remove(sessionId);
                        }
                        else
                        {
                            // Session we never saw logon for — record it anyway.
                            RdpSessionRecord orphan = new RdpSessionRecord
                            {
                                User      = udomain,
                                Domain    = ushort_,
                                SourceIp  = address,
                                SessionId = sessionId,
                                LogonTime = when,
                                LogoffTime= when,
                                EndType   = "logoff"
                            };
                            // A zero-length record: logon and logoff both take the logoff event's
                            // time, and it is written but never added to _open.
                            Persist(orphan);
                        }
                        break;

                    case 24: // disconnect
                        RdpSessionRecord disSess;
                        if (_open.TryGetValue(sessionId, out disSess))
                        {
                            disSess.DisconnectCount++;
                            // Still open — stays in _open. Mark as disconnected state.
                            disSess.LogoffTime = when; // tentative
                            disSess.EndType    = "disconnect";
                            // Written on every disconnect, so a session with two disconnects and
                            // then a logoff leaves three lines in the day files.
                            Persist(disSess);
                        }
                        else
                        {
                            // First we see of this session — create and track it.
                            RdpSessionRecord newSess = new RdpSessionRecord
                            {
                                User      = udomain,
                                Domain    = ushort_,
                                SourceIp  = address,
                                SessionId = sessionId,
                                LogonTime = when,
                                DisconnectCount = 1,
                                LogoffTime = when,
                                EndType   = "disconnect"
                            };
                            // Tracked so that a later reconnect or logoff updates it. Its logon
                            // time is the disconnect time, because no logon event was seen for it.
                            _open[sessionId] = newSess;
                            Persist(newSess);
                        }
                        break;

                    case 25: // reconnect
                        RdpSessionRecord recSess;
                        if (_open.TryGetValue(sessionId, out recSess))
                        {
                            // Reconnects are not written to disk; the record reaches disk again
                            // only at its next disconnect or end.
                            recSess.ReconnectCount++;
                            recSess.LogoffTime = null; // clear tentative logoff
                            recSess.EndType    = "active";
                        }
                        else
                        {
                            // Not in our open list — create a new record.
                            RdpSessionRecord newSess = new RdpSessionRecord
                            {
                                User      = udomain,
                                Domain    = ushort_,
                                SourceIp  = address,
                                SessionId = sessionId,
                                LogonTime = when,
                                ReconnectCount  = 1,
                                EndType   = "active"
                            };
                            // Its logon time is the reconnect time, and it stays in memory until a
                            // disconnect or end writes it.
                            _open[sessionId] = newSess;
                        }
                        break;
                }
            }
        }

        void Persist(RdpSessionRecord r)
        {
            try
            {
                string line = RdpJson.Serialize(r) + Environment.NewLine;
                // The day file is picked by the current clock, not the event time, so an event
                // from before midnight that is processed after midnight lands in the new day's
                // file.
                File.AppendAllText(FileFor(DateTime.Now), line);
            }
            catch { }
        }

        static RdpSessionRecord Clone(RdpSessionRecord s)
        {
            // Copies every property, so callers of ActiveSessions can use the records outside the
            // lock.
            return new RdpSessionRecord
            {
                User           = s.User,
                Domain         = s.Domain,
                SourceIp       = s.SourceIp,
                SourceCountry  = s.SourceCountry,
                SessionId      = s.SessionId,
                LogonTime      = s.LogonTime,
                LogoffTime     = s.LogoffTime,
                DisconnectCount= s.DisconnectCount,
                ReconnectCount = s.ReconnectCount,
                EndType        = s.EndType,
            };
        }

        /// <summary>Returns the session records stored on disk for the days from startDate to endDate.</summary>
        public List<RdpSessionRecord> SessionsForRange(DateTime startDate, DateTime endDate)
        {
            var results = new List<RdpSessionRecord>();
            // Both ends are inclusive by calendar date, and time of day is ignored; an end date
            // before the start returns an empty list. Only per-line parse errors are caught here,
            // so an I/O error on a day file reaches the caller.
            for (DateTime d = startDate.Date; d <= endDate.Date; d = d.AddDays(1))
            {
                string path = FileFor(d);
                if (!File.Exists(path)) continue;
                foreach (string line in File.ReadLines(path))
                {
                    if (line.Length == 0) continue;
                    try
                    {
                        RdpSessionRecord r = RdpJson.ParseSession(line);
                        if (r != null) results.Add(r);
                    }
                    catch { }
                }
            }
            return results;
        }
    }
}
