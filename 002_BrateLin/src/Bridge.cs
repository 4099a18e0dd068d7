/*
 * Serves the UI's log panels, detection actions and cure tools, returning every result as
 * hand-built JSON text. The log readers read the tail of the engine's log files and emit arrays
 * with the newest entry first. The detection actions send one JSON request over the scan pipe and
 * return the matching reply line. Cure operations run helper executables from the application
 * directory through RunCapture, either inline or on background threads that report progress
 * through CurePush. Cure and quarantine steps copy the file to a backup first and record it in
 * _cureBackups, so CureUndo can copy it back. Defender state comes from a result file requested
 * over the pipe, or from DefenderState directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrateLin.Engine.Defender;

namespace MisaTro.AntiMalware
{
    public partial class Bridge : IDisposable
    {
        // Cure flow served from the UI (Bridge-routed): the helper tools in the
        // app directory do the scanning and curing, results are pushed back as JSON.

        public void OpenCureScanWindow() { SpawnTool("cure"); }

        // Security Logs panel source: parse the engine's own log files on the
        // host side and hand the UI clean JSON.
        public string GetDetectionLog()
        {
            // Any failure, including an unreadable file, yields an empty JSON array rather than an
            // exception.
            try
            {
                var f = Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "logs", "detections.jsonl");
                if (!File.Exists(f)) return "[]";
                string log;
                // FileShare.ReadWrite lets this read succeed while another writer still holds the
                // log open for appending.
                using (var fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs)) log = sr.ReadToEnd();
                // Splitting on '\n' leaves a trailing '\r' on CRLF lines and an empty last element
                // after a final newline; the Trim and the '{' test below discard both.
                var lines = log.Split('\n');
                var sb = new StringBuilder("[");
                // Only the last 1000 lines are examined. For example, 1500 lines gives start 500,
                // and the loop walks indexes 1499 down to 500, so the array is newest-first.
                int start = Math.Max(0, lines.Length - 1000);
                bool first = true;
                for (int i = lines.Length - 1; i >= start; i--)
                {
                    var ln = lines[i].Trim();
                    // Blank lines and anything not starting with '{' are skipped, so stray text
                    // never breaks the array syntax.
                    if (ln.Length == 0 || ln[0] != '{') continue;
                    if (!first) sb.Append(',');
                    sb.Append(ln);   // detections.jsonl lines are already JSON
                    first = false;
                }
                sb.Append(']');
                return sb.ToString();
            }
            catch { return "[]"; }
        }

        /// <summary>
        /// The op name doubles as the reply type to wait for.
        /// </summary>
        public string QuarantineDetection(string path)
        {
            // Quarantine and ignore share one request path and differ only in the op string.
            return SuspiciousAction("quarantine-path", path, "quarantine-path");
        }

        public string IgnoreDetection(string path)
        {
            return SuspiciousAction("ignore-suspicious", path, "ignore-suspicious");
        }

        /// <summary>
        /// Small one-shot request over the existing scan pipe; returns the first
        /// reply line of the expected type.
        /// </summary>
        private string SuspiciousAction(string op, string path, string replyType)
        {
            // An empty path is rejected before any pipe is opened.
            if (string.IsNullOrEmpty(path))
                return "{\"ok\":false,\"status\":\"no-path\"}";
            try
            {
                using (var pipe = new NamedPipeClientStream(".", ScanPipeName, PipeDirection.InOut))
                {
                    // Connect throws a TimeoutException if no server accepts within 8 seconds; the
                    // catch below turns its message into the status field.
                    pipe.Connect(8000);
                    using (var reader = new StreamReader(pipe, Encoding.UTF8))
                    using (var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true })
                    {
                        // Only the path is escaped; op is inserted as-is, so callers pass fixed
                        // literals.
                        writer.WriteLine("{\"op\":\"" + op + "\",\"path\":" + JsonStr(path) + "}");
                        string line;
                        // Reply lines of other types are read and dropped until one carries the
                        // expected type.
                        while ((line = reader.ReadLine()) != null)
                        {
                            // The match is a plain substring test on "type":"<replyType>" with no
                            // space after the colon, so the server's reply must be serialized in
                            // exactly that form.
                            if (line.IndexOf("\"type\":\"" + replyType + "\"", StringComparison.Ordinal) >= 0)
                                return line;
                        }
                        // Reached when the server closes the pipe before sending a reply of the
                        // expected type.
                        return "{\"ok\":false,\"status\":\"no-response\"}";
                    }
                }
            }
            catch (Exception ex) { return "{\"ok\":false,\"status\":" + JsonStr(ex.Message) + "}"; }
        }

        /// <summary>
        /// Bounded read: at most <paramref name="maxBytes"/> from the end, at most
        /// <paramref name="maxLines"/> lines.
        /// </summary>
        private static string[] ReadTailLines(string path, long maxBytes, int maxLines)
        {
            try
            {
                // FileShare.Delete as well as ReadWrite lets the reader coexist with a writer that
                // rotates or removes the log.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    long len = fs.Length;
                    // For example, a 2,097,152-byte file with maxBytes 524,288 gives start
                    // 1,572,864; a file no larger than maxBytes is read from offset 0.
                    long start = len > maxBytes ? len - maxBytes : 0;
                    fs.Seek(start, SeekOrigin.Begin);
                    using (var sr = new StreamReader(fs))
                    {
                        // Seeking into the middle of the file usually lands mid-line, so the first
                        // line read is discarded unless reading began at offset 0.
                        if (start > 0) sr.ReadLine(); // drop the (likely partial) first line
                        var all = new List<string>();
                        string l;
                        while ((l = sr.ReadLine()) != null) all.Add(l);
                        // Keeps only the last maxLines lines, preserving file order.
                        if (all.Count > maxLines) all.RemoveRange(0, all.Count - maxLines);
                        return all.ToArray();
                    }
                }
            }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Emits {time,type,msg} objects, newest first, optionally filtered to one category
        /// produced by Classify.
        /// </summary>
        public string GetLogs(string type)
        {
            var f = Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "logs", "bratelin.log");
            var items = new List<string>();
            if (File.Exists(f))
            {
                // Bounds work to the last 512 KB and at most 5000 lines, however large the log
                // grows.
                var lines = ReadTailLines(f, 512 * 1024, 5000);
                int start = Math.Max(0, lines.Length - 5000);
                for (int i = lines.Length - 1; i >= start; i--)
                {
                    var ln = lines[i];
                    // The first 19 characters are taken as the timestamp; lines shorter than 22
                    // characters cannot hold a timestamp plus a message and are skipped.
                    if (ln.Length < 22) continue;
                    var ts = ln.Substring(0, 19);
                    var rest = ln.Substring(19).TrimStart();
                    var kind = Classify(rest);
                    // A null type or "all" keeps every line; any other value must equal the
                    // category exactly.
                    if (type != null && type != "all" && kind != type) continue;
                    int b = rest.IndexOf(']');
                    // The message is the text after the first ']'. For example, "[INFO] Scan
                    // complete" becomes "Scan complete". If ']' is missing, first, or last, the
                    // whole remainder is kept.
                    var msg = (b > 0 && b < rest.Length - 1) ? rest.Substring(b + 1).Trim() : rest;
                    items.Add("{\"time\":" + JsonStr(ts) + ",\"type\":" + JsonStr(kind) + ",\"msg\":" + JsonStr(msg) + "}");
                }
            }
            return "[" + string.Join(",", items) + "]";
        }

        private static string Classify(string body)
        {
            // Matching is case-insensitive substring search, and the groups are tested in order,
            // so the first matching group wins. For example, a line containing both "quarantin"
            // and "scanning" is "realtime".
            var b = body.ToLowerInvariant();
            if (b.Contains("[threat]") || b.Contains("[remediate]") || b.Contains("remediation cleaned") || b.Contains("[killed]") || b.Contains("[proc]") || b.Contains("[dedup]") ||
                b.Contains("in-memory") || b.Contains("quarantin") || b.Contains("amsi") || b.Contains("suspicious") ||
                b.Contains("file guard") || b.Contains("process guard") || b.Contains("script guard") || b.Contains("real-time protection"))
                return "realtime";
            if (b.Contains("on-demand scan") || b.Contains("scan complete") || b.Contains("scanning") || b.Contains("first-run scan"))
                return "scan";
            if (b.Contains("database updated") || b.Contains("signature update") || b.Contains("db version") || b.Contains("vdb "))
                return "update";
            if (b.Contains("exclusion") || b.Contains("watched") || b.Contains("whitelist") || b.Contains("settings") || b.Contains(" enabled") || b.Contains(" disabled"))
                return "event";
            // Lines matching no keyword are also reported as "event".
            return "event";
        }

        private static string JsonStr(string s)
        {
            // Null becomes the bare JSON literal null, unlike CureJ, which returns an empty quoted
            // string.
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    // Only the five characters above are escaped; every other character, including
                    // other control characters, is copied unchanged.
                    default: sb.Append(c); break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// Produces a JSON array of strings, each escaped by JsonStr, so a null item becomes null
        /// and an empty list becomes [].
        /// </summary>
        private static string JsonArr(List<string> items)
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(JsonStr(items[i]));
            }
            return sb.Append(']').ToString();
        }

        /// <summary>Tiny JSON string-array parser (we only ever receive ["a","b"]).</summary>
        private static List<string> ParseJsonStringArray(string json)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(json)) return list;
            int i = 0;
            while (i < json.Length)
            {
                // Brackets, commas and whitespace outside quotes are skipped by jumping to the
                // next quote character.
                int open = json.IndexOf('"', i);
                if (open < 0) break;
                var sb = new StringBuilder();
                int j = open + 1;
                while (j < json.Length)
                {
                    char ch = json[j];
                    // A backslash takes the following character literally, so \" yields a quote
                    // and \\ a backslash, but \n yields the letter n. For example, ["a","b\"c"]
                    // parses to a and b"c.
                    if (ch == '\\' && j + 1 < json.Length) { sb.Append(json[++j]); }
                    else if (ch == '"') break;
                    else sb.Append(ch);
                    j++;
                }
                // An unterminated final string is still added, with everything up to the end of
                // the input.
                list.Add(sb.ToString());
                // Resumes the search just past the closing quote.
                i = j + 1;
            }
            return list;
        }

        public string CureQuickPaths()
        {
            string profile = "";
            // If the profile lookup throws, profile stays empty and the Downloads entry resolves
            // to a relative path.
            try { profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch { }
            var items = new List<string[]>();
            // Only folders that actually exist are listed, in the fixed order Downloads, Desktop,
            // Documents, Temp; each lookup is wrapped separately so one failure does not drop the
            // others.
            void Add(string label, string path)
            {
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path)) items.Add(new[] { label, path });
            }
            try { Add("Downloads", Path.Combine(profile, "Downloads")); } catch { }
            try { Add("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); } catch { }
            try { Add("Documents", Environment.GetFolderPath(Environment.SpecialFolder.Personal)); } catch { }
            // GetTempPath ends with a separator, which is removed so the path matches the other
            // entries.
            try { Add("Temp", Path.GetTempPath().TrimEnd('\\')); } catch { }
            // Output has the form {"quick":[{"label":"Desktop","path":"..."}]}, with an empty
            // array when no folder exists.
            var sb = new StringBuilder("{\"quick\":[");
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append("{\"label\":").Append(CureJ(items[i][0])).Append(",\"path\":").Append(CureJ(items[i][1])).Append('}');
            }
            return sb.Append("]}").ToString();
        }

        public string CureScanTargets(string joined)
        {
            // joined is a '|'-separated list of paths chosen in the UI.
            if (string.IsNullOrEmpty(joined))
                return "{\"ok\":false,\"err\":\"no targets\"}";
            if (!CureHelperPresent())
                return "{\"ok\":false,\"err\":\"cure engine not installed\"}";
            var targets = joined.Split('|');
            // The scan runs on a background thread, so this call returns {"ok":true} at once and
            // findings, progress and completion arrive as pushed cfind, cprog and cdone messages.
            new Thread(() =>
            {
                try
                {
                    var dir = AppDomain.CurrentDomain.BaseDirectory ?? "";
                    var exe = Path.Combine(dir, "CureCheck.exe");
                    var args = new StringBuilder("--stream");
                    foreach (var t in targets)
                    {
                        // Blank entries are dropped and each path is quoted as one argument.
                        if (!string.IsNullOrWhiteSpace(t)) args.Append(' ').Append(QuoteArg(t.Trim()));
                    }
                    var psi = new ProcessStartInfo(exe, args.ToString())
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        WorkingDirectory = dir
                    };
                    CureLog("stream-scan START " + joined);
                    using (var proc = Process.Start(psi))
                    {
                        // Stored so that CureStopScan can kill the running scan from another call.
                        _cureScanProc = proc;
                        try
                        {
                            if (proc != null)
                            {
                                // Standard error is drained asynchronously with an empty handler,
                                // so the child cannot stall on a full stderr pipe while this
                                // thread reads stdout line by line.
                                proc.ErrorDataReceived += (s, e) => { };
                                proc.BeginErrorReadLine();
                            }
                        }
                        catch { }
                        string line;
                        // Reads until the child closes stdout, which happens on normal exit or
                        // when CureStopScan kills it.
                        while (proc != null && (line = proc.StandardOutput.ReadLine()) != null)
                        {
                            if (line.StartsWith("SFIND|"))
                            {
                                var parts = line.Split('|');
                                // A finding needs at least five '|' fields: verdict in field 2,
                                // name in field 3, path in field 4. Field 1 is not used.
                                if (parts.Length >= 5)
                                {
                                    var verdict = parts[2];
                                    var name = parts[3];
                                    var found = parts[4];
                                    CureLog("found " + verdict + " " + name + " -> " + found);
                                    CurePush("{\"type\":\"cfind\",\"path\":" + CureJ(found) + ",\"name\":" + CureJ(name) + ",\"verdict\":" + CureJ(verdict) + "}");
                                }
                            }
                            else if (line.StartsWith("SPROG|"))
                            {
                                // The text after the six-character "SPROG|" prefix is the count;
                                // SafeNum turns anything non-numeric into 0 so the JSON stays
                                // valid.
                                CurePush("{\"type\":\"cprog\",\"scanned\":" + SafeNum(line.Substring(6)) + "}");
                            }
                            else if (line.StartsWith("SDONE|"))
                            {
                                var parts = line.Split('|');
                                // Missing scanned or found fields default to 0.
                                CurePush("{\"type\":\"cdone\",\"scanned\":" + SafeNum(parts.Length > 1 ? parts[1] : "0") + ",\"found\":" + SafeNum(parts.Length > 2 ? parts[2] : "0") + "}");
                            }
                        }
                        // Gives the child up to 3 seconds to exit after its output ends, before
                        // the process object is disposed.
                        try { proc.WaitForExit(3000); } catch { }
                    }
                }
                catch (Exception ex)
                {
                    CureLog("stream-scan ERROR " + ex.Message);
                    // A cdone is still pushed on failure so the UI can leave its scanning state.
                    CurePush("{\"type\":\"cdone\",\"scanned\":0,\"found\":0}");
                }
                // Cleared after the run, so a later stop request has nothing to kill.
                _cureScanProc = null;
                CureLog("stream-scan END");
            }) { IsBackground = true }.Start();
            return "{\"ok\":true}";
        }

        public string CureStopScan()
        {
            try
            {
                var proc = _cureScanProc;
                // Killing the child closes its stdout, which ends the read loop in the scan
                // thread. Errors are ignored, and the reply is always ok.
                if (proc != null && !proc.HasExited) proc.Kill();
            }
            catch { }
            return "{\"ok\":true}";
        }

        public string CureCaptureExpiro(string path)
        {
            // The tool, and the file it is given, are checked synchronously so missing pieces are
            // reported immediately instead of through a push.
            if (string.IsNullOrEmpty(path))
                return "{\"ok\":false,\"err\":\"no file\"}";
            var dir = AppDomain.CurrentDomain.BaseDirectory ?? "";
            var exe = Path.Combine(dir, "ExpiroDump.exe");
            if (!File.Exists(exe))
                return "{\"ok\":false,\"err\":\"capture tool not installed\"}";
            if (!File.Exists(path))
                return "{\"ok\":false,\"err\":\"file missing\"}";
            new Thread(() =>
            {
                try
                {
                    // A running state is pushed before the capture starts; the done or error state
                    // follows from the same thread.
                    CurePush("{\"type\":\"ccap\",\"state\":\"running\"}");
                    CureLog("capture START " + path);
                    var psi = new ProcessStartInfo(exe, "\"" + path + "\" --yes-run-live-malware --maxms 6000")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        WorkingDirectory = dir
                    };
                    string lastLine = "";
                    // Waits up to 90 seconds. A timeout makes RunCapture return null, which
                    // becomes empty output here.
                    var lines = (RunCapture(psi, 90000) ?? "").Replace("\r", "").Split('\n');
                    // Keeps only the last non-blank output line, for the log entry.
                    for (int i = lines.Length - 1; i >= 0 && lastLine == ""; i--)
                    {
                        if (lines[i].Trim().Length > 0) lastLine = lines[i].Trim();
                    }
                    var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent", "logs");
                    // Success is judged only by whether expiro-dump.bin exists in the logs folder,
                    // not by the tool's exit code or output.
                    bool dumped = File.Exists(Path.Combine(logDir, "expiro-dump.bin"));
                    CureLog("capture END " + path + " :: " + lastLine + (dumped ? " [dump written]" : " [NO dump]"));
                    CurePush("{\"type\":\"ccap\",\"state\":\"done\",\"ok\":" + (dumped ? "true" : "false") + "}");
                }
                catch (Exception ex)
                {
                    CureLog("capture ERROR " + path + " " + ex.Message);
                    CurePush("{\"type\":\"ccap\",\"state\":\"error\",\"err\":" + CureJ(ex.Message) + "}");
                }
            }) { IsBackground = true }.Start();
            return "{\"ok\":true}";
        }

        public string CureAnalyzeTargets(string joined)
        {
            if (string.IsNullOrEmpty(joined))
                return "{\"ok\":false,\"err\":\"no targets\"}";
            // Reports a missing analyzer at once, before any thread starts.
            if (!CureAnalyzePresent())
                return "{\"ok\":false,\"err\":\"analyzer not installed (ExpiroTrace.exe)\"}";
            var targets = joined.Split('|');
            new Thread(() =>
            {
                try
                {
                    var dir = AppDomain.CurrentDomain.BaseDirectory ?? "";
                    var exe = Path.Combine(dir, "ExpiroTrace.exe");
                    // Every target is passed with the fixed option "--bytes 128".
                    var args = new StringBuilder("--bytes 128");
                    foreach (var t in targets)
                    {
                        if (!string.IsNullOrWhiteSpace(t)) args.Append(' ').Append(QuoteArg(t.Trim()));
                    }
                    var psi = new ProcessStartInfo(exe, args.ToString())
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        WorkingDirectory = dir
                    };
                    CurePush("{\"type\":\"ctrace\",\"state\":\"running\"}");
                    // Allows up to 120 seconds for the trace; a timeout yields empty output and a
                    // file count of 0.
                    var output = RunCapture(psi, 120000) ?? "";
                    int files = 0;
                    // The count follows the last "Files traced:" label, whose length is 13. For
                    // example, "Files traced:  3\r\n" skips the spaces, collects "3", stops at
                    // '\r', and gives 3.
                    int at = output.LastIndexOf("Files traced:", StringComparison.OrdinalIgnoreCase);
                    if (at >= 0)
                    {
                        var digits = new StringBuilder();
                        for (int i = at + 13; i < output.Length; i++)
                        {
                            char ch = output[i];
                            if (ch == ' ')
                            {
                                if (digits.Length != 0) break;
                            }
                            else
                            {
                                if (ch < '0' || ch > '9') break;
                                digits.Append(ch);
                            }
                        }
                        // If no digits were collected, TryParse fails and sets files to 0.
                        int.TryParse(digits.ToString(), out files);
                    }
                    // The full tool output goes into cure-scan.log as one raw block between marker
                    // lines; only the count is pushed to the UI.
                    CureLogRaw("==================== DEEP ANALYZE (read-only PE trace) ====================\r\nTargets: " + joined + "\r\n" + output.Trim() + "\r\n==================== END DEEP ANALYZE ====================");
                    CureLog("deep-analyze wrote PE trace to cure-scan.log (files traced=" + files + ")");
                    CurePush("{\"type\":\"ctrace\",\"state\":\"done\",\"files\":" + files + "}");
                }
                catch (Exception ex)
                {
                    CureLog("deep-analyze ERROR " + ex.Message);
                    CurePush("{\"type\":\"ctrace\",\"state\":\"error\",\"err\":" + CureJ(ex.Message) + "}");
                }
            }) { IsBackground = true }.Start();
            return "{\"ok\":true}";
        }

        private static bool CureAnalyzePresent()
        {
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "ExpiroTrace.exe"));
        }

        public string CureFileNow(string path)
        {
            try
            {
                // The checks run in order: file present, helper tools present, protected location.
                // A failure returns a status before any backup or change is made.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return "{\"status\":\"failed\",\"reason\":\"nofile\"}";
                if (!CureHelperPresent())
                    return "{\"status\":\"failed\",\"reason\":\"engine-missing\"}";
                if (CureIsProtected(path))
                {
                    CureLog("cure SKIP (protected system file) " + path);
                    return "{\"status\":\"protected\"}";
                }
                // A null backup does not stop the cure; it only makes undo report false.
                string backup = CureBackup(path);
                // CureRun returns null when the tool is missing, times out or throws, and
                // CureVerdict turns that into "error".
                string r = CureRun("cure", path);
                string verdict = CureVerdict(r);
                string name = CureNameOf(r);
                string status;
                // If the file is gone after the cure it is "removed", whatever the verdict said.
                // Otherwise a "cured" or "clean" verdict is confirmed by a second scan. For
                // example, cure says "cured" but the rescan does not say "clean", so the status is
                // "failed" and the file stays as the tool left it.
                if (!File.Exists(path)) status = "removed";
                else if (verdict == "cured" || verdict == "clean")
                    status = CureVerdict(CureRun("scan", path)) == "clean" ? "repaired" : "failed";
                else status = "failed";
                CureLog("cure " + path + " -> " + status + " (cure=" + verdict + ") " + name + (backup != null ? " [backup]" : ""));
                return "{\"status\":" + CureJ(status) + ",\"name\":" + CureJ(name) + ",\"verdict\":" + CureJ(verdict) + ",\"undo\":" + (backup != null ? "true" : "false") + "}";
            }
            catch (Exception ex)
            {
                CureLog("cure ERROR " + path + " " + ex.Message);
                return "{\"status\":\"failed\",\"reason\":" + CureJ(ex.Message) + "}";
            }
        }

        public string CureExpiroTry(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return "{\"status\":\"failed\",\"reason\":\"nofile\"}";
                if (!CureHelperPresent())
                    return "{\"status\":\"failed\",\"reason\":\"engine-missing\"}";
                if (CureIsProtected(path))
                {
                    CureLog("expiro-try SKIP (protected system file) " + path);
                    return "{\"status\":\"protected\"}";
                }
                string backup = CureBackup(path);
                // The tool's verdict is only logged; the outcome is decided by the CureCheck
                // rescan below.
                string verdict = CureVerdict(CureRun("cure", path));
                string status;
                if (!File.Exists(path)) status = "removed";
                else if (!ExpiroStillDetected(path)) status = "repaired";
                else
                {
                    try
                    {
                        // When the cure did not clear the detection, the backup is copied back
                        // over the file so the attempt leaves the original bytes; a failed copy is
                        // ignored.
                        if (backup != null && File.Exists(backup)) File.Copy(backup, path, true);
                    }
                    catch { }
                    status = "engine-cant-cure";
                }
                CureLog("expiro-try " + path + " -> " + status + " (engine=" + verdict + ")" + (backup != null ? " [backup]" : ""));
                // Undo is offered only when the file was changed or deleted and a backup exists.
                bool undo = (status == "repaired" || status == "removed") && backup != null;
                return "{\"status\":" + CureJ(status) + ",\"undo\":" + (undo ? "true" : "false") + "}";
            }
            catch (Exception ex)
            {
                CureLog("expiro-try ERROR " + path + " " + ex.Message);
                return "{\"status\":\"failed\",\"reason\":" + CureJ(ex.Message) + "}";
            }
        }

        private static bool ExpiroStillDetected(string path)
        {
            try
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory ?? "";
                var exe = Path.Combine(dir, "CureCheck.exe");
                // Without CureCheck.exe, or on a timeout or exception, this returns true, so the
                // caller restores the original rather than reporting "repaired".
                if (!File.Exists(exe)) return true;
                var psi = new ProcessStartInfo(exe, "--stream \"" + path + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = dir
                };
                var output = RunCapture(psi, 30000);
                if (output == null) return true;
                // Any output containing "|expiro|" between field separators, in any letter case,
                // counts as still detected.
                return output.IndexOf("|expiro|", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return true; }
        }

        public string CureQuarantineNow(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return "{\"status\":\"failed\",\"reason\":\"nofile\"}";
                if (CureIsProtected(path))
                {
                    CureLog("quarantine SKIP (protected system file) " + path);
                    return "{\"status\":\"protected\"}";
                }
                // Unlike the cure paths, quarantine refuses to proceed without a backup, because
                // the original is deleted next.
                if (CureBackup(path) == null)
                    return "{\"status\":\"failed\",\"reason\":\"backup-failed\"}";
                try
                {
                    var attrs = File.GetAttributes(path);
                    // Clears the read-only attribute so File.Delete does not fail with an access
                    // error.
                    if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
                }
                catch { }
                // Quarantine here means deletion; the only copy left is the backup recorded by
                // CureBackup, which CureUndo can restore.
                File.Delete(path);
                CureLog("quarantine " + path + " -> quarantined [backup]");
                return "{\"status\":\"quarantined\",\"undo\":true}";
            }
            catch (Exception ex)
            {
                CureLog("quarantine ERROR " + path + " " + ex.Message);
                return "{\"status\":\"failed\",\"reason\":" + CureJ(ex.Message) + "}";
            }
        }

        public string CureUndo(string path)
        {
            try
            {
                string backup;
                // The lock guards _cureBackups against concurrent writes from CureBackup. The key
                // is the path string exactly as passed to the cure call, so a different spelling
                // of the same file finds no backup.
                lock (_cureBackups)
                {
                    if (!_cureBackups.TryGetValue(path, out backup))
                        return "{\"ok\":false,\"err\":\"no backup\"}";
                }
                if (string.IsNullOrEmpty(backup) || !File.Exists(backup))
                    return "{\"ok\":false,\"err\":\"backup gone\"}";
                try
                {
                    // A read-only original would make the overwriting copy fail, so the attribute
                    // is cleared first.
                    if (File.Exists(path))
                    {
                        var attrs = File.GetAttributes(path);
                        if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
                    }
                }
                catch { }
                // The backup entry is not removed, so undo can be repeated and still restores the
                // same copy.
                File.Copy(backup, path, true);
                CureLog("undo " + path + " (restored original)");
                return "{\"ok\":true}";
            }
            catch (Exception ex) { return "{\"ok\":false,\"err\":" + CureJ(ex.Message) + "}"; }
        }

        private void CurePush(string json)
        {
            // Does nothing when _post is null, and swallows exceptions so a failed push cannot end
            // a background worker thread.
            try { _post?.Invoke(json); }
            catch { }
        }

        /// <summary>
        /// All three helper files must be present in the application directory; any one missing
        /// counts as not installed.
        /// </summary>
        private static bool CureHelperPresent()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory ?? "";
            return File.Exists(Path.Combine(dir, "TQCure32.exe"))
                && File.Exists(Path.Combine(dir, "curescanner.dll"))
                && File.Exists(Path.Combine(dir, "CureCheck.exe"));
        }

        private static bool CureIsProtected(string path)
        {
            try
            {
                // The lowercased full path is compared against four folders under the Windows
                // directory. For example, C:\Windows\System32\x.dll is protected, while
                // C:\Windows\Temp\x.exe is not.
                var full = Path.GetFullPath(path).ToLowerInvariant();
                var win = (Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? "c:\\windows").ToLowerInvariant();
                return full.StartsWith(win + "\\system32\\") || full.StartsWith(win + "\\syswow64\\")
                    || full.StartsWith(win + "\\winsxs\\") || full.StartsWith(win + "\\servicing\\");
            }
            catch { return false; }
        }

        /// <returns>Path of the backup copy (for Undo), or null.</returns>
        private static string CureBackup(string file)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent", "cure-tool-backup");
                Directory.CreateDirectory(dir);
                // A new GUID prefix per call keeps same-named files from different folders, and
                // repeated backups of one file, from overwriting each other.
                var backup = Path.Combine(dir, Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(file));
                File.Copy(file, backup, true);
                // Maps the original path to its newest backup; an earlier backup of the same path
                // is no longer reachable through CureUndo.
                lock (_cureBackups) { _cureBackups[file] = backup; }
                return backup;
            }
            catch { return null; }
        }

        private static string CureRun(string verb, string file)
        {
            try
            {
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "TQCure32.exe");
                if (!File.Exists(exe)) return null;
                // The output is expected in the form TQCURE|...|verdict|name, which CureVerdict
                // and CureNameOf parse. A missing tool, a 30-second timeout or an exception gives
                // null.
                return RunCapture(new ProcessStartInfo(exe, verb + " \"" + file + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }, 30000);
            }
            catch { return null; }
        }

        private static string RunCapture(ProcessStartInfo psi, int timeoutMs)
        {
            using (var proc = Process.Start(psi))
            {
                if (proc == null) return null;
                // Both streams are read asynchronously before waiting, so a child that fills
                // either pipe cannot deadlock WaitForExit.
                var stdout = proc.StandardOutput.ReadToEndAsync();
                var stderr = proc.StandardError.ReadToEndAsync();
                // On timeout the child is killed and null is returned, which callers treat as an
                // error or as still detected.
                if (!proc.WaitForExit(timeoutMs))
                {
                    try { proc.Kill(); } catch { }
                    return null;
                }
                // Standard error is given a moment to finish and then discarded; only stdout is
                // returned, trimmed.
                try { stderr.Wait(1000); } catch { }
                try { return (stdout.Result ?? "").Trim(); }
                catch { return ""; }
            }
        }

        private static string CureVerdict(string line)
        {
            if (string.IsNullOrEmpty(line)) return "error";
            var parts = line.Split('|');
            // Requires the literal first field TQCURE and at least three fields. For example,
            // "TQCURE|x|cured|Name" gives "cured"; anything else gives "error".
            if (parts.Length < 3 || parts[0] != "TQCURE") return "error";
            return parts[2];
        }

        private static string CureNameOf(string line)
        {
            if (!string.IsNullOrEmpty(line))
            {
                var parts = line.Split('|');
                // Unlike CureVerdict, this does not check the TQCURE prefix and only needs four
                // fields.
                if (parts.Length >= 4) return parts[3];
            }
            return "";
        }

        private static string SafeNum(string s)
        {
            int n;
            // Re-formats the parsed number so only a plain integer reaches the JSON. For example,
            // " 042 " gives "42" and "abc" gives "0".
            if (!int.TryParse((s ?? "").Trim(), out n)) return "0";
            return n.ToString();
        }

        /// <summary>Quotes a path as a single command-line argument.</summary>
        private static string QuoteArg(string s)
        {
            // Embedded quotes are removed, and trailing backslashes are doubled so they do not
            // escape the closing quote under Windows argument parsing. For example, C:\dir\
            // becomes "C:\dir\\".
            s = s.Replace("\"", "");
            int trailing = s.Length - s.TrimEnd('\\').Length;
            return "\"" + s + new string('\\', trailing) + "\"";
        }

        /// <summary>Appends a timestamped line to ProgramData\EAgent\logs\cure-scan.log.</summary>
        private static void CureLog(string msg)
        {
            // Uses a local-time timestamp; any I/O failure is ignored so logging can never break a
            // cure action.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "cure-scan.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [cure-tool] " + msg + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Writes one timestamped BEGIN TRACE header, then the block as-is, without a per-line
        /// prefix.
        /// </summary>
        private static void CureLogRaw(string block)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent", "logs");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "cure-scan.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [cure-tool] BEGIN TRACE\r\n" + block + "\r\n", Encoding.UTF8);
            }
            catch { }
        }

        private static string CureJ(string s)
        {
            // Null becomes an empty quoted string, so fields built with CureJ are always strings.
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (var c in s)
            {
                if (c == '"' || c == '\\') { sb.Append('\\'); sb.Append(c); }
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        public void OpenWindowsSecurityTamper()
        {
            try
            {
                // The windowsdefender: URI is handed to the shell, which opens the matching
                // Windows Security page; after that, whichever of the two wizard windows is open
                // is minimized.
                Process.Start(new ProcessStartInfo("windowsdefender://threatsettings/") { UseShellExecute = true });
                HardenWizardWindow.Current?.MinimizeForExternalOp();
                DefenderControlWindow.Current?.MinimizeForExternalOp();
            }
            catch (Exception ex) { throw new InvalidOperationException("Could not launch Windows Security: " + ex.Message); }
        }

        public void CloseHardenWizard()
        {
            // Both calls do nothing when the wizard window is not open, and errors are swallowed.
            try { HardenWizardWindow.Current?.CloseFromScript(); }
            catch { }
        }
        public void MinimizeHardenWizard()
        {
            try { HardenWizardWindow.Current?.MinimizeForExternalOp(); }
            catch { }
        }

        public async Task<string> GetDefenderState()
        {
            // The pipe request is tried first with a 15-second limit; an empty result falls back
            // to reading the state locally through DefenderState.
            var sipeC = await DefenderPipe("defender-state", "defender-state.json", 15000);
            if (!string.IsNullOrEmpty(sipeC)) return sipeC;
            try { return DefenderState.ToJson(DefenderState.Read()); }
            catch (Exception ex) { return "{\"error\":\"" + EscapeJson(ex.Message) + "\"}"; }
        }

        private async Task<string> DefenderPipe(string op, string resultFileName, int timeoutMs)
        {
            // Runs on the thread pool, because the polling below blocks with Thread.Sleep.
            return await Task.Run(() =>
            {
                var resultPath = Path.Combine(ProgramDataDir(), resultFileName);
                // A stale result file is deleted first, so only a file written after this request
                // can be returned.
                try { if (File.Exists(resultPath)) File.Delete(resultPath); } catch { }
                // A failed request is ignored, and polling still runs until the timeout.
                try { UpgradePipe(op, op); } catch { }
                var start = Environment.TickCount;
                // The file is checked every 200 ms until timeoutMs has passed on
                // Environment.TickCount; 15000 ms allows about 75 checks.
                while (Environment.TickCount - start < timeoutMs)
                {
                    try
                    {
                        if (File.Exists(resultPath))
                        {
                            using (var fs = new FileStream(resultPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            using (var r = new StreamReader(fs, Encoding.UTF8))
                            {
                                var c = r.ReadToEnd();
                                // A file that exists but is still empty or whitespace is ignored,
                                // and the next poll tries again.
                                if (!string.IsNullOrWhiteSpace(c)) return c;
                            }
                        }
                    }
                    catch { }
                    Thread.Sleep(200);
                }
                // An empty string on timeout tells the caller to use its fallback.
                return "";
            });
        }
    }
}
