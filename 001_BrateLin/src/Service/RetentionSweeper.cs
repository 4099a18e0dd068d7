using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Operator-configurable retention purge.
    ///
    /// Trims the on-disk log files (logs/bratelin.log, logs/detections.jsonl, scan_history.jsonl,
    /// scan_detections.jsonl, quarantine/quarantine_log.jsonl) by a configurable lookback window
    /// and soft size cap, and purges long-quarantined files older than the configured age.
    /// Driven by two settings fields:
    ///   - <see cref="BrateLinSettings.LogRetentionDays"/>
    ///   - <see cref="BrateLinSettings.QuarantineRetentionDays"/> (0 = never)
    ///
    /// Runs 2 minutes after start + every 12h thereafter.
    /// </summary>
    public sealed class RetentionSweeper
    {
        /// <summary>
        /// Root that every relative log path and the quarantine folder are resolved against.
        /// </summary>
        private readonly string _dataDir;
        private readonly Action<string> _log;
        private Timer _timer;
        /// <summary>
        /// 20 MiB, measured as UTF-16 char count plus two per line, not as exact on-disk bytes.
        /// </summary>
        private const int SizeCapBytes = 20 * 1024 * 1024; // soft cap per log file after trimming
        /// <summary>
        /// Applied before the byte cap, so the file first drops its oldest lines down to 60000 and
        /// then drops more until it fits.
        /// </summary>
        private const int MaxLines = 60000;                // hard line cap per log file
        /// <summary>
        /// Newest items by Time string are exempt from age purging.
        /// </summary>
        private const int MinQuarantineKeep = 20;          // never purge the newest N items

        private static readonly string[] LogFiles = new[]
        {
            @"logs\bratelin.log",
            @"logs\detections.jsonl",
            @"scan_history.jsonl",
            @"scan_detections.jsonl",
            @"quarantine\quarantine_log.jsonl",
        };

        public RetentionSweeper(string dataDir, Action<string> log)
        {
            _dataDir = dataDir ?? BrateLinSettings.DataDir;
            _log = log ?? delegate(string _) {};
        }

        public void Start()
        {
            // First pass after 2 minutes, then every 12 hours; exceptions are logged so a timer
            // callback never throws.
            _timer = new Timer(delegate(object _)
            {
                try { RunOnce(); }
                catch (Exception ex) { _log("[retention] error: " + ex.Message); }
            }, null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(12));
        }

        public void Stop()
        {
            // Disposing stops future callbacks; a pass already running still finishes.
            try { _timer?.Dispose(); } catch { }
            _timer = null;
        }

        /// <summary>
        /// One sweep pass. Reads the retention windows fresh from settings each pass.
        /// </summary>
        public void RunOnce()
        {
            int logDays, qDays;
            try
            {
                BrateLinSettings cfg = BrateLinSettings.Load();
                // Settings are reloaded each pass, so retention changes apply without a restart.
                logDays = cfg.LogRetentionDays;
                qDays   = cfg.QuarantineRetentionDays;
            }
            catch (Exception ex)
            {
                // Without readable settings the quarantine purge is skipped this pass.
                _log("[retention] settings load failed: " + ex.Message);
                logDays = 30; qDays = 0;
            }
            TrimLogs(logDays);
            PurgeQuarantine(qDays);
        }

        private void TrimLogs(int days)
        {
            // 0 = no lookback cut — still enforce the size cap so a "keep everything" install
            // can't grow unbounded.
            DateTime cutoff = days <= 0 ? DateTime.MinValue : DateTime.Now.Date.AddDays(-days);
            foreach (string rel in LogFiles)
            {
                try
                {
                    string path = Path.Combine(_dataDir, rel);
                    if (!File.Exists(path)) continue;
                    FileInfo fi = new FileInfo(path);
                    // In size-only mode a file under the cap is never read or rewritten.
                    if (days <= 0 && fi.Length < SizeCapBytes) continue; // size-only: nothing to do for small logs
                    List<string> kept = new List<string>();
                    foreach (string line in File.ReadLines(path))
                    {
                        DateTime dt;
                        // Lines with no parseable date are always kept, so undated lines are
                        // removed only by the line or size caps.
                        if (days > 0 && TryLineDate(line, out dt) && dt < cutoff) continue; // older than window
                        kept.Add(line);
                    }
                    // RemoveRange from index 0 drops the oldest lines and keeps the newest at the
                    // end of the file.
                    if (kept.Count > MaxLines) kept.RemoveRange(0, kept.Count - MaxLines);
                    TrimBytes(kept, SizeCapBytes);
                    long before = CountLines(path);
                    // The file is rewritten only if lines were dropped or it was over the cap;
                    // oversized files are rewritten even when no line count changed.
                    if (kept.Count < before || fi.Length > SizeCapBytes)
                    {
                        // The temp file is written in full first, so a failed write leaves the
                        // original log untouched.
                        string tmp = path + ".rtmp";
                        File.WriteAllLines(tmp, kept);
                        try { File.Delete(path); } catch { }
                        File.Move(tmp, path);
                        _log("[retention] trimmed " + rel + " -> " + kept.Count + " lines");
                    }
                }
                catch (Exception ex) { _log("[retention] log trim failed (" + rel + "): " + ex.Message); }
            }
        }

        private static long CountLines(string path)
        {
            long n = 0;
            try { foreach (string _ in File.ReadLines(path)) n++; } catch { }
            return n;
        }

        private static void TrimBytes(List<string> lines, int cap)
        {
            long total = 0;
            // Plus two per line for the CRLF that WriteAllLines adds; for example 3 lines of 100
            // chars total 306.
            for (int i = 0; i < lines.Count; i++) total += (lines[i] == null ? 0 : lines[i].Length) + 2;
            int drop = 0;
            // Drops lines from the front until the running total fits or none remain.
            while (total > cap && drop < lines.Count)
            {
                total -= (lines[drop] == null ? 0 : lines[drop].Length) + 2;
                drop++;
            }
            if (drop > 0) lines.RemoveRange(0, drop);
        }

        /// <summary>
        /// Pulls a timestamp out of a log line by looking for a leading ISO date
        /// (yyyy-MM-dd) then falling back to an "ts":"…" / "time":"…" / "date":"…" field.
        /// Returns false when the line has no parseable date so it's always kept.
        /// </summary>
        private static bool TryLineDate(string line, out DateTime dt)
        {
            dt = default(DateTime);
            if (string.IsNullOrEmpty(line)) return false;
            // A line starting with a yyyy-MM-dd date is checked first; dashes must sit at index 4
            // and 7.
            if (line.Length >= 10 && line[4] == '-' && line[7] == '-' &&
                DateTime.TryParseExact(line.Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return true;
            string[] keys = { "\"ts\":\"", "\"time\":\"", "\"date\":\"" };
            foreach (string k in keys)
            {
                int p = line.IndexOf(k, StringComparison.Ordinal);
                if (p < 0) continue;
                p += k.Length;
                int q = line.IndexOf('"', p);
                // An empty value has q equal to p and is skipped.
                if (q <= p) continue;
                string v = line.Substring(p, q - p);
                // Values under 10 chars are not parsed as dates, so a short number can still reach
                // the epoch check.
                if (v.Length >= 10 && DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return true;
                long secs;
                // Only values above 1e9 seconds are taken as Unix seconds; 1700000000 becomes a
                // local time, while smaller numbers are treated as undated.
                if (long.TryParse(v, out secs) && secs > 1000000000L)
                {
                    dt = DateTimeOffset.FromUnixTimeSeconds(secs).LocalDateTime;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Quarantine purge. Walks the Quarantine's items, deletes any entry older than
        /// <paramref name="days"/> days that isn't flagged for review (NeedsReview=true)
        /// and isn't among the most recent <see cref="MinQuarantineKeep"/> entries.
        /// Days &lt;= 0 disables the purge entirely.
        /// </summary>
        private void PurgeQuarantine(int days)
        {
            // Zero or a negative value disables the purge, unlike log trimming, which still caps
            // size.
            if (days <= 0) return;
            try
            {
                Quarantine q = new Quarantine(Path.Combine(_dataDir, "quarantine"));
                List<QuarantineItem> items = q.GetItems();
                // With 20 items or fewer nothing can be purged, so the store is not walked.
                if (items == null || items.Count <= MinQuarantineKeep) return;
                DateTime cutoff = DateTime.Now.AddDays(-days);
                items.Sort(delegate(QuarantineItem a, QuarantineItem b)
                {
                    // This sorts newest first by an ordinal compare of Time, which matches
                    // chronological order only for sortable timestamp strings; a null Time sorts
                    // last.
                    return string.CompareOrdinal(b.Time ?? "", a.Time ?? "");
                });
                int purged = 0, kept = 0;
                foreach (QuarantineItem item in items)
                {
                    if (item == null) continue;
                    // Review-held items also raise the kept count, so they use up places among the
                    // newest-N exemption.
                    if (item.NeedsReview) { kept++; continue; }           // held for review: never auto-purge
                    if (kept < MinQuarantineKeep) { kept++; continue; }   // always keep newest N
                    DateTime when;
                    // An unparseable time keeps the item rather than risking deleting a recent
                    // one.
                    if (!DateTime.TryParse(item.Time, out when)) { kept++; continue; }
                    if (when >= cutoff) { kept++; continue; }             // within lookback: hold
                    string err;
                    // A failed delete is neither counted as purged nor as kept.
                    if (q.Delete(item, out err)) purged++;
                }
                if (purged > 0) _log("[retention] purged " + purged + " quarantined item(s) older than " + days + "d (kept " + kept + ")");
            }
            catch (Exception ex) { _log("[retention] quarantine purge failed: " + ex.Message); }
        }
    }
}
