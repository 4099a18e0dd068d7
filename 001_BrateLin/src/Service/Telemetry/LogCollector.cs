/*
 * Builds a zip bundle of the service's log and state files under the data directory, and scrubs
 * text through LogRedactor before writing it. Appendable logs are tailed from per-file byte
 * offsets kept in a tab-separated positions file, so each bundle carries only what was added since
 * the last committed upload. Whole state files are scrubbed and copied in full, and binary dumps
 * are copied raw. BuildBundle writes new offsets only to a ".pending" file. The caller then calls
 * CommitPositions after a successful upload, or RollbackPositions to discard them so the same
 * ranges are sent again.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Diagnostics.Tracing.Session;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace BrateLin.Service.Telemetry
{
    internal sealed class LogCollector
    {
        private readonly Action<string> _log;
        private readonly string _dataDir;
        private readonly string _stateDir;
        private readonly string _positionsPath;
        /// <summary>
        /// 100 MiB, or 104,857,600 bytes. A finished bundle larger than this is deleted rather than
        /// truncated.
        /// </summary>
        private const long MaxZipBytes = 100L * 1024 * 1024;

        public LogCollector(string dataDir, Action<string> log)
        {
            // A null callback becomes a no-op delegate, so every later _log call can run without a
            // null check.
            _log = log ?? delegate { };
            _dataDir = dataDir;
            _stateDir = Path.Combine(dataDir, "telemetry");
            // Both the bundle zips and the positions files live in this directory, so it is
            // created before anything else needs it.
            Directory.CreateDirectory(_stateDir);
            _positionsPath = Path.Combine(_stateDir, "upload-positions.json");
        }

        /// <summary>
        /// Returns the full path of the finished zip. It returns null when building throws, or when
        /// the result is under 1024 bytes or over MaxZipBytes. When forceFullLogs is set, stored
        /// offsets are ignored and every delta log is read from its start, up to the per-read cap.
        /// </summary>
        public string BuildBundle(string reason, bool forceFullLogs)
        {
            var now = DateTime.UtcNow;
            // The timestamp has one-second resolution. Two builds with the same reason in the same
            // second produce the same name, which is why an existing file is deleted first:
            // ZipFile.Open in Create mode throws if the file already exists.
            var name = now.ToString("yyyyMMdd_HHmmss") + "_" + reason + ".zip";
            var path = Path.Combine(_stateDir, name);
            if (File.Exists(path)) File.Delete(path);

            var positions = LoadPositions();
            // The new map starts as a copy of the old one. Files that are missing or fail to read
            // keep their previous offset, because AddDeltaLog only writes keys it actually
            // processes.
            var newPositions = new Dictionary<string, long>(positions);

            try
            {
                using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    // Delta-tailed logs
                    AddDeltaLog(zip, "logs/bratelin.log", Path.Combine(_dataDir, "logs", "bratelin.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/tray.log", Path.Combine(_dataDir, "logs", "tray.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/ui-debug.log", Path.Combine(_dataDir, "logs", "ui-debug.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/tray-hb.log", Path.Combine(_dataDir, "logs", "tray-hb.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/vdb-events.log", Path.Combine(_dataDir, "vdb-events.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/amsi-dll.log", Path.Combine(_dataDir, "logs", "amsi-dll.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/amsi-kill-attempts.log", Path.Combine(_dataDir, "logs", "amsi-kill-attempts.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/ransom-guard.log", Path.Combine(_dataDir, "logs", "ransom-guard.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/sciterview.log", Path.Combine(_dataDir, "logs", "sciterview.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/startup-ui.log", Path.Combine(_dataDir, "logs", "startup-ui.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/tqam-launch.log", Path.Combine(_dataDir, "logs", "tqam-launch.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/diag.log", Path.Combine(_dataDir, "logs", "diag.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/scan-trace.log", Path.Combine(_dataDir, "logs", "scan-trace.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/sciter-native.log", Path.Combine(_dataDir, "logs", "sciter-native.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/cure-scan.log", Path.Combine(_dataDir, "logs", "cure-scan.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/expiro-dump.log", Path.Combine(_dataDir, "logs", "expiro-dump.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/harden-wizard.log", Path.Combine(_dataDir, "logs", "harden-wizard.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/apply-upgrade.log", Path.Combine(_dataDir, "logs", "apply-upgrade.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/webprotect-service.log", Path.Combine(_dataDir, "WebProtect", "service.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/ipguard.log", Path.Combine(_dataDir, "IpGuard", "ipguard.log"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "logs/audit-run.log", Path.Combine(_dataDir, "audit-run.log"), positions, newPositions, forceFullLogs);

                    // JSONL events
                    AddDeltaLog(zip, "state/usb_events.jsonl", Path.Combine(_dataDir, "usb_events.jsonl"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "state/ip-activity.jsonl", Path.Combine(_dataDir, "IpGuard", "ip-activity.jsonl"), positions, newPositions, forceFullLogs);
                    AddFullFileScrubbed(zip, "state/webprotect-totals.json", Path.Combine(_dataDir, "WebProtect", "webprotect-totals.json"));
                    AddDeltaLog(zip, "state/webprotect-activity.jsonl", Path.Combine(_dataDir, "WebProtect", "activity.jsonl"), positions, newPositions, forceFullLogs);
                    AddFullFileScrubbed(zip, "state/vault-status.json", Path.Combine(_dataDir, "vault-status.json"));
                    AddDeltaLog(zip, "state/vault-log.jsonl", Path.Combine(_dataDir, "vault-log.jsonl"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "state/vault-history.jsonl", Path.Combine(_dataDir, "vault-history.jsonl"), positions, newPositions, forceFullLogs);
                    
                    // Binary dumps
                    AddRawFile(zip, "logs/expiro-dump.bin", Path.Combine(_dataDir, "logs", "expiro-dump.bin"));
                    AddRawFile(zip, "logs/expiro-dump-final.bin", Path.Combine(_dataDir, "logs", "expiro-dump-final.bin"));
                    AddDeltaLog(zip, "logs/expiro-mem.idx", Path.Combine(_dataDir, "logs", "expiro-mem.idx"), positions, newPositions, forceFullLogs);
                    AddRawFile(zip, "logs/expiro-mem.bin", Path.Combine(_dataDir, "logs", "expiro-mem.bin"));

                    // Quarantine and Scan Data
                    AddDeltaLog(zip, "state/quarantine_log.jsonl", Path.Combine(_dataDir, "quarantine_log.jsonl"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "state/quarantine-records.jsonl", Path.Combine(_dataDir, "quarantine", "quarantine_log.jsonl"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "state/scan_history.jsonl", Path.Combine(_dataDir, "scan_history.jsonl"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "state/scan_detections.jsonl", Path.Combine(_dataDir, "scan_detections.jsonl"), positions, newPositions, forceFullLogs);
                    AddDeltaLog(zip, "state/remediation_log.jsonl", Path.Combine(_dataDir, "remediation_log.jsonl"), positions, newPositions, forceFullLogs);

                    // Whole files
                    AddFullFileScrubbed(zip, "state/settings.json", Path.Combine(_dataDir, "settings.json"));
                    AddFullFileScrubbed(zip, "state/license.json", Path.Combine(_dataDir, "license.json"));
                    AddFullFileScrubbed(zip, "state/ransom-event.json", Path.Combine(_dataDir, "ransom-event.json"));
                    AddFullFileScrubbed(zip, "state/vdb-info.json", Path.Combine(_dataDir, "vdb-info.json"));
                    AddFullFileScrubbed(zip, "state/vdb-installed.md5", Path.Combine(_dataDir, "vdb-installed.md5"));
                    // GetFiles searches only the top level of the data directory. Each matching
                    // file becomes its own entry under state/ and keeps its file name.
                    foreach (var us in Directory.GetFiles(_dataDir, "usb-scan-state-*.json")) AddFullFileScrubbed(zip, "state/" + Path.GetFileName(us), us);
                    AddFullFileScrubbed(zip, "state/bad-parents.txt", Path.Combine(_dataDir, "bad-parents.txt"));
                    AddFullFileScrubbed(zip, "state/webprotect-config.json", Path.Combine(_dataDir, "WebProtect", "config.json"));
                    AddFullFileScrubbed(zip, "state/webprotect-stats.json", Path.Combine(_dataDir, "WebProtect", "webstats.json"));
                    AddFullFileScrubbed(zip, "state/webprotect-upstream.txt", Path.Combine(_dataDir, "WebProtect", "upstream-dns.txt"));

                    // The metadata is added inside the using block, so it lands in the archive
                    // before dispose finalizes the zip.
                    AddMeta(zip, reason, now);
                }

                // The length is read only after the archive is disposed, because the central
                // directory is written on dispose.
                var size = new FileInfo(path).Length;
                if (size > MaxZipBytes)
                {
                    _log("[telemetry] bundle > 100 MB (" + size + ") — deleting");
                    try { File.Delete(path); } catch { }
                    return null;
                }
                // Both size checks return before SavePendingPositions, so a discarded bundle
                // leaves the committed offsets untouched, and the next build covers the same
                // ranges again.
                if (size < 1024)
                {
                    _log("[telemetry] bundle empty (" + size + " B) — deleting");
                    try { File.Delete(path); } catch { }
                    return null;
                }

                // Offsets go only to the pending file here. They take effect after
                // CommitPositions, which lets a failed upload be retried from the same starting
                // points.
                SavePendingPositions(newPositions);
                _log("[telemetry] bundle built · reason=" + reason + " · " + size + " bytes · " + name);
                return path;
            }
            catch (Exception ex)
            {
                _log("[telemetry] bundle build failed: " + ex.Message);
                // On any exception the partial zip is removed and no pending positions are
                // written.
                try { if (File.Exists(path)) File.Delete(path); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Promotes the pending offsets to the committed file. The existing file is deleted first
        /// because File.Move throws if the destination exists. With no pending file nothing
        /// changes, and failures are only logged.
        /// </summary>
        public void CommitPositions()
        {
            try
            {
                var pending = _positionsPath + ".pending";
                if (File.Exists(pending))
                {
                    if (File.Exists(_positionsPath)) File.Delete(_positionsPath);
                    File.Move(pending, _positionsPath);
                }
            }
            catch (Exception ex)
            {
                _log("[telemetry] position commit failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Discards the pending offsets so the next LoadPositions reads the last committed ones.
        /// Errors are swallowed without logging.
        /// </summary>
        public void RollbackPositions()
        {
            try
            {
                var pending = _positionsPath + ".pending";
                if (File.Exists(pending)) File.Delete(pending);
            }
            catch { }
        }

        /// <summary>
        /// Offsets are keyed by full source path. For example, with a stored offset of 5,000 and a
        /// file now 8,000 bytes long, 3,000 bytes are read and scrubbed, and next becomes 8,000. If
        /// the file has shrunk to 2,000, it is treated as rotated and read from 0. If the offset
        /// equals the length, no entry is created.
        /// </summary>
        private void AddDeltaLog(ZipArchive zip, string entry, string source, Dictionary<string, long> prev, Dictionary<string, long> next, bool forceFull)
        {
            if (!File.Exists(source)) return;
            try
            {
                var fi = new FileInfo(source);
                long lastOffset = 0;
                // With forceFull the stored offset is skipped and reading starts at 0, but next
                // still receives the new end offset, so a forced bundle also moves the baseline
                // forward.
                if (!forceFull) prev.TryGetValue(source, out lastOffset);

                if (lastOffset > fi.Length) lastOffset = 0; // Rotated
                if (lastOffset >= fi.Length)
                {
                    // This also records offset 0 for an empty file seen for the first time, so it
                    // gets a key in the saved positions.
                    next[source] = fi.Length;
                    return;
                }

                long newOffset = lastOffset;
                // Sharing ReadWrite and Delete lets the file be read while its writer still holds
                // it open, appending to it or rotating it.
                using (var fs = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    fs.Seek(lastOffset, SeekOrigin.Begin);
                    // The remaining length is capped at 20 MiB (20,971,520 bytes). With 50 MB
                    // unread, 20 MiB go into this bundle and the rest into later ones. fs.Length
                    // is taken after opening, so it can exceed fi.Length if data was appended in
                    // between.
                    var buffer = new byte[Math.Min(fs.Length - lastOffset, 20 * 1024 * 1024)];
                    int total = 0;
                    while (total < buffer.Length)
                    {
                        // Read may return fewer bytes than requested, so the loop repeats until
                        // the buffer is full or the stream ends. total can stay below the buffer
                        // size if the file was truncated meanwhile.
                        int n = fs.Read(buffer, total, buffer.Length - total);
                        if (n <= 0) break;
                        total += n;
                    }

                    // Scrubbing changes the byte count, so the entry length can differ from the
                    // bytes read. The offset is advanced by total, not by scrubbed.Length.
                    var text = Encoding.UTF8.GetString(buffer, 0, total);
                    text = LogRedactor.Scrub(text);
                    var scrubbed = Encoding.UTF8.GetBytes(text);

                    var e = zip.CreateEntry(entry, CompressionLevel.Optimal);
                    using (var os = e.Open()) os.Write(scrubbed, 0, scrubbed.Length);
                    newOffset = lastOffset + total;
                }
                // The offset advances only by the bytes actually read, so data past the read cap
                // or appended later is left for the next bundle.
                next[source] = newOffset;
            }
            catch (Exception ex) { _log("[telemetry] add " + entry + " failed: " + ex.Message); }
        }

        /// <summary>
        /// The whole file is read as text regardless of its size, with no offset tracking. Every
        /// bundle therefore carries the file's current full content.
        /// </summary>
        private void AddFullFileScrubbed(ZipArchive zip, string entry, string source)
        {
            if (!File.Exists(source)) return;
            try
            {
                string text;
                using (var fs = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                    text = sr.ReadToEnd();
                
                var scrubbed = LogRedactor.Scrub(text);
                var e = zip.CreateEntry(entry, CompressionLevel.Optimal);
                // A StreamWriter over Encoding.UTF8 writes the UTF-8 byte order mark at the start
                // of the entry before the text.
                using (var sw = new StreamWriter(e.Open(), Encoding.UTF8))
                    sw.Write(scrubbed);
            }
            catch (Exception ex) { _log("[telemetry] add " + entry + " failed: " + ex.Message); }
        }

        /// <summary>
        /// Binary content is copied unscrubbed, because redaction works only on text. Files over 64
        /// MiB (67,108,864 bytes) are skipped with a log line. There is no offset, so the whole
        /// file goes into each bundle.
        /// </summary>
        private void AddRawFile(ZipArchive zip, string entry, string source)
        {
            if (!File.Exists(source)) return;
            try
            {
                var fi = new FileInfo(source);
                if (fi.Length > 64 * 1024 * 1024) { _log("[telemetry] skip " + entry + " (> 64 MB)"); return; }
                var e = zip.CreateEntry(entry, CompressionLevel.Optimal);
                using (var fs = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var os = e.Open()) fs.CopyTo(os);
            }
            catch (Exception ex) { _log("[telemetry] add raw " + entry + " failed: " + ex.Message); }
        }

        /// <summary>
        /// The JSON is assembled by hand. Of the values, only the OS string has double quotes
        /// replaced with single quotes. The entry sits at the archive root, apart from the logs/
        /// and state/ folders.
        /// </summary>
        private void AddMeta(ZipArchive zip, string reason, DateTime whenUtc)
        {
            try
            {
                var sb = new StringBuilder(512);
                sb.Append("{");
                sb.Append("\"reason\":\"").Append(reason).Append("\",");
                sb.Append("\"whenUtc\":\"").Append(whenUtc.ToString("o")).Append("\",");
                sb.Append("\"host\":\"").Append(Environment.MachineName).Append("\",");
                sb.Append("\"os\":\"").Append(Environment.OSVersion.ToString().Replace("\"", "'")).Append("\",");
                sb.Append("\"misatroBuild\":\"1.0.6-TEST\"");
                sb.Append("}");
                var e = zip.CreateEntry("_upload-meta.json", CompressionLevel.Optimal);
                using (var sw = new StreamWriter(e.Open(), Encoding.UTF8))
                    sw.Write(sb.ToString());
            }
            catch (Exception ex) { _log("[telemetry] meta failed: " + ex.Message); }
        }

        /// <summary>
        /// Each line has the form "path&lt;TAB&gt;offset". Lines starting with // are skipped,
        /// which covers the header that SavePendingPositions writes. Splitting at the last tab lets
        /// a path itself contain tabs. Unparsable lines are dropped, and a read error keeps
        /// whatever was parsed so far. Any path without an entry starts from offset 0. Keys compare
        /// case-insensitively.
        /// </summary>
        private Dictionary<string, long> LoadPositions()
        {
            var map = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(_positionsPath)) return map;
            try
            {
                foreach (var line in File.ReadAllLines(_positionsPath))
                {
                    var t = line.Trim();
                    if (t.Length == 0 || t.StartsWith("//")) continue;
                    int tab = t.LastIndexOf('\t');
                    if (tab < 0) continue;
                    long v;
                    if (long.TryParse(t.Substring(tab + 1), out v))
                        map[t.Substring(0, tab)] = v;
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Writes every key in the map, including entries carried over unchanged, and replaces any
        /// earlier pending file. If the write fails it is only logged: BuildBundle still returns
        /// the path, CommitPositions then finds no pending file, and the next bundle repeats the
        /// same ranges.
        /// </summary>
        private void SavePendingPositions(Dictionary<string, long> positions)
        {
            try
            {
                var p = _positionsPath + ".pending";
                var sb = new StringBuilder(4096);
                sb.AppendLine("// MisaTro telemetry upload positions — pending commit");
                foreach (var kv in positions) sb.Append(kv.Key).Append('\t').Append(kv.Value).AppendLine();
                File.WriteAllText(p, sb.ToString());
            }
            catch (Exception ex) { _log("[telemetry] position save failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// Client-side secret / card-number / username scrub — defense-in-depth for the bundle we ship.
    /// </summary>
    internal static class LogRedactor
    {
        /// <summary>
        /// A null input returns "" and an empty one is returned as is. Paths are masked first, then
        /// JSON secrets, inline passwords and card-like numbers. If any replacement throws, the
        /// unmodified input is returned.
        /// </summary>
        public static string Scrub(string body)
        {
            if (string.IsNullOrEmpty(body)) return body ?? "";
            try
            {
                var outp = body;
                // Group 1 keeps the drive and the Users segment, so "C:\Users\name\Docs" becomes
                // "C:\Users\<USER>\Docs". The doubled-backslash form also matches, as in
                // JSON-escaped paths. The name ends at a slash, quote, colon or line break, or
                // after 64 characters.
                outp = UserPathRx.Replace(outp, "$1<USER>");
                outp = NixHomeRx.Replace(outp, "$1<USER>");
                // The key is kept with its original casing and only the quoted value is replaced.
                // Values over 4096 characters, or values that are not strings, do not match.
                outp = JsonSecretRx.Replace(outp, "\"$1\":\"REDACTED\"");
                // Turns "pwd=secret1" into "pwd: REDACTED", so the separator becomes ": ". Values
                // shorter than 3 characters are left alone. A JSON key fails to match here because
                // its closing quote stands between the name and the colon.
                outp = InlinePasswdRx.Replace(outp, "$1: REDACTED");
                // Every match is replaced with the same 16-digit mask, whatever its length. An
                // unseparated run of 13 to 19 digits also matches. A run of 20 or more has no word
                // boundary at any matching split, so it is left unchanged.
                outp = CardishRx.Replace(outp, m => LooksLikeSpacedNumber(m.Value) ? "**** **** **** ****" : m.Value);
                return outp;
            }
            catch { return body; }
        }

        /// <summary>
        /// Counts digits and skips spaces and dashes; any other character counts against the match.
        /// For example, "4111-1111-1111-1111" gives 16 digits and no other characters, so it
        /// returns true.
        /// </summary>
        static bool LooksLikeSpacedNumber(string s)
        {
            int digits = 0, weird = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= '0' && c <= '9') digits++;
                else if (c == ' ' || c == '-') continue;
                else weird++;
            }
            return weird == 0 && digits >= 13 && digits <= 19;
        }

        /// <summary>
        /// All patterns are static and compiled once, and shared by every Scrub call.
        /// </summary>
        static readonly Regex UserPathRx = new Regex(@"([A-Za-z]:\\+Users\\+)([^\\/""'<>|:*?\r\n]{1,64})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Unlike the Windows pattern this one is case-sensitive, and it takes the segment after
        /// /home/ up to the next slash or line break, at most 64 characters.
        /// </summary>
        static readonly Regex NixHomeRx = new Regex(@"(/home/)([^/\r\n]{1,64})", RegexOptions.Compiled);
        static readonly Regex JsonSecretRx = new Regex("\"(sig|fingerprint|hmac|password|apiKey|token)\"\\s*:\\s*\"([^\"]{0,4096})\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly Regex InlinePasswdRx = new Regex(@"(password|passwd|pwd)\s*[:=]\s*[^\s\r\n]{3,128}", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly Regex CardishRx = new Regex(@"\b(?:\d[ -]*?){13,19}\b", RegexOptions.Compiled);
    }
}
