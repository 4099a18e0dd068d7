/*
 * Hosts the canary-paths page in a centred window, and tails the engine's quarantine log so that
 * the tray reacts to what the engine writes there. DetectionWatcher.Start first loads the
 * persisted seen-keys and restores the saved byte offset. It then lets both a FileSystemWatcher
 * and a 2-second timer call ReadNew. ReadNew runs under one lock and reads from the offset to the
 * end of the log. It sorts each line by its "type" marker, deduplicates most kinds through the
 * seen-keys set and its file, raises the matching event, and then saves the new offset. Extract
 * pulls string values out of each line without a JSON parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrateLin.Tray
{
    /// <summary>
    /// Canary honeypot paths window (500×460, centred on the work area).
    /// Hosts canary-paths.htm and closes itself on the "close" bridge so HTML can dismiss it.
    /// </summary>
    public sealed class CanaryPathsWindow : Window
    {
        private readonly SciterView _view;

        public CanaryPathsWindow(RtBridge bridge)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode  = ResizeMode.CanResize;
            Background  = Brushes.White;
            ShowInTaskbar = true;
            Topmost     = false;
            Width  = 500; Height = 460;
            MinWidth = 420; MinHeight = 360;
            Title  = App.ProdName() + " · Canary honeypots";

            // The view loads the page and talks to the same bridge whose close hook is set next.
            _view = new SciterView("canary-paths.htm", bridge);
            Content = _view;

            // The bridge hook may be called off the UI thread, so Dispatcher.Invoke runs Close on
            // the window's own thread. Assigning the hook replaces whatever was set before, so the
            // page can only close the most recently built window.
            bridge.OnCloseCanaryPaths = () => Dispatcher.Invoke(() =>
            {
                try { Close(); } catch { }
            });

            Loaded += (s, e) =>
            {
                // The page is dark only when the saved theme is "carbon". Any failure while
                // loading settings keeps the default theme.
                try { _view.SetTheme(BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"); } catch { }
                // Centres the window on the work area. For example, a 1920×1040 work area at 0,0
                // gives Left 710 and Top 290. Math.Max pins an oversized window to the left or top
                // edge instead of pushing it off-screen.
                Rect wa = SystemParameters.WorkArea;
                Left = wa.Left + Math.Max(0, (wa.Width  - Width)  / 2);
                Top  = wa.Top  + Math.Max(0, (wa.Height - Height) / 2);
            };
        }
    }

    /// <summary>
    /// Watches quarantine-log.txt, which the engine appends to. We tail it so
    /// real-time / on-demand detections and remediation reports show up without
    /// a separate pipe — the log IS the message bus.
    /// </summary>
    public sealed class DetectionWatcher : IDisposable
    {
        private readonly string _logPath;
        private string _seenPath;  // persistent string-key cache for the cross-process "already toasted" check
        private readonly object _lock = new object();
        /// <summary>
        /// Holds the keys of events already raised, compared case-insensitively. Start loads it
        /// from the seen file, and ReadNew extends it, appending each new key to that file as well.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _posPath;   // sidecar: last-read byte offset, survives tray restart
        /// <summary>
        /// Byte offset in the log up to which lines have been handled. It starts at end-of-file or
        /// at the saved offset.
        /// </summary>
        private long _pos;
        private FileSystemWatcher _fsw;
        /// <summary>
        /// Polling backstop that calls ReadNew even when the file watcher misses a change.
        /// </summary>
        private System.Threading.Timer _poll;
        /// Cap the persistent seen-keys file. Above SeenTrimAtLines we keep only the
        /// trailing SeenKeepAfterTrim lines on next open.
        private const int SeenTrimAtLines  = 50000;
        private const int SeenKeepAfterTrim = 20000;

        /// <summary>
        /// Arguments are malware, original path, source, status, id, killed (null when absent),
        /// category and preview.
        /// </summary>
        public event Action<string, string, string, string, string, string, string, string> Threat;
        /// <summary>
        /// Arguments are the original path and the remediation text.
        /// </summary>
        public event Action<string, string> Remediation;
        /// <summary>
        /// Arguments are count, breakdown, mode and a window handle, which is zero when the handle
        /// is absent or unparsable.
        /// </summary>
        public event Action<int, string, string, IntPtr> ScanComplete;
        /// <summary>
        /// Arguments are count, breakdown and the reboot flag.
        /// </summary>
        public event Action<int, string, bool> ThreatsNeutralized;
        public event Action<int> QuarantineCleared;
        public event Action<string> ScanStart;
        public event Action<string, string> UsbScanOpen;
        public event Action<string, string> UsbAskPrompt;
        /// <summary>
        /// Arguments are eventTimeUtc, image, reason, trigger and hintPath.
        /// </summary>
        public event Action<string, string, string, string, string> RansomBlocked;
        /// <summary>Fired when an <c>open-canary-paths</c> line lands in the log, so the
        /// tray can open (or focus) the canary-paths window.</summary>
        public event Action OpenCanaryPaths;
        /// <summary>
        /// Arguments are category, host, process and killed.
        /// </summary>
        public event Action<string, string, string, string> WebBlock;

        public DetectionWatcher(string logPath) { _logPath = logPath; }

        public void Start()
        {
            string dir = Path.GetDirectoryName(_logPath);
            // Created up front so the FileSystemWatcher below has an existing directory to watch.
            Directory.CreateDirectory(dir);
            _seenPath = Path.Combine(dir, ".tray-seen.txt");
            // The seen-set must be filled before any read, so that events already raised in an
            // earlier run are not raised again.
            LoadSeenCache();
            // The default start is the current end of the log, so without a usable saved offset
            // older lines are never replayed.
            long initial = File.Exists(_logPath) ? new FileInfo(_logPath).Length : 0L;
            _pos = initial;
            // Resume position across tray restarts: without this, restarting the tray
            // would seek past everything that landed while it was gone.
            _posPath = Path.Combine(dir, ".tray-detpos.txt");
            try
            {
                long saved;
                // A saved offset beyond the current length means the log was shortened or
                // replaced, so it is ignored. For example, a saved 9000 against a 4000-byte log
                // leaves _pos at 4000.
                if (File.Exists(_posPath) && long.TryParse(File.ReadAllText(_posPath).Trim(), out saved)
                    && saved >= 0 && saved <= initial)
                {
                    _pos = saved;
                }
            }
            catch { /* fall back to EOF */ }

            _fsw = new FileSystemWatcher(dir, Path.GetFileName(_logPath))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
            };
            // Both handlers and the timer funnel into ReadNew. _lock makes overlapping calls run
            // one after another, and a call that finds nothing new returns at once.
            _fsw.Changed += (s, e) => ReadNew();
            _fsw.Created += (s, e) => ReadNew();
            _fsw.EnableRaisingEvents = true;
            // The first tick comes after 1.5 s, then one every 2 s.
            _poll = new System.Threading.Timer(_ => ReadNew(), null, 1500, 2000);
        }

        /// <summary>
        /// Events are raised synchronously on the calling file-watcher or timer thread, while _lock
        /// is held. Handlers therefore run there rather than on the UI thread, and a slow handler
        /// delays every later read.
        /// </summary>
        private void ReadNew()
        {
            lock (_lock)
            {
                try
                {
                    if (!File.Exists(_logPath)) return;
                    long len = new FileInfo(_logPath).Length;
                    // A log shorter than the cursor was truncated or recreated, so reading
                    // restarts from its beginning.
                    if (len < _pos) _pos = 0;
                    if (len == _pos) return;
                    // The share flags let the engine keep the log open for writing, and even
                    // delete or rename it, while this read runs.
                    using (FileStream fs = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        fs.Seek(_pos, SeekOrigin.Begin);
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                // Each branch matches the literal "type":"..." text with no
                                // whitespace, and the first matching test wins. A line with no
                                // known type falls through to the final else and is treated as a
                                // detection.
                                if (line.IndexOf("\"type\":\"remediation\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    string rem = Extract(line, "rem");
                                    // Remediation lines without rem text are dropped. Those with
                                    // it are not deduplicated.
                                    if (string.IsNullOrEmpty(rem)) continue;
                                    var rAct = Remediation;
                                    if (rAct != null) rAct(Extract(line, "original") ?? "", rem);
                                }
                                else if (line.IndexOf("\"type\":\"scan-start\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    var sAct = ScanStart;
                                    if (sAct != null) sAct(Extract(line, "mode") ?? "");
                                }
                                else if (line.IndexOf("\"type\":\"usb-scan-open\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    var uAct = UsbScanOpen;
                                    if (uAct != null) uAct(Extract(line, "root") ?? "", Extract(line, "label") ?? "");
                                }
                                else if (line.IndexOf("\"type\":\"usb-ask\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    var qAct = UsbAskPrompt;
                                    if (qAct != null) qAct(Extract(line, "root") ?? "", Extract(line, "label") ?? "");
                                }
                                else if (line.IndexOf("\"type\":\"web-block\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    var wbAct = WebBlock;
                                    string wcat  = Extract(line, "cat")    ?? "";
                                    string whost = Extract(line, "host")   ?? "";
                                    string wproc = Extract(line, "proc")   ?? "";
                                    string wkill = Extract(line, "killed") ?? "";
                                    string wtime = Extract(line, "ts")     ?? "";
                                    // The dedup key is time plus host. The key is recorded even
                                    // when the host is empty, although no event is raised in that
                                    // case.
                                    string wkey  = "web|" + wtime + "|" + whost;
                                    if (_seen.Add(wkey))
                                    {
                                        PersistSeen(wkey);
                                        if (wbAct != null && whost.Length > 0) wbAct(wcat, whost, wproc, wkill);
                                    }
                                }
                                else if (line.IndexOf("\"type\":\"open-canary-paths\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // No dedup — every such line opens (or focuses) the window.
                                    var cAct = OpenCanaryPaths;
                                    if (cAct != null) cAct();
                                }
                                else if (line.IndexOf("\"type\":\"ransom-blocked\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // Toast-only. Dedup by eventTimeUtc.
                                    string evId = Extract(line, "eventTimeUtc") ?? "";
                                    if (_seen.Add("ransom|" + evId))
                                    {
                                        PersistSeen("ransom|" + evId);
                                        var rAct = RansomBlocked;
                                        if (rAct != null) rAct(
                                            Extract(line, "eventTimeUtc") ?? "",
                                            Extract(line, "image")        ?? "",
                                            Extract(line, "reason")       ?? "",
                                            Extract(line, "trigger")      ?? "",
                                            // hintPath may be empty when no path is known.
                                            Extract(line, "hintPath")     ?? "");
                                    }
                                }
                                else if (line.IndexOf("\"type\":\"threats-neutralized\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    var qkey = "ntneut|" + (Extract(line, "ts") ?? "");
                                    if (_seen.Add(qkey))
                                    {
                                        PersistSeen(qkey);
                                        int qcount;
                                        // An absent or non-numeric count becomes 0.
                                        if (!int.TryParse(Extract(line, "count") ?? "0", out qcount)) qcount = 0;
                                        string qbd = Extract(line, "breakdown") ?? "";
                                        // The reboot flag is found only by the exact text
                                        // "reboot":true, so any other spacing or form reads as
                                        // false.
                                        bool qrb = line.IndexOf("\"reboot\":true", StringComparison.OrdinalIgnoreCase) >= 0;
                                        var act = ThreatsNeutralized;
                                        if (act != null) act(qcount, qbd, qrb);
                                    }
                                }
                                else if (line.IndexOf("\"type\":\"quarantine-cleared\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    // Keyed on whenUtc, so a clearing already recorded, in this
                                    // run or in an earlier one, is not raised again.
                                    var qkey2 = "qcleared|" + (Extract(line, "whenUtc") ?? "");
                                    if (_seen.Add(qkey2))
                                    {
                                        PersistSeen(qkey2);
                                        int qcount2;
                                        if (!int.TryParse(Extract(line, "count") ?? "0", out qcount2)) qcount2 = 0;
                                        var act = QuarantineCleared;
                                        if (act != null) act(qcount2);
                                    }
                                }
                                else if (line.IndexOf("\"type\":\"scan-complete\"", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    var mkey = "scomplete|" + (Extract(line, "ts") ?? "");
                                    if (_seen.Add(mkey))
                                    {
                                        PersistSeen(mkey);
                                        int ccount;
                                        if (!int.TryParse(Extract(line, "count") ?? "0", out ccount)) ccount = 0;
                                        string cbreak = Extract(line, "breakdown") ?? "";
                                        string cmode = Extract(line, "mode") ?? "";
                                        long chwnd;
                                        // A failed parse leaves chwnd at 0, which gives
                                        // IntPtr.Zero.
                                        long.TryParse(Extract(line, "hwnd") ?? "0", out chwnd);
                                        var act = ScanComplete;
                                        if (act != null) act(ccount, cbreak, cmode, new IntPtr(chwnd));
                                    }
                                }
                                else
                                {
                                    string malware = Extract(line, "malware");
                                    // Lines without a malware value are not detections and are
                                    // skipped.
                                    if (malware == null) continue;
                                    // Deleted, restored, kept and log-only entries get no toast.
                                    string status = Extract(line, "status") ?? "quarantined";
                                    // Lower-cased once so the skip list below matches any casing.
                                    // A missing status counts as quarantined, so that line is
                                    // shown.
                                    string st     = status.ToLowerInvariant();
                                    if (st == "deleted" || st == "restored" || st == "keep" || st == "logged") continue;
                                    string original = Extract(line, "original") ?? "";
                                    string source   = Extract(line, "source")   ?? "realtime";
                                    string id       = Extract(line, "id")       ?? "";
                                    string killed   = Extract(line, "killed");  // null when unknown
                                    string category = Extract(line, "category") ?? "";
                                    string preview  = Extract(line, "preview")  ?? "";
                                    // With an id, the id alone is the key. Otherwise the key is
                                    // malware plus original path, e.g. malware "X" at "C:\a.exe"
                                    // gives "X|C:\a.exe".
                                    string key = !string.IsNullOrEmpty(id) ? id : malware + "|" + original;
                                    if (_seen.Add(key))
                                    {
                                        // Persist BEFORE firing the event.
                                        PersistSeen(key);
                                        var act = Threat;
                                        if (act != null) act(malware, original, source, status, id, killed, category, preview);
                                    }
                                }
                            }
                            // The cursor only advances after every line is processed, to the end
                            // the reader actually reached (lines appended during the read
                            // included, so they are not read again); an exception above leaves
                            // _pos unchanged and the same bytes are re-read on the next tick.
                            _pos = fs.Position;
                        }
                    }
                    // Persist cursor so a tray restart picks up where we left off
                    // instead of skipping events the engine wrote while we weren't watching.
                    try { if (_posPath != null) File.WriteAllText(_posPath, _pos.ToString()); }
                    catch { }
                }
                catch { }
            }
        }

        /// <summary>
        /// Finds the first case-insensitive occurrence of the key wrapped in quotes, then returns
        /// the first quoted string after the following colon. It returns null if the key, the colon
        /// or the opening quote is missing. An unterminated string yields everything up to the end
        /// of the line.
        /// </summary>
        private static string Extract(string json, string key)
        {
            string needle = "\"" + key + "\"";
            int i = json.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            int colon = json.IndexOf(':', i + needle.Length);
            if (colon < 0) return null;
            int q1 = json.IndexOf('"', colon + 1);
            if (q1 < 0) return null;
            StringBuilder sb = new StringBuilder();
            for (int k = q1 + 1; k < json.Length; k++)
            {
                char c = json[k];
                // Escapes n, t and r become control characters, and any other escaped character is
                // kept as itself. For example, \" gives " and \\ gives \.
                if (c == '\\' && k + 1 < json.Length)
                {
                    char n = json[++k];
                    sb.Append(n == 'n' ? '\n' : (n == 't' ? '\t' : (n == 'r' ? '\r' : n)));
                }
                else if (c == '"') break;
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Load the string-key seen-cache from disk into <see cref="_seen"/>.
        /// One key per line. Trims the file when it grows past SeenTrimAtLines so we
        /// don't accumulate unlimited entries.</summary>
        private void LoadSeenCache()
        {
            try
            {
                if (!File.Exists(_seenPath)) return;
                string[] all;
                // An unreadable file leaves the set empty, so events seen earlier can be raised
                // again.
                try { all = File.ReadAllLines(_seenPath); }
                catch { return; }
                // Example: with 60000 lines, skip is 40000, so the file is rewritten with only the
                // last 20000 lines and only those are loaded.
                if (all.Length > SeenTrimAtLines)
                {
                    int skip = all.Length - SeenKeepAfterTrim;
                    try { File.WriteAllLines(_seenPath, System.Linq.Enumerable.Skip(all, skip)); }
                    catch { }
                    for (int i = skip; i < all.Length; i++)
                        if (!string.IsNullOrEmpty(all[i])) _seen.Add(all[i]);
                    return;
                }
                foreach (string line in all)
                    if (!string.IsNullOrEmpty(line)) _seen.Add(line);
            }
            catch { }
        }

        /// <summary>Append one event key to the on-disk seen cache. Cheap (single
        /// line append). Must be invoked under _lock so concurrent ReadNew runs
        /// don't interleave the file content.</summary>
        private void PersistSeen(string key)
        {
            try
            {
                // Empty keys are never written, matching LoadSeenCache, which ignores empty lines.
                if (string.IsNullOrEmpty(_seenPath) || string.IsNullOrEmpty(key)) return;
                File.AppendAllText(_seenPath, key + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Stops the file watcher and the poll timer so ReadNew is no longer triggered. Nothing is
        /// written here, because ReadNew saves the offset after each read.
        /// </summary>
        public void Dispose()
        {
            try { _fsw?.Dispose(); } catch { }
            try { _poll?.Dispose(); } catch { }
        }
    }
}
