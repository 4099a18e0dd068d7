/*
 * Runs the notification-area agent for the protection engine. At startup a few command-line modes
 * (flip the real-time setting, preview a Sciter page, smoke-test toasts) finish early. Otherwise
 * it takes a per-session mutex, creates the tray icon, and wires a DetectionWatcher plus timers
 * and file pollers whose events open toasts and windows on the WPF dispatcher. It talks to the
 * service and the main UI mostly through files in the data directory: it drops flag files to
 * request work and polls JSON or log files for results and alerts. The icon, tooltip and flyout
 * recompute guard state from BrateLinSettings and the license on each refresh, and ExitApp tears
 * everything down before Shutdown.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using BrateLin.Engine;
using System.Text;

namespace BrateLin.Tray
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Created once in OnStartup after the command-line modes are handled, so it stays null in
        /// the preview and toast-test modes; most later paths dereference it with the
        /// null-forgiving operator.
        /// </summary>
        private NativeTrayIcon? _tray;
        /// <summary>
        /// Disposed in ExitApp before the icon itself, so no re-add can target a disposed icon.
        /// </summary>
        private TaskbarCreatedListener? _taskbarListener; // re-add icon after Explorer restart
        /// <summary>
        /// Tails the quarantine log and raises the detection, scan, USB, ransomware and web-block
        /// events. Every handler below marshals onto the dispatcher before touching windows.
        /// </summary>
        private DetectionWatcher? _watcher;
        /// <summary>
        /// Rooted at DataDir\quarantine and handed to every RtBridge the tray creates.
        /// </summary>
        private Quarantine? _quar;
        /// <summary>
        /// Created lazily by EnsureToast and then reused. Besides detections, it carries
        /// remediation lines and the pending-reboot reminder. Only ExitApp sets it back to null.
        /// </summary>
        private ToastWindow? _toast;
        /// <summary>
        /// Started in OnStartup with TraySelfLog as its log sink.
        /// </summary>
        private TrayHeartbeatWatchdog? _hbWatchdog;
        // Interactive ask toast for real-time detections awaiting a user decision.
        private AskWindow? _ask;
        /// <summary>
        /// Paired with _activityBridge. Both are cleared together when the window closes, so the
        /// next open builds a fresh window and bridge.
        /// </summary>
        private ActivityFullWindow? _activityFull;
        /// <summary>
        /// Each of these single-instance windows is set back to null from its own Closed handler,
        /// so the next event creates a new one instead of reusing a closed window.
        /// </summary>
        private UsbScanWindow? _usbScanWindow;
        private RansomAlertWindow? _ransomAlertWindow;
        private RansomRestoreWindow? _ransomRestoreWindow;
        private CanaryPathsWindow? _canaryPathsWindow;
        /// <summary>
        /// Raises Changed(from, to), which OnTierChanged turns into a balloon.
        /// </summary>
        private TierChangeWatcher? _tierWatcher;
        /// <summary>
        /// At most one scan-result popup is tracked. OnScanComplete, OnThreatsNeutralized and
        /// OnQuarantineCleared replace it, and OnScanStart closes it.
        /// </summary>
        private ScanCompleteToast? _scanToast;
        /// <summary>
        /// Only the --reboot-test path creates this window, in preview mode.
        /// </summary>
        private RebootPromptWindow? _reboot;
        /// <summary>
        /// Watches the reboot flag's folder. Disposed in ExitApp.
        /// </summary>
        private FileSystemWatcher? _rebootWatch;
        /// <summary>
        /// Count of detections that reached the tray this session, shown in the tooltip. It
        /// increments even when toasts are suppressed and is not persisted, so every launch starts
        /// at zero.
        /// </summary>
        private int _blocked;
        /// <summary>
        /// Assigned in OnStartup before anything reads it. TraySelfLog checks for an empty value,
        /// so it can still log before then.
        /// </summary>
        private string _dataDir = null!;
        private string _trayLog = null!;
        /// <summary>
        /// Held for the whole process lifetime; ExitApp releases and disposes it.
        /// </summary>
        private System.Threading.Mutex? _singleInstance;
        private TrayFlyout? _flyout;   // compact frameless tray popup
        /// <summary>
        /// Reset on every exit path of SyncNow: failed flag write, result found, timeout, or
        /// exception.
        /// </summary>
        private bool _syncBusy;        // guards against concurrent Sync-Now kickers
        private bool _updCheckBusy;    // guards against concurrent check-for-updates requests

        // Product name shown in notifications/logs. Reads brand.json's
        // product_name so notifications match the account's product type
        // (Server / Business / Workstation Endpoint / …). Falls back to the
        // neutral default when brand.json is missing or unreadable.
        private static readonly string P = ResolveProductName();
        // Diagnostic log for the tray's VDB poller, toasts and memory trims.
        private static readonly string VdbTrayLog =
            System.IO.Path.Combine(BrateLinSettings.DataDir, "logs", "tray-vdb.log");
        /// <summary>
        /// Cache for ProductVersion; filled on the first call.
        /// </summary>
        private static string? _productVer;
        /// <summary>
        /// Last rendered icon state as "state:L" or "state:D". Null forces the first UpdateTrayIcon
        /// call to rebuild.
        /// </summary>
        private string? _lastTrayKey;
        /// <summary>
        /// Cached ShowNotifications value. It defaults to true so notifications show if the
        /// settings never load.
        /// </summary>
        private bool _notifyCache = true;
        /// <summary>
        /// Seeded 100000 ms in the past so the first ShowNotificationsCached call reads the
        /// settings instead of using the default.
        /// </summary>
        private int _notifyCacheTick = -100000;

        /// <summary>
        /// Reads brand.json as plain text and pulls the first string value keyed product_name or
        /// brand_name, whichever key appears earlier in the file. The value is trimmed; a blank
        /// value, an absent file or any read error falls back to the default.
        /// </summary>
        private static string ResolveProductName()
        {
            try
            {
                // brand.json lives under DataDir\Business.
                string path = Path.Combine(BrateLinSettings.DataDir, "Business", "brand.json");
                if (File.Exists(path))
                {
                    string content = File.ReadAllText(path) ?? "";
                    // Group 1 is the key that matched and group 2 is the text between the value's
                    // quotes.
                    var m = System.Text.RegularExpressions.Regex.Match(content,
                        "\"(product_name|brand_name)\"\\s*:\\s*\"([^\"]+)\"");
                    if (m.Success && m.Groups[2].Value.Trim().Length > 0)
                        return m.Groups[2].Value.Trim();
                }
            }
            catch { }
            // Used when the file is absent, nothing matches, the value is blank, or reading
            // throws.
            return "Endpoint Agent";
        }

        /// <summary>
        /// Lets other classes read the resolved product name without touching the static field.
        /// </summary>
        internal static string ProdName() { return P; }

        /// <summary>
        /// Reloads ShowNotifications from settings at most once every 3000 ms and otherwise returns
        /// the cached value. For example, calls at tick 10000 and 11500 share one load, and a call
        /// at 13100 reloads. On a load error the old value is kept but the timestamp still
        /// advances, so the next retry waits another 3 s.
        /// </summary>
        private bool ShowNotificationsCached()
        {
            int now = Environment.TickCount;
            // The int subtraction wraps the same way Environment.TickCount does, so the
            // elapsed-time check still works across a TickCount wraparound.
            if (now - _notifyCacheTick > 3000)
            {
                try { _notifyCache = BrateLinSettings.Load().ShowNotifications; }
                catch { /* keep last */ }
                _notifyCacheTick = now;
            }
            return _notifyCache;
        }

        /// <summary>
        /// Runs in this order: the command-line modes that end early; the single-instance mutex
        /// (skipped in test modes); the tray icon and its re-assert timer; the DetectionWatcher;
        /// the ransom poller; the tier watcher and heartbeat watchdog; the VDB poller; the icon and
        /// memory-trim timers; one startup balloon; the reboot watch; then the test hooks.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // CLI: --set-realtime on|off  (flip the real-time setting and exit)
            int ix = Array.FindIndex(e.Args, a => a.Equals("--set-realtime", StringComparison.OrdinalIgnoreCase));
            // A value must follow the switch. If --set-realtime is the last argument, startup
            // continues as a normal tray.
            if (ix >= 0 && ix + 1 < e.Args.Length)
            {
                var st = BrateLinSettings.Load();
                // Only "on" (any case) enables real-time protection; any other word, such as
                // "yes", turns it off.
                st.RealtimeEnabled = e.Args[ix + 1].Equals("on", StringComparison.OrdinalIgnoreCase);
                st.Save();
                // Exits before the mutex or icon exist, so this can run beside a live tray.
                Shutdown();
                return;
            }

            // CLI: --sciter-page <html>  (PREVIEW one Sciter redesign page in a window)
            int ipg = Array.FindIndex(e.Args, a => a.Equals("--sciter-page", StringComparison.OrdinalIgnoreCase));
            // Preview mode takes no mutex and creates no tray icon; it only builds one window.
            if (ipg >= 0 && ipg + 1 < e.Args.Length)
            {
                try {
                    _dataDir = BrateLinSettings.DataDir;
                    string page = e.Args[ipg + 1];
                    var pw = new System.Windows.Window { Title = P + " · preview", Width = 1100, Height = 720,
                        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                        ShowInTaskbar = true, Background = System.Windows.Media.Brushes.White };
                    // The view gets only the page's file name; its folder reaches SciterView
                    // through the static PreviewDirOverride.
                    pw.Content = new SciterView(Path.GetFileName(page),
                        new RtBridge(new Quarantine(Path.Combine(_dataDir, "quarantine")), () => { }));
                    SciterView.PreviewDirOverride = Path.GetDirectoryName(page);
                    pw.Show();
                } catch (Exception ex) { System.Windows.MessageBox.Show(ex.ToString(), "sciter-page"); }
                // Returns without creating the tray, watcher or timers.
                return;
            }

            // CLI: --sciter-toast-test [detection|scan|ask|vdb]  (manual smoke of the
            // Sciter notifications without waiting for a real event)
            int itt = Array.FindIndex(e.Args, a => a.Equals("--sciter-toast-test", StringComparison.OrdinalIgnoreCase));
            if (itt >= 0)
            {
                // With no argument after the switch, the VDB toast is shown; any unrecognised word
                // also lands in the default case.
                string which = (itt + 1 < e.Args.Length) ? e.Args[itt + 1].ToLowerInvariant() : "vdb";
                try {
                    _dataDir = BrateLinSettings.DataDir;
                    _quar = new Quarantine(Path.Combine(_dataDir, "quarantine"));
                    // Shared by every demo bridge below, so buttons that would open the main app
                    // do nothing in this mode.
                    Action demoBridgeOpen = () => { /* no host window in --sciter-toast-test */ };
                    switch (which)
                    {
                        // The demo passes 4 threats, a full-scan mode and no owner window
                        // (IntPtr.Zero).
                        case "scan":
                        case "scan-complete":
                            // Demo breakdown with three categories.
                            new ScanCompleteToast(new RtBridge(_quar, demoBridgeOpen), 4,
                                "2 Trojan · 1 Ransomware · 1 Adware", "full", IntPtr.Zero).Show();
                            break;
                        case "detection":
                        case "toast":
                            // Each demo row is malware name, file name and category. The path is
                            // built under a demo Downloads folder and the id is "demo-" plus the
                            // file name.
                            var dt = new ToastWindow(new RtBridge(_quar, demoBridgeOpen));
                            string[][] demos = {
                                new[]{"Trojan.GenericKD.72",        "invoice.exe",  "Trojan"},
                                new[]{"Win.Virus.Ceeinject",        "766.exe",      "Virus"},
                                new[]{"Worm.AutoIt.Agent",          "setup32.dll",  "Worm"},
                                new[]{"Malware.Heuristic.11",       "helper.scr",   "Malware"},
                                new[]{"Trojan.Downloader.AX",       "update.bat",   "Trojan"},
                                new[]{"Virus.Sality.NAR",           "winsvc.exe",   "Virus"},
                                new[]{"Worm.VBS.Dunihi",            "photos.vbs",   "Worm"},
                                new[]{"Trojan.Ransom.Stop",         "readme.hta",   "Trojan"},
                            };
                            for (int i = 0; i < demos.Length; i++)
                            {
                                var dd = demos[i];
                                // Arguments follow the real OnThreat call: malware, file, path,
                                // source, status, category, id, pid and preview. Here the pid is
                                // empty and the preview is null.
                                dt.AddDetection(dd[0], dd[1], @"C:\Users\You\Downloads\" + dd[1], "File", "quarantined", dd[2], "demo-" + dd[1], "", null);
                            }
                            break;
                        case "ask":
                            // The Ask toast takes no status argument, unlike the detection toast.
                            var ak = new AskWindow(new RtBridge(_quar, demoBridgeOpen));
                            ak.AddDetection("Trojan.Win32.Agent", "setup.exe",
                                @"C:\Users\You\Downloads\setup.exe", "File", "Trojan", "demoA");
                            break;
                        case "activity":
                            new ActivityFullWindow(new RtBridge(_quar, demoBridgeOpen)).Show();
                            break;
                        case "ransom":
                            // Preview the ransomware guard alert
                            new RansomAlertWindow(new RtBridge(_quar, demoBridgeOpen)).Show();
                            break;
                        default:
                            // The default case shows the VDB toast in its "reloaded" state.
                            new VdbToast(new RtBridge(_quar, demoBridgeOpen),
                                "reloaded", "Virus Database active", "109441").Show();
                            break;
                    }
                } catch (Exception ex) { System.Windows.MessageBox.Show(ex.ToString(), "sciter-toast-test"); }
                // Like the preview mode, the test mode stops here without a tray or mutex.
                return;
            }

            // CLI: --reboot-test  /  --selftest  (single-instance bypassed so they coexist with a live tray)
            bool isTestMode = Array.Exists(e.Args, a => a.Equals("--reboot-test", StringComparison.OrdinalIgnoreCase)
                                                     || a.Equals("--selftest", StringComparison.OrdinalIgnoreCase));
            // Test modes skip the mutex so they can run while a real tray holds it.
            if (!isTestMode)
            {
                try
                {
                    // Per-session mutex: a second tray in the same session exits.
                    _singleInstance = new System.Threading.Mutex(true, @"Local\MisaTro.AntiMalware.Tray", out bool first);
                    // Returning here leaves _dataDir unset and no icon created; only the mutex
                    // attempt has happened.
                    if (!first) { Shutdown(); return; } // another tray already owns it — both firing doubles every toast
                }
                catch { /* mutex creation shouldn't block startup */ }
            }

            // Every later path (logs, flags, pollers) is built from this folder, so it must be set
            // before anything below.
            _dataDir = BrateLinSettings.DataDir;
            _trayLog = Path.Combine(_dataDir, "logs", "tray.log");
            // Fresh session: clear any stale deliberate-exit marker from a previous run.
            try { File.Delete(Path.Combine(_dataDir, "tray-exit.flag")); } catch { }
            // The same file feeds DetectionWatcher and receives RunSelfTest's demo entry.
            string quarantineLog = Path.Combine(_dataDir, "quarantine", "quarantine_log.jsonl");

            _quar = new Quarantine(Path.Combine(_dataDir, "quarantine"));

            // Notification-area icon.
            _tray = new NativeTrayIcon
            {
                Icon = BuildTrayIcon()
                // No ContextMenuStrip — right-click shows our custom
                // TrayFlyout instead (see ShowTrayFlyout below).
            };

            // Right-click → custom flyout. Double-click or a balloon click
            // opens the main app.
            _tray.MouseUp += (s, a) =>
            {
                if (a.Button == System.Windows.Forms.MouseButtons.Right)
                {
                    // Invoke blocks the icon's event thread until the flyout is built and shown.
                    // Errors from building it are swallowed so a bad flyout never takes down the
                    // tray.
                    try { Dispatcher.Invoke(ShowTrayFlyout); } catch { }
                }
            };
            // A balloon click and a double-click both launch the main UI.
            _tray.BalloonTipClicked += (s, a) => OpenMainApp();
            _tray.DoubleClick += (s, a) => OpenMainApp();
            // The icon must be visible before UpdateTrayText sets its tooltip.
            _tray.Visible = true;

            // Sets the first tooltip, with a blocked count of 0.
            UpdateTrayText();

            // Keep the tray icon alive if Explorer restarts: re-add on the
            // TaskbarCreated broadcast, and re-assert the icon every 1.5 s after
            // launch until the shell is up (at least 12 passes, at most 40).
            try
            {
                // The listener owns a hidden window that receives the shell's broadcast. Its
                // callback posts to the dispatcher with BeginInvoke, so the window procedure
                // returns at once.
                _taskbarListener = new TaskbarCreatedListener(() =>
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { _tray?.ReAdd(); } catch { }
                        TraySelfLog("[tray] TaskbarCreated received — re-added notify-icon.");
                    }));
                });
                // Repeats every 1.5 s; each pass promotes and re-adds the icon.
                var reassert = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromSeconds(1.5) };
                // Captured by the Tick lambda, so the count survives between ticks.
                int tries = 0;
                reassert.Tick += (s, a) =>
                {
                    // Is the taskbar window there yet?
                    bool shellReady = FindWindow("Shell_TrayWnd", null) != IntPtr.Zero;
                    // Promote and re-add every pass (cheap, idempotent).
                    try { _tray?.Promote(); } catch { }
                    try { _tray?.ReAdd(); } catch { }
                    // Increments the count before logging, so the first log line reads 1.
                    int n = tries; tries = n + 1;
                    TraySelfLog("[tray] startup re-assert " + tries + " (shell " + (shellReady ? "up" : "not-ready") + ")");
                    // && binds tighter than ||, so this reads (shellReady && tries >= 12) || tries
                    // >= 40. With the shell up from the start, the timer stops on pass 12, about
                    // 18 s in; if the shell is never found, it stops on pass 40, about 60 s in.
                    if (shellReady && tries >= 12 || tries >= 40)
                    {
                        try { reassert.Stop(); } catch { }
                    }
                };
                reassert.Start();
            }
            catch { }

            // Every handler is subscribed before Start, so no event raised at start-up is lost.
            _watcher = new DetectionWatcher(quarantineLog);
            _watcher.Threat += OnThreat;
            _watcher.Remediation += OnRemediation;
            _watcher.ScanComplete += OnScanComplete;
            _watcher.ThreatsNeutralized += OnThreatsNeutralized;
            _watcher.QuarantineCleared += OnQuarantineCleared;
            _watcher.ScanStart += OnScanStart;
            _watcher.UsbScanOpen += OnUsbScanOpen;
            _watcher.UsbAskPrompt += OnUsbAskPrompt;
            _watcher.RansomBlocked += OnRansomBlocked;
            _watcher.OpenCanaryPaths += OnOpenCanaryPaths;
            _watcher.WebBlock += OnWebBlock;
            // Start comes after all the subscriptions.
            _watcher.Start();

            // Ransomware alert: poll ransom-alert.json once a second. The last
            // handled seq is persisted so a restart doesn't re-fire an old alert.
            try
            {
                // Holds the last handled seq so a tray restart does not re-open an old alert.
                _ransomSeqStatePath = System.IO.Path.Combine(_dataDir, ".tray-ransom-seq.txt");
                // With no state file, _lastRansomSeq stays -1. If the file exists but does not
                // parse, TryParse writes 0, so only a seq above 0 fires.
                try { if (System.IO.File.Exists(_ransomSeqStatePath)) long.TryParse(System.IO.File.ReadAllText(_ransomSeqStatePath).Trim(), out _lastRansomSeq); } catch { }
                // A thread-pool timer: first tick after 1.5 s, then every second. Because it runs
                // off the UI thread, PollRansomAlert posts its window work to the dispatcher.
                _ransomAlertTimer = new System.Threading.Timer(_ => PollRansomAlert(), null, 1500, 1000);
                TraySelfLog("[ransom-alert] poller armed on " + System.IO.Path.Combine(_dataDir, "ransom-alert.json") + " (lastSeq=" + _lastRansomSeq + ")");
            }
            catch (Exception ex) { TraySelfLog("[ransom-alert] poller arm failed: " + ex.Message); }

            try
            {
                // A tier-watcher failure is logged and does not stop startup.
                _tierWatcher = new TierChangeWatcher();
                _tierWatcher.Changed += OnTierChanged;
                _tierWatcher.Start();
            }
            catch (Exception ex) { TraySelfLog("[tier-watcher] start failed: " + ex.Message); }

            // L2 watchdog for the tray process.
            try { _hbWatchdog = new TrayHeartbeatWatchdog(TraySelfLog); _hbWatchdog.Start(); }
            catch (Exception ex) { TraySelfLog("[selfprotect/L2] tray watchdog start failed: " + ex.Message); }
            // Seeds the VDB state and starts its 3 s poll.
            StartVdbStatusPoller();

            // The icon built at construction assumed a healthy state; this replaces it with the
            // real guard state.
            UpdateTrayIcon();

            // Re-check tray icon every 10s (cheap; only redraws if state changed).
            var timer = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(10) };
            // Cheap when nothing changed, because UpdateTrayIcon returns early on an unchanged
            // state key.
            timer.Tick += (s2, e2) => UpdateTrayIcon();
            timer.Start();

            // Working-set trim every 5 minutes; skipped while any web/scam window is open.
            var memTrim = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromMinutes(5) };
            // TrimTrayMemory itself skips the trim while a web notification window is showing.
            memTrim.Tick += (s2, e2) => TrimTrayMemory();
            memTrim.Start();

            // One startup notification: an "updated" toast once per version right
            // after an update, a welcome on the very first run, otherwise a short
            // status line.
            bool justUpdated = false;
            // Any error in the upgrade check leaves justUpdated false, so the welcome or status
            // balloon still shows.
            try {
                string doneMarker = System.IO.Path.Combine(BrateLinSettings.DataDir, "logs", "upgrade-status.json");
                // The same literal as ProductVersion; the two must change together or the upgrade
                // check never matches.
                string curVer = "1.0.9.470";
                if (System.IO.File.Exists(doneMarker))
                {
                    string doneJson = System.IO.File.ReadAllText(doneMarker);
                    // Both substrings must be present, matched ignoring case. The phase text must
                    // appear exactly as "phase":"done", with no spaces around the colon.
                    if (doneJson.IndexOf("\"phase\":\"done\"", StringComparison.OrdinalIgnoreCase) >= 0
                        && doneJson.IndexOf("Upgraded to v" + curVer, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Shown once per version transition — otherwise it fires on every
                        // tray launch while this marker persists.
                        string uflag = System.IO.Path.Combine(BrateLinSettings.DataDir, ".upgrade-toast-" + curVer + ".flag");
                        if (!System.IO.File.Exists(uflag))
                        {
                            // The click on this balloon opens the main app through the
                            // BalloonTipClicked handler.
                            _tray!.ShowBalloonTip(9000, P, "Updated to v" + curVer + " — click to open.", ToolTipIcon.Info);
                            justUpdated = true;
                            // Later checks test only whether the flag exists; the timestamp
                            // written into it is not read here.
                            try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(uflag)!); System.IO.File.WriteAllText(uflag, DateTime.UtcNow.ToString("o")); } catch { }
                        }
                    }
                }
            } catch { }
            // Exactly one startup balloon: the update notice, or else the welcome or status line.
            if (!justUpdated)
            {
                try
                {
                    string welcomeFlag = System.IO.Path.Combine(BrateLinSettings.DataDir, ".welcome-toast-shown.flag");
                    // The first run ever gets the longer welcome; every later start gets the 3 s
                    // status line.
                    if (!System.IO.File.Exists(welcomeFlag))
                    {
                        _tray!.ShowBalloonTip(9000, "Welcome to " + P,
                                              "You're protected. Real-time scanning + USB Guard are active.",
                                              ToolTipIcon.Info);
                        try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(welcomeFlag)!);
                              System.IO.File.WriteAllText(welcomeFlag, DateTime.UtcNow.ToString("o")); } catch { }
                    }
                    else
                    {
                        // Shown on every start after the first when no update toast fired.
                        _tray!.ShowBalloonTip(3000, P, "Real-time protection is active.", ToolTipIcon.Info);
                    }
                }
                catch { }
            }

            // The watch is armed before the first flag check, so a flag written during startup is
            // caught by one of the two.
            SetupRebootWatch();
            // InvokeAsync queues the prompt until the dispatcher is processing messages, after
            // startup finishes.
            if (RebootFlag.IsSet()) { Dispatcher.InvokeAsync(ShowRebootPrompt); }

            // Sets two demo reasons on the reboot flag and then shows the prompt window in preview
            // mode.
            if (Array.Exists(e.Args, a => a.Equals("--reboot-test", StringComparison.OrdinalIgnoreCase)))
            {
                RebootFlag.Set("Trojan.Win32.Demo");
                RebootFlag.Set("Worm.Persist.Test");
                Dispatcher.InvokeAsync(() =>
                {
                    // Created on first use and kept for later calls.
                    if (_reboot == null) _reboot = new RebootPromptWindow();
                    _reboot.PreviewMode = true;
                    _reboot.ShowForPending();

                });
            }

            // Runs after full startup, so the demo entry flows through the real watcher and toast
            // path.
            if (Array.Exists(e.Args, a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase)))
                RunSelfTest(quarantineLog);
        }

        // True only while the admin-unlocked flag exists and the main UI process is alive.
        private static bool AdminUnlocked()
        {
            // Any error, including failing to list processes, counts as locked.
            try
            {
                // Flag alone is NOT enough — it survives a crash/exit and would keep
                // the guard toggles + admin menu unlocked after the app is gone. Only
                // count the admin as unlocked while the CALRITRO UI process is alive.
                if (!File.Exists(Path.Combine(BrateLinSettings.DataDir, "admin-unlocked.flag"))) return false;
                // The admin unlock flag is trusted only while a CALRITRO process exists. The
                // process handles are disposed straight after counting.
                var ps = System.Diagnostics.Process.GetProcessesByName("CALRITRO");
                // GetProcessesByName matches by name only, so any process named CALRITRO on the
                // machine satisfies the check.
                bool alive = ps.Length > 0;
                // Each Process object holds a handle; disposing them right away keeps the check
                // from accumulating handles.
                foreach (var p in ps) { try { p.Dispose(); } catch { } }
                return alive;
            }
            catch { return false; }
        }

        /// <summary>
        /// Computes guard state fresh, builds a TrayFlyout.Model and shows it near the tray. An
        /// expired license forces every guard to read as off, and the Script Guard counts only when
        /// AMSI is available. For example, with a valid license, File on, Process off and AMSI
        /// unavailable, guardsOff is 1: the status reads "1 guard is off" and Protected is false.
        /// </summary>
        private void ShowTrayFlyout()
        {
            // Closing the old flyout first means a second right-click replaces it instead of
            // stacking a second popup.
            try { if (_flyout != null) { _flyout.Close(); _flyout = null; } } catch { }

            var settings = BrateLinSettings.Load();
            bool licActive = true;
            // A failure to load or check the license is treated as active.
            try { licActive = !LicenseManager.IsExpired(LicenseManager.Load()); } catch { }
            bool fileOn    = licActive && settings.RealtimeEnabled;
            bool procOn    = licActive && settings.ProcessGuard;
            bool amsiOn    = licActive && settings.AmsiEnabled;
            int  guardsOff = 0;
            if (!fileOn) guardsOff++;
            if (!procOn) guardsOff++;
            if (!amsiOn && BrateLinSettings.AmsiAvailable) guardsOff++;
            // Protected requires both a valid license and zero guards off.
            bool protectedOk = licActive && guardsOff == 0;

            string statusText = !licActive ? "License expired — protection paused"
                              : guardsOff == 0 ? "Protected · all guards on"
                              : guardsOff == 1 ? "1 guard is off"
                              : guardsOff + " guards are off";

            // Computed once so the model's Admin flag and the toggle rows agree.
            bool adminUnlocked = AdminUnlocked();

            var model = new TrayFlyout.Model
            {
                Product    = P,
                Version    = ProductVersion(),
                Protected  = protectedOk,
                StatusText = statusText,
                // Admins see the guard toggles; standard users don't.
                Admin      = adminUnlocked
            };

            if (adminUnlocked)
            {
                // Each Toggle reloads settings at click time instead of using the snapshot above,
                // so repeated clicks in one open flyout flip from the saved value. It returns the
                // new intended state to the flyout.
                model.Guards.Add(new TrayFlyout.Guard
                {
                    Name   = "File Guard",
                    On     = fileOn,
                    Toggle = () => { bool next = !BrateLinSettings.Load().RealtimeEnabled; ToggleGuard("file",    next); return next; }
                });
                model.Guards.Add(new TrayFlyout.Guard
                {
                    Name   = "Process Guard",
                    On     = procOn,
                    Toggle = () => { bool next = !BrateLinSettings.Load().ProcessGuard;   ToggleGuard("process", next); return next; }
                });
                // The Script Guard row exists only when AMSI is available, matching how guardsOff
                // is counted.
                if (BrateLinSettings.AmsiAvailable)
                    model.Guards.Add(new TrayFlyout.Guard
                    {
                        Name   = "Script Guard",
                        On     = amsiOn,
                        Toggle = () => { bool next = !BrateLinSettings.Load().AmsiEnabled; ToggleGuard("script",  next); return next; }
                    });
            }

            // Actions available to every user.
            model.QuickScan = () =>
            {
                // LaunchSelf starts CALRITRO.exe from the tray's folder with --quickscan.
                try { LaunchSelf("--quickscan"); } catch { OpenMainApp(); }
            };
            model.CheckUpdates = () => CheckForUpdates();
            model.SyncNow      = () => SyncNow();
            // Standard users get an Admin-access action that asks the main app
            // to show its password prompt.
            if (!adminUnlocked)
            {
                // Writes ui-admin-prompt.flag before launching, so the main app can find it when
                // it starts.
                model.AdminAccess = () =>
                {
                    try
                    {
                        File.WriteAllText(
                            Path.Combine(BrateLinSettings.DataDir, "ui-admin-prompt.flag"), "1");
                    } catch { }
                    OpenMainApp();
                };
            }
            model.OpenDashboard = () => OpenMainApp();

            // The Closed handler clears the field, so the next right-click does not try to close a
            // dead flyout.
            _flyout = new TrayFlyout(model);
            _flyout.Closed += (sf, ef) => { _flyout = null; };
            _flyout.ShowNearTray();
        }

        /// <summary>
        /// Starts CALRITRO.exe from the tray's base directory with the given arguments and no
        /// shell. Nothing happens if the executable is absent, and any launch error is swallowed.
        /// </summary>
        private void LaunchSelf(string args)
        {
            try
            {
                string dir = System.IO.Path.Combine(
                    System.AppDomain.CurrentDomain.BaseDirectory);
                string full = System.IO.Path.Combine(dir, "CALRITRO.exe");
                if (System.IO.File.Exists(full))
                {
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = full,
                        Arguments = args,
                        UseShellExecute = false
                    };
                    System.Diagnostics.Process.Start(psi);
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the context menu items from scratch. It returns without changes when no
        /// ContextMenuStrip is attached, and the icon is created without one.
        /// </summary>
        private void BuildMenu()
        {
            var settings = BrateLinSettings.Load();
            var menu = _tray!.ContextMenuStrip;
            if (menu == null) return;
            menu.Items.Clear();

            bool licOk2 = true;
            try { licOk2 = !LicenseManager.IsExpired(LicenseManager.Load()); } catch { }
            bool fileOn = licOk2 && settings.RealtimeEnabled;
            bool procOn = licOk2 && settings.ProcessGuard;
            bool amsiOn = licOk2 && settings.AmsiEnabled;
            int guardsOff = 0;
            if (!fileOn) guardsOff++;
            if (!procOn) guardsOff++;
            // Same counting rules as the flyout and GuardsOff: AMSI counts only when available.
            if (!amsiOn && BrateLinSettings.AmsiAvailable) guardsOff++;

            string summary = !licOk2 ? P + " — License expired"
                           : guardsOff == 0 ? P + " — All guards active"
                           : guardsOff == 1 ? P + " — 1 guard OFF"
                           : P + " — " + guardsOff + " guards OFF";

            // A disabled label, so the summary shows as a header that cannot be clicked.
            var header = new ToolStripLabel(summary)
            {
                Font = new System.Drawing.Font("Segoe UI Semibold", 9f),
                Enabled = false
            };
            menu.Items.Add(header);
            menu.Items.Add(new ToolStripSeparator());

            // Guard-toggle rows are an administrator-only control; the rest of
            // the action list is shown to everyone.
            if (AdminUnlocked())
            {
                // These closures capture the settings loaded when the menu was built, so each
                // click targets the inverse of that snapshot, unlike the flyout, which reloads.
                AddGuardToggle(menu, "File Guard",
                    "Files and downloads · continuous scan", fileOn,
                    () => ToggleGuard("file", !settings.RealtimeEnabled));
                AddGuardToggle(menu, "Process Guard",
                    "Running processes and memory", procOn,
                    () => ToggleGuard("process", !settings.ProcessGuard));
                if (BrateLinSettings.AmsiAvailable)
                    AddGuardToggle(menu, "Script Guard",
                        "PowerShell, Office macros, VBS", amsiOn,
                        () => ToggleGuard("script", !settings.AmsiEnabled));

                menu.Items.Add(new ToolStripSeparator());
            }

            // Open, Administrator view, updates, sync and Exit are shown whether or not the admin
            // is unlocked.
            menu.Items.Add("Open " + P, null, (s, e) => OpenMainApp());
            // Same flag-then-launch handshake as the flyout's AdminAccess action.
            menu.Items.Add("Administrator view", null, (s, e) =>
            {
                // Ask the UI to show its password prompt.
                try {
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(BrateLinSettings.DataDir, "ui-admin-prompt.flag"), "1");
                } catch { }
                OpenMainApp();
            });
            menu.Items.Add("Check for updates", null, (s, e) => CheckForUpdates());
            menu.Items.Add("Sync now", null, (s, e) => SyncNow());
            // ExitApp writes the deliberate-exit flag before shutting down.
            menu.Items.Add("Exit", null, (s, e) => ExitApp());
        }

        // Kicks an out-of-band edr-sync via the dropped flag file and polls logs/sync-now.json
        // for the outcome, then surfaces a single-line toast. Non-blocking; a 20s timeout
        // gives a "timed out" hint. Timer-driven so the tray UI never freezes while waiting.
        private void SyncNow()
        {
            // A second request while one is in flight only shows a toast; it does not start a
            // second poll.
            if (_syncBusy) { TrayToast(P, "Already syncing…", ToolTipIcon.Info, 3000); return; }
            _syncBusy = true;
            try
            {
                // The agent is expected to write its outcome to logs/sync-now.json.
                string resultPath = System.IO.Path.Combine(_dataDir, "logs", "sync-now.json");
                // Drop any stale result so the poll loop can't trip over an old "ok"
                try { if (System.IO.File.Exists(resultPath)) System.IO.File.Delete(resultPath); } catch { }

                var req = System.IO.Path.Combine(_dataDir, "edr-sync-now.flag");
                // The flag's content is a timestamp. If the write fails, the busy flag is cleared
                // and the error message is shown.
                try { System.IO.File.WriteAllText(req, DateTime.UtcNow.ToString("o")); }
                catch (Exception sex) { _syncBusy = false; TrayToast(P, "Couldn't start sync: " + sex.Message, ToolTipIcon.Warning, 6000); return; }
                TrayToast(P, "Syncing with management console…", ToolTipIcon.Info, 4000);

                // Polls every 600 ms until 20 s have passed, about 33 checks.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                var poll = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(600) };
                poll.Tick += (ts, te) =>
                {
                    string? json = null;
                    try { if (System.IO.File.Exists(resultPath)) json = System.IO.File.ReadAllText(resultPath); }
                    catch { }

                    // A result with "ok":true is success, "ok":false is failure.
                    if (!string.IsNullOrEmpty(json) && json.Contains("\"ok\""))
                    {
                        poll.Stop();
                        _syncBusy = false;
                        // Only the unquoted literal true counts as success; "ok": false, or a
                        // quoted "true", leads to the failure toast.
                        bool ok = UpdJsonBool(json, "ok");
                        if (ok)
                            TrayToast(P, "Synced · status up to date", ToolTipIcon.Info, 4000);
                        else
                            TrayToast(P, "Sync failed · will retry automatically", ToolTipIcon.Warning, 6000);
                        return;
                    }
                    // The timeout branch also clears the busy flag so the user can try again.
                    if (DateTime.UtcNow > deadline)
                    {
                        poll.Stop();
                        _syncBusy = false;
                        TrayToast(P, "Sync timed out. Please check your connection.", ToolTipIcon.Warning, 6000);
                    }
                };
                poll.Start();
            }
            catch { _syncBusy = false; }
        }

        // Tray-initiated update check. Drops a flag for the update checker to
        // pick up, then polls the result file and surfaces the outcome as a
        // single-line toast. Mirrors SyncNow().
        private void CheckForUpdates()
        {
            // Same re-entry guard pattern as SyncNow, using its own flag.
            if (_updCheckBusy) { TrayToast(P, "Already checking for updates…", ToolTipIcon.Info, 4000); return; }
            _updCheckBusy = true;
            try
            {
                // The result file is deleted first so an earlier check's "ok" cannot end this poll
                // at once.
                string resultPath = System.IO.Path.Combine(_dataDir, "logs", "upgrade-check.json");
                try { if (System.IO.File.Exists(resultPath)) System.IO.File.Delete(resultPath); } catch { }

                var req = System.IO.Path.Combine(_dataDir, "upgrade-check-now.flag");
                try { System.IO.File.WriteAllText(req, DateTime.UtcNow.ToString("o")); }
                catch (Exception ex) { _updCheckBusy = false; TrayToast(P, "Couldn't start the update check: " + ex.Message, ToolTipIcon.Warning, 6000); return; }
                TrayToast(P, "Checking for updates…", ToolTipIcon.Info, 4000);

                // A shorter window than sync: 12 s at 600 ms, about 20 checks.
                var deadline = DateTime.UtcNow.AddSeconds(12);
                var poll = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(600) };
                poll.Tick += (ts, te) =>
                {
                    string? json = null;
                    try { if (System.IO.File.Exists(resultPath)) json = System.IO.File.ReadAllText(resultPath); }
                    catch { }

                    // Any result containing an "ok" key ends the poll; HandleUpdateCheckResult
                    // decides between success and failure.
                    if (!string.IsNullOrEmpty(json) && json.Contains("\"ok\""))
                    {
                        poll.Stop();
                        _updCheckBusy = false;
                        HandleUpdateCheckResult(json);
                        return;
                    }
                    if (DateTime.UtcNow > deadline)
                    {
                        poll.Stop();
                        _updCheckBusy = false;
                        TrayToast(P, "Update check timed out. Please check your connection and try again.",
                            ToolTipIcon.Warning, 7000);
                    }
                };
                poll.Start();
            }
            catch { _updCheckBusy = false; }
        }

        private void HandleUpdateCheckResult(string json)
        {
            bool ok        = UpdJsonBool(json, "ok");
            bool available = UpdJsonBool(json, "available");
            string cur     = UpdJsonStr(json, "current");
            string lat     = UpdJsonStr(json, "latest");
            string notes   = UpdJsonStr(json, "notes");

            if (!ok)
            {
                string why = string.IsNullOrEmpty(notes) ? "The update service is unavailable right now." : notes;
                TrayToast(P, "Couldn't check for updates. " + why, ToolTipIcon.Warning, 7000);
                return;
            }
            if (available && !string.IsNullOrEmpty(lat))
            {
                // Kick the actual installer too, then toast progress.
                try
                {
                    // The apply request is another timestamped flag file. A write failure is
                    // swallowed and the toast still shows.
                    System.IO.File.WriteAllText(
                        System.IO.Path.Combine(_dataDir, "upgrade-apply-now.flag"),
                        DateTime.UtcNow.ToString("o"));
                }
                catch { }
                TrayToast("Update available — v" + lat,
                    "Downloading and installing now. The app will restart automatically; no action needed.",
                    ToolTipIcon.Info, 9000);
            }
            else
            {
                // The version suffix is left out when current is empty.
                string vShown = string.IsNullOrEmpty(cur)
                    ? ""
                    : " (v" + cur + ")";
                TrayToast(P, "You're up to date" + vShown + ".", ToolTipIcon.Info, 6000);
            }
        }

        // Balloon toast for tray-initiated actions (sync result, update-check outcome).
        private void TrayToast(string title, string body, ToolTipIcon icon, int ms)
        {
            // Sets the balloon's title, text and icon before showing it. Any error, such as the
            // icon not existing yet, is swallowed.
            try
            {
                _tray!.BalloonTipTitle = title;
                _tray.BalloonTipText = body;
                _tray.BalloonTipIcon = icon;
                _tray.ShowBalloonTip(ms);
            }
            catch { }
        }

        // Tiny json helpers — service / agent JSON is consistent (camelCase keys,
        // no nested-object strings without escaping) so we don't need a real
        // parser for the tray's worth. UpdJsonBool(json, "ok") returns true iff
        // the literal "ok": true appears; UpdJsonStr returns the quoted value.
        private static bool UpdJsonBool(string json, string key)
        {
            // UpdJsonRaw returns the token after the colon; only a case-insensitive "true" counts.
            string raw = UpdJsonRaw(json, key);
            return string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Finds the first occurrence of the quoted key anywhere in the text and skips spaces and
        /// tabs after the colon. It returns "" unless the value starts with a quote. A backslash
        /// keeps only the next character, so "a\"b" yields a"b and \n yields a plain n.
        /// </summary>
        private static string UpdJsonStr(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            var marker = "\"" + key + "\"";
            int i = json.IndexOf(marker, StringComparison.Ordinal);
            if (i < 0) return "";
            i = json.IndexOf(':', i + marker.Length);
            if (i < 0) return "";
            i++;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            // A non-string value, such as a number or true, returns empty.
            if (i >= json.Length || json[i] != '"') return "";
            i++;
            var sb = new System.Text.StringBuilder();
            while (i < json.Length && json[i] != '"')
            {
                if (json[i] == '\\' && i + 1 < json.Length) { sb.Append(json[i + 1]); i += 2; continue; }
                sb.Append(json[i]); i++;
            }
            return sb.ToString();
        }
        /// <summary>
        /// Reads an unquoted token after the colon, stopping at a comma, closing brace or space.
        /// For example, "ok":true} yields true and "ok": false , yields false. A quoted value keeps
        /// its quote characters.
        /// </summary>
        private static string UpdJsonRaw(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            var marker = "\"" + key + "\"";
            int i = json.IndexOf(marker, StringComparison.Ordinal);
            if (i < 0) return "";
            i = json.IndexOf(':', i + marker.Length);
            if (i < 0) return "";
            i++;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            var sb = new System.Text.StringBuilder();
            // A newline is not a stop character, so a value ending a line before the closing brace
            // keeps it until Trim removes it.
            while (i < json.Length && json[i] != ',' && json[i] != '}' && json[i] != ' ') { sb.Append(json[i]); i++; }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Adds one menu row labelled with ON or OFF. CheckOnClick is false, so the check mark
        /// shows only the state passed in at build time. An off guard also gets the system warning
        /// image.
        /// </summary>
        private void AddGuardToggle(ContextMenuStrip menu, string name, string subtitle,
                                     bool on, Action onClick)
        {
            var item = new ToolStripMenuItem(name + "  ·  " + (on ? "ON" : "OFF"))
            {
                Checked  = on,
                CheckOnClick = false,
                ToolTipText = subtitle
            };
            // ToBitmap makes a new bitmap for each call.
            if (!on) item.Image = SystemIcons.Warning.ToBitmap();
            item.Click += (s, e) => onClick();
            menu.Items.Add(item);
        }

        /// <summary>
        /// Returns the cached version literal, the same string OnStartup compares against
        /// upgrade-status.json. It falls back to 1.0.0 only if the cache ends up empty.
        /// </summary>
        private static string ProductVersion()
        {
            if (_productVer != null) return _productVer;
            try
            {
                _productVer = "1.0.9.470";
            }
            catch { _productVer = "1.0.0"; }
            if (string.IsNullOrEmpty(_productVer)) _productVer = "1.0.0";
            return _productVer;
        }

        private void UpdateTrayText()
        {
            BrateLinSettings set = BrateLinSettings.Load();
            string ver = P + " v" + ProductVersion();
            int offNow = GuardsOff(set);
            _tray!.Text = offNow == 0
                ? Truncate(string.Format("{0} — All 3 guards active ({1} blocked)", ver, _blocked), 63)
                : string.Format("{0} — {1} guard{2} OFF", ver, offNow, offNow == 1 ? "" : "s");
        }

        /// <summary>
        /// Counts guards that are off. An expired license returns 3 however many guards exist, and
        /// the Script Guard counts only when AMSI is available. For example, with File on, Process
        /// off and AMSI off but unavailable, the result is 1.
        /// </summary>
        private static int GuardsOff(BrateLinSettings s)
        {
            bool licActive = true;
            try { licActive = !LicenseManager.IsExpired(LicenseManager.Load()); } catch { }
            if (!licActive) return 3; // expired license is treated as guards-off
            int off = 0;
            if (!s.RealtimeEnabled) off++;
            if (!s.ProcessGuard) off++;
            if (!s.AmsiEnabled && BrateLinSettings.AmsiAvailable) off++;
            return off;
        }

        /// <summary>
        /// Maps the off count to state 0 (none off), 1 (one or two off) or 2 (three off) and adds
        /// the taskbar theme to form a key. The icon is rebuilt only when that key changes; any
        /// error leaves the current icon in place.
        /// </summary>
        private void UpdateTrayIcon()
        {
            try
            {
                var off = GuardsOff(BrateLinSettings.Load());
                bool light = IsLightTaskbar();
                // One and two guards off share state 1, matching BuildTrayIcon, which draws the
                // same amber icon for both.
                int state = off <= 0 ? 0 : (off >= 3 ? 2 : 1);
                string key = state + ":" + (light ? "L" : "D");
                if (key == _lastTrayKey) return; // unchanged — skip costly icon rebuild
                _lastTrayKey = key;

                var prev = _tray!.Icon;
                // The new icon is assigned before the old one is disposed, so the tray never holds
                // a disposed icon.
                _tray.Icon = BuildTrayIcon(off, light);
                // Dispose the previous icon so each rebuild doesn't leak it.
                if (prev != null) { try { prev.Dispose(); } catch { } }
            }
            catch { }
        }

        // Trim this tray process's working set (throttled by the 5-minute caller).
        // Suppressed while any web/scam popup is open so a trim never lands while
        // its WebView is painting.
        private void TrimTrayMemory()
        {
            try
            {
                // Any visible WebNotifyWindow cancels the whole trim for this tick.
                foreach (Window w in Windows)
                    if (w is WebNotifyWindow && w.IsVisible) return;

                // Whole MiB, truncated: for example, 87.9 MiB logs as 87.
                long before = Environment.WorkingSet / (1024L * 1024L);

                // CompactOnce applies to the next blocking gen-2 collection only and then resets
                // itself.
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, true);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Forced, true);

                // SetProcessWorkingSetSize with (-1,-1) empties the working set.
                try
                {
                    IntPtr proc = System.Diagnostics.Process.GetCurrentProcess().Handle;
                    // Passing -1 for both the minimum and the maximum asks Windows to page out as
                    // much of the working set as it can.
                    SetProcessWorkingSetSize(proc, (IntPtr)(-1), (IntPtr)(-1));
                }
                catch { /* not supported / no permission */ }

                long after = Environment.WorkingSet / (1024L * 1024L);
                VdbLog(string.Format("[tray-trim] {0} → {1} MB (freed {2} MB).", before, after, before - after));
            }
            catch { }
        }

        /// <summary>
        /// Checks whether the current Windows token is in the built-in Administrators role; any
        /// error returns false.
        /// </summary>
        private static bool IsElevated()
        {
            try
            {
                var id = new System.Security.Principal.WindowsPrincipal(
                    System.Security.Principal.WindowsIdentity.GetCurrent());
                return id.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // ---- guard toggles (admin path: flip settings file) ----
        private void ToggleGuard(string guard, bool turnOn)
        {
            string friendly = guard == "file" ? "File Guard" : guard == "process" ? "Process Guard" : "Script Guard";
            if (!turnOn)
            {
                var confirm = System.Windows.MessageBox.Show(
                    "Turn OFF " + friendly + "?\n\nYour PC will lose this layer of protection until you turn it back on.",
                    P, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation);
                if (confirm != System.Windows.MessageBoxResult.Yes) return;
            }

            // Settings are reloaded here so the change applies to the saved file, not to a
            // caller's snapshot. An unknown guard key changes nothing but still saves.
            var s = BrateLinSettings.Load();
            if (guard == "file")         s.RealtimeEnabled = turnOn;
            else if (guard == "process") s.ProcessGuard    = turnOn;
            else if (guard == "script")  s.AmsiEnabled     = turnOn;
            s.Save();

            // Pauses the calling thread for 200 ms before UpdateTrayText and UpdateTrayIcon
            // re-read the settings file.
            System.Threading.Thread.Sleep(200);
            UpdateTrayText();
            UpdateTrayIcon();
            // Turning a guard off uses the warning icon and turning it on uses the info icon.
            _tray!.ShowBalloonTip(3000, P, friendly + (turnOn ? " turned ON." : " turned OFF."),
                                  turnOn ? ToolTipIcon.Info : ToolTipIcon.Warning);
        }

        // ---- actions / events ----
        private void OpenMainApp()
        {
            // Looks for CALRITRO.exe beside the running executable's main module, unlike
            // LaunchSelf, which uses the AppDomain base directory. It starts the program through
            // the shell; an absent file or launch error does nothing.
            try
            {
                string dir = System.IO.Path.GetDirectoryName(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName)!;
                string full = System.IO.Path.Combine(dir, "CALRITRO.exe");
                if (File.Exists(full))
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(full) { UseShellExecute = true });
            }
            catch { }
        }

        // Tray icon drawn at runtime.
        private static Icon BuildTrayIcon() => BuildTrayIcon(0, IsLightTaskbar());
        /// <summary>
        /// Both shorter overloads read the current taskbar theme; the first also assumes no guards
        /// are off.
        /// </summary>
        private static Icon BuildTrayIcon(int offCount) => BuildTrayIcon(offCount, IsLightTaskbar());
        private static Icon BuildTrayIcon(int offCount, bool lightTaskbar)
        {
            try
            {
                // Three visual states:
                //   healthy → blue shield + white check
                //   1 OFF   → amber shield + brown ! (mid-light so dark glyph stays readable)
                //   3 OFF   → red shield   + white power symbol
                string shade, glyph, glyphMode;
                // Zero or fewer off draws the check state, three or more the power state, and one
                // or two the exclamation state. Each state has a darker shade for a light taskbar
                // and a brighter one for a dark taskbar.
                if (offCount <= 0)       { shade = lightTaskbar ? "#1257D6" : "#4A86F0"; glyph = "#FFFFFF"; glyphMode = "check"; }
                else if (offCount >= 3)  { shade = lightTaskbar ? "#A32D2D" : "#E24B4A"; glyph = "#FFFFFF"; glyphMode = "power"; }
                else                     { shade = lightTaskbar ? "#BA7517" : "#EF9F27"; glyph = lightTaskbar ? "#FFFFFF" : "#412402"; glyphMode = "excl"; }

                // 32px canvas; the shield geometry is designed in 36 units.
                double k = 24.0 / 36.0;

                // Draws on a 32×32 bitmap. With k = 2/3, the shield spans 24 design units across,
                // which is 16 px before scaling.
                using (var bmp = new Bitmap(32, 32))
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);

                    // Scale around the shield's center.
                    double pivotX = 24 * k, pivotY = 23.75 * k;
                    // Scales by 1.22 around the shield's centre, about (16, 15.8) px. The outline,
                    // 5.3–26.7 px wide and 3–28.7 px tall, grows to about 3–29 px across and
                    // 0.2–31.5 px down, nearly filling the canvas.
                    float drawScale = 1.22f;
                    g.TranslateTransform((float)pivotX, (float)pivotY);
                    g.ScaleTransform(drawScale, drawScale);
                    // The translate, scale and translate-back order makes the scaling pivot on the
                    // shield's centre instead of the canvas origin.
                    g.TranslateTransform(-(float)pivotX, -(float)pivotY);

                    using (var gp = new System.Drawing.Drawing2D.GraphicsPath())
                    {
                        AddShieldPath(gp, k);
                        using (var fill = new SolidBrush(ColorTranslator.FromHtml(shade)))
                            g.FillPath(fill, gp);
                    }

                    // 3.4 design units is about 2.27 px. The 1.22 world transform also scales the
                    // pen, giving roughly 2.8 px on the canvas.
                    float strokeW = (float)(3.4 * k);
                    using (var pen = new Pen(ColorTranslator.FromHtml(glyph), strokeW))
                    {
                        pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                        pen.EndCap   = System.Drawing.Drawing2D.LineCap.Round;
                        pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;

                        // A check mark through three points: down-right from (17,24) to (22,29),
                        // then up to (31.5,18) in design units.
                        if (glyphMode == "check")
                        {
                            // Check mark.
                            g.DrawLines(pen, new[] { TP(17f, 24f, k), TP(22f, 29f, k), TP(31.5f, 18f, k) });
                        }
                        else if (glyphMode == "excl")
                        {
                            // The exclamation mark is a vertical bar from 15 to 26 plus a filled
                            // dot of radius 1.9 centred at 31.5, all on the x = 24 centre line.
                            g.DrawLine(pen, (float)(24 * k), (float)(15 * k), (float)(24 * k), (float)(26 * k));
                            float r = (float)(1.9 * k);
                            using (var f = new SolidBrush(ColorTranslator.FromHtml(glyph)))
                                g.FillEllipse(f, (float)(24 * k) - r, (float)(31.5 * k) - r, 2 * r, 2 * r);
                        }
                        else // power
                        {
                            // GDI+ angles run clockwise from the x axis with y pointing down.
                            // Starting at -55° and sweeping 290° ends at 235°, which leaves a 70°
                            // gap centred on the top. The vertical line from 13 to 24 passes
                            // through that gap, forming the power symbol.
                            g.DrawArc(pen, (float)(16.5 * k), (float)(17.5 * k), (float)(15 * k), (float)(15 * k), -55, 290);
                            g.DrawLine(pen, (float)(24 * k), (float)(13 * k), (float)(24 * k), (float)(24 * k));
                        }
                    }

                    // GetHicon creates an unmanaged icon handle. Icon.FromHandle does not own it,
                    // so the clone becomes the managed copy and the finally block frees the
                    // original with DestroyIcon.
                    nint hIcon = bmp.GetHicon();
                    try
                    {
                        using (var ico = Icon.FromHandle(hIcon))
                            return (Icon)ico.Clone();
                    }
                    finally { DestroyIcon(hIcon); }
                }
            }
            catch
            {
                // Any drawing failure falls back to the stock system shield.
                return SystemIcons.Shield;
            }
        }

        // k is the design-units -> px scale. Shorthand for placing a point on
        // the already-scaled canvas (so helpers don't each repeat the multiply).
        private static PointF TP(float x, float y, double k) => new PointF((float)(x * k), (float)(y * k));

        /// <summary>
        /// Traces a closed shield symmetric about x = 24: from the top point at 4.5, out to the
        /// shoulders at y = 10, straight down to y = 22, then Bezier curves meeting at the bottom
        /// tip (24, 43). Every coordinate is in design units multiplied by k.
        /// </summary>
        private static void AddShieldPath(System.Drawing.Drawing2D.GraphicsPath gp, double k)
        {
            gp.AddLine((float)(24 * k), (float)(4.5 * k), (float)(40 * k), (float)(10 * k));
            gp.AddLine((float)(40 * k), (float)(10 * k), (float)(40 * k), (float)(22 * k));
            gp.AddBezier((float)(40 * k), (float)(22 * k), (float)(40 * k), (float)(31.5 * k),
                         (float)(33.2 * k), (float)(38.8 * k), (float)(24 * k), (float)(43 * k));
            gp.AddBezier((float)(24 * k), (float)(43 * k), (float)(14.8 * k), (float)(38.8 * k),
                         (float)(8 * k), (float)(31.5 * k), (float)(8 * k), (float)(22 * k));
            gp.AddLine((float)(8 * k), (float)(22 * k), (float)(8 * k), (float)(10 * k));
            gp.AddLine((float)(8 * k), (float)(10 * k), (float)(24 * k), (float)(4.5 * k));
            gp.CloseFigure();
        }

        private static bool IsLightTaskbar()
        {
            // SystemUsesLightTheme = 0 → dark taskbar, anything else → light.
            // Defaults to light when the value is missing.
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    // A missing key or value, or a value that is not an int, falls through to the
                    // light default.
                    var v = key?.GetValue("SystemUsesLightTheme");
                    if (v is int i) return i != 0;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Builds a rounded rectangle from four quarter arcs, each in a 2r-square box, clockwise
        /// from the top-left corner. For example, x=0, y=0, w=20, h=10, r=3 puts 6×6 corner boxes
        /// at (0,0), (14,0), (14,4) and (0,4); r should not exceed half the shorter side.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath RoundRect(float x, float y, float w, float h, float r)
        {
            var gp = new System.Drawing.Drawing2D.GraphicsPath();
            float d = r * 2;
            gp.AddArc(x, y, d, d, 180, 90);
            gp.AddArc(x + w - d, y, d, d, 270, 90);
            gp.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            gp.AddArc(x, y + h - d, d, d, 90, 90);
            gp.CloseFigure();
            return gp;
        }

        /// <summary>
        /// Filters by source, then on the UI thread bumps the blocked count and refreshes the
        /// tooltip before checking whether notifications are on. A realtime detection with status
        /// "review" and an id goes to the Ask toast. Everything else goes to the detection toast,
        /// the scoped Activity window and a line in tray.log.
        /// </summary>
        private void OnThreat(string malware, string originalPath, string source, string status, string id,
                              string killed, string category, string preview)
        {
            // Only AMSI and real-time sources raise a tray notification.
            source = (source ?? "realtime").ToLowerInvariant();
            bool isAmsi = source == "amsi";
            bool isRealtime = source == "realtime" || source == "process" || source == "memory"
                              || source == "module" || source == "heuristic"
                              || source == "driver-guard" || source == "rootkit-guard"
                              || source == "bad-parent" || source == "dropper-parent" || source == "removal-burst";
            // Other sources return here before the counter, so they are neither counted nor
            // logged.
            if (!isAmsi && !isRealtime) return;

            // An empty path gives an empty file name instead of an exception from GetFileName.
            string file = string.IsNullOrEmpty(originalPath) ? "" : Path.GetFileName(originalPath);
            // Invoke blocks the watcher's thread until the toast is updated, which keeps
            // detections in arrival order.
            Dispatcher.Invoke(() =>
            {
                _blocked++;
                UpdateTrayText();
                // Respect the notification toggle (suppress the toast only; the
                // detection is still counted).
                if (!ShowNotificationsCached()) return;
                // A realtime detection marked "review" is a decision for the user —
                // show it in the interactive Ask toast instead of the blocked toast.
                if (isRealtime && string.Equals(status, "review", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(id))
                {
                    // The Ask path returns before the activity append and the tray.log line, so
                    // review items appear only in the Ask toast.
                    EnsureAsk();
                    _ask!.AddDetection(malware, file, originalPath, source, category, id);
                    return;
                }
                EnsureToast();
                // ExtractPid turns the killed text into a digit string or null.
                _toast!.AddDetection(malware, file, originalPath, source, status, category, id,
                                     ExtractPid(killed), preview);
                ScopedActivityAppend(id);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_trayLog)!);
                    // tray.log uses local time, unlike the UTC timestamps in the other logs.
                    File.AppendAllText(_trayLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} ACT [{status}] {malware} | {originalPath}{Environment.NewLine}");
                }
                catch { }
            });
        }

        /// <summary>
        /// Remediation lines for a detection: added to the existing detection
        /// toast (if one is open) instead of raising a separate notification.
        /// </summary>
        private void OnRemediation(string originalPath, string remLines)
        {
            // Dispatcher.Invoke (blocking) so the update lands on the UI thread
            // before the watcher moves on.
            Dispatcher.Invoke(() =>
            {
                // Reads the setting directly instead of through the 3 s cache.
                bool showN = true;
                try { showN = BrateLinSettings.Load().ShowNotifications; } catch { }
                if (!showN) return;
                // Remediation lines only extend an open detection toast; with no toast they are
                // dropped.
                if (_toast == null) return;
                _toast.AddRemediation(originalPath, remLines);
            });
        }

        /// <summary>
        /// Event log for the VDB-update poller — a stable, append-only record
        /// so a broken chain can be diagnosed without guessing which step lost
        /// the request.
        /// </summary>
        private static void VdbLog(string s)
        {
            // Each line is a round-trip UTC timestamp, two spaces and the message, ending with
            // "\n". Write errors are swallowed.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(VdbTrayLog)!);
                File.AppendAllText(VdbTrayLog, string.Format("{0:o}  {1}\n", DateTime.UtcNow, s));
            }
            catch { }
        }

        /// <summary>
        /// Seeds the last-seen phase, installed hash and pending flag from disk so the first tick
        /// compares against real state, then starts a 3 s DispatcherTimer. If seeding or timer
        /// setup throws, the error is logged and the poller does not start.
        /// </summary>
        private void StartVdbStatusPoller()
        {
            // Seed the previous-state record before the first tick.
            try
            {
                var (phase, pct, installed, sawNew, momentum) = ReadVdbState();
                _lastVdbPhase = phase;
                _lastInstalledMd5 = installed;
                _lastPending = sawNew;
                VdbLog(string.Format("[start] tray-side VDB poller armed. seed=phase='{0}' pending={1} installedMd5='{2}'",
                     phase, sawNew, installed));

                _vdbPoll = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                _vdbPoll.Tick += (s, e) => PollVdbStatus();
                _vdbPoll.Start();
            }
            catch (Exception ex)
            {
                VdbLog("[start] EXCEPTION " + ex);
            }
        }

        /// <summary>
        /// These fields hold the previous VDB snapshot, and PollVdbStatus overwrites them on every
        /// tick.
        /// </summary>
        private DispatcherTimer? _vdbPoll;
        private string _lastVdbPhase = "idle";
        private string? _lastInstalledMd5;
        private bool _lastPending;
        /// <summary>
        /// The one open VDB toast, so later states update it in place; cleared when it closes.
        /// </summary>
        private VdbToast? _activeVdbToast;
        private UsbAskToast? _usbAskToast;
        /// <summary>
        /// The open grouped web-block toast that low-stakes blocks are folded into.
        /// </summary>
        private WebBlockToast? _webBatchToast;

        /// <summary>
        /// Check for the VDB toast test flag. If found, fire all three toasts in
        /// sequence (downloading → pending → reloaded) regardless of the current
        /// VDB status. Used to verify the toast path end-to-end without waiting
        /// for a real signature update.
        /// </summary>
        private DateTime _lastTestPoll = DateTime.MinValue;
        /// <summary>
        /// Looks for engine\vdb-toast-test.flag at most once every 3 s of wall-clock time. When the
        /// flag is found, it is deleted first so it fires only once, and three toasts are scheduled
        /// at 0, 2 and 4 s. Because ShowVdbToast updates an open toast, the second and third change
        /// the first one's content while it is still open.
        /// </summary>
        private void CheckTestFlag()
        {
            try
            {
                // Throttle to once every 3 s.
                if ((DateTime.UtcNow - _lastTestPoll).TotalSeconds < 3) return;
                _lastTestPoll = DateTime.UtcNow;
                String localEngine = System.IO.Path.Combine(
                    BrateLin.Engine.BrateLinSettings.DataDir,
                    @"engine");
                String testFlag = System.IO.Path.Combine(localEngine, "vdb-toast-test.flag");
                if (File.Exists(testFlag))
                {
                    try { File.Delete(testFlag); } catch { }
                    VdbLog("[test] toast-test.flag detected — firing all 3 toasts (2s apart)");
                    // 1st toast (downloading)
                    ShowVdbToast("downloading", "Downloading Virus Database", "Test toast — bridge is alive.");

                    // 2nd toast (pending) after 2s
                    var t1 = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                    // Each one-shot timer stops itself on its first tick, so the toast fires once.
                    t1.Tick += (a, b) => { t1.Stop();
                        ShowVdbToast("pending", "New Virus Database ready", "Test toast — pending state."); };
                    t1.Start();

                    // 3rd toast (reloaded) after 4s
                    var t2 = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                    t2.Tick += (a, b) => { t2.Stop();
                        ShowVdbToast("reloaded", "Virus Database active", "Test toast — reload complete."); };
                    t2.Start();
                }
            }
            catch (Exception ex)
            {
                VdbLog("[test] EXCEPTION " + ex);
            }
        }

        /// <summary>
        /// Read new entries from vdb-events.log (lines "&lt;UTC time&gt; &lt;phase&gt; &lt;text&gt;")
        /// since the last cursor, and fire the "Virus Database active" toast for
        /// each "active" entry.
        /// </summary>
        private void ProcessVdbEventLog()
        {
            try
            {
                string eventLog = System.IO.Path.Combine(
                    BrateLin.Engine.BrateLinSettings.DataDir,
                    "vdb-events.log");
                if (!File.Exists(eventLog))
                    eventLog = System.IO.Path.Combine(
                        BrateLin.Engine.BrateLinSettings.DataDir,
                        @"engine\vdb-events.log");
                if (!File.Exists(eventLog)) return;

                // Track the last-processed timestamp (UTC ISO) in a small cursor file.
                string traySettings = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    @"EndpointAgent\Tray");
                Directory.CreateDirectory(traySettings);
                string cursor = System.IO.Path.Combine(traySettings, "vdb-events-cursor.txt");
                DateTime lastProcessed;
                // On the first run the cursor is set to now and nothing fires, so events already
                // in the log never raise toasts.
                if (!File.Exists(cursor))
                {
                    lastProcessed = DateTime.UtcNow;
                    try { File.WriteAllText(cursor, lastProcessed.ToString("o")); } catch { }
                    return;
                }
                // RoundtripKind keeps the UTC kind of the "o" strings so comparisons against UTC
                // timestamps line up. An unreadable cursor replays only the last five minutes.
                if (!DateTime.TryParse(File.ReadAllText(cursor).Trim(),
                        null, System.Globalization.DateTimeStyles.RoundtripKind, out lastProcessed))
                    lastProcessed = DateTime.UtcNow.AddMinutes(-5);

                DateTime cursorMax = lastProcessed;
                string[] lines;
                try { lines = File.ReadAllLines(eventLog); } catch { return; }
                foreach (string raw in lines)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    // A count of 3 keeps the free text after the phase whole, spaces included, in
                    // parts[2].
                    string[] parts = raw.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2) continue;
                    DateTime ts;
                    if (!DateTime.TryParse(parts[0], null, System.Globalization.DateTimeStyles.RoundtripKind, out ts)) continue;
                    if (ts <= lastProcessed) continue;
                    string phase = parts[1];
                    string sub = parts.Length >= 3 ? parts[2] : "";
                    VdbLog(string.Format("[event-log] {0:o} {1} {2} — firing matching toast", ts, phase, sub));
                    if (phase == "active")  ShowVdbToast("reloaded",  "Virus Database active", sub);
                    // Every newer line advances the cursor, even lines that raise no toast.
                    if (ts > cursorMax) cursorMax = ts;
                }
                if (cursorMax > lastProcessed)
                {
                    try { File.WriteAllText(cursor, cursorMax.ToString("o")); } catch { }
                }
            }
            catch (Exception ex)
            {
                VdbLog("[event-log] EXCEPTION " + ex);
            }
        }

        /// <summary>
        /// Read the current VDB-status snapshot from disk in one place: the
        /// phase/pct from vdb-status.json, the last-installed sig hash from
        /// vdb-installed.md5, and whether tiq.db.new exists.
        /// </summary>
        private (string phase, int pct, string installed, bool sawNew, string momentum) ReadVdbState()
        {
            try
            {
                string localEngine = System.IO.Path.Combine(
                    BrateLin.Engine.BrateLinSettings.DataDir,
                    @"engine");

                // Parse phase + pct from vdb-status.json.
                string phase = "idle";
                int pct = 0;
                string statusJson = System.IO.Path.Combine(localEngine, "vdb-status.json");
                if (File.Exists(statusJson))
                {
                    string json = File.ReadAllText(statusJson);
                    var mPhase = System.Text.RegularExpressions.Regex.Match(json, "\"phase\"\\s*:\\s*\"([^\"]+)\"");
                    var mPct = System.Text.RegularExpressions.Regex.Match(json, "\"pct\"\\s*:\\s*(\\d+)");
                    if (mPhase.Success) phase = mPhase.Groups[1].Value;
                    if (mPct.Success) int.TryParse(mPct.Groups[1].Value, out pct);
                }

                // The last-installed signature hash. Empty if missing.
                string installed = "";
                string installedMd5 = System.IO.Path.Combine(localEngine, "vdb-installed.md5");
                if (File.Exists(installedMd5))
                {
                    try { installed = File.ReadAllText(installedMd5).Trim(); } catch { }
                }

                // sawNew = the staged tiq.db.new exists.
                bool sawNew = File.Exists(System.IO.Path.Combine(localEngine, "tiq.db.new"));

                return (phase, pct, installed, sawNew, "");
            }
            catch
            {
                // Any failure returns the idle defaults.
                return ("idle", 0, "", false, "");
            }
        }

        /// <summary>
        /// Runs three stages in separate try blocks so a failure in one does not skip the others:
        /// the test flag, the event log, then the snapshot that refreshes the _last fields.
        /// </summary>
        private void PollVdbStatus()
        {
            try { CheckTestFlag(); }
            catch (Exception ex) { VdbLog("[poll] EXCEPTION " + ex); }

            try { ProcessVdbEventLog(); }
            catch (Exception ex) { VdbLog("[poll] EXCEPTION " + ex); }

            try
            {
                var (phase, pct, installed, sawNew, momentum) = ReadVdbState();
                _lastVdbPhase = phase;
                _lastInstalledMd5 = installed;
                _lastPending = sawNew;
            }
            catch (Exception ex)
            {
                VdbLog("[poll] EXCEPTION " + ex);
            }
        }

        /// <summary>
        /// Create a VdbToast with the current status — or update the existing
        /// toast if one is already open.
        /// </summary>
        private void ShowVdbToast(string kind, string title, string sub)
        {
            try
            {
                // Replace the existing toast so the title flips in place (downloading → pending → reloaded)
                if (_activeVdbToast != null)
                {
                    try {
                        _activeVdbToast.UpdateContent(kind, title, sub);
                        VdbLog(string.Format("[toast] updated existing → kind={0} title='{1}'", kind, title));
                        return;
                    } catch { /* toast was already closed, fall through and create a new one */ }
                }
                _activeVdbToast = new VdbToast(
                    new RtBridge(_quar!, OpenMainApp),
                    kind, title, sub);
                _activeVdbToast.Closed += (s, e) => { _activeVdbToast = null; };
                _activeVdbToast.Show();
                VdbLog(string.Format("[toast] created + shown kind={0} title='{1}'", kind, title));
            }
            catch (Exception ex)
            {
                VdbLog("[toast] EXCEPTION " + ex);
            }
        }

        /// <summary>
        /// Posted with InvokeAsync, so the watcher does not wait. It checks the notification
        /// setting fresh, replaces the event's numbers with the last scan_history.jsonl row when
        /// one exists, closes any tracked scan popup and shows a new one.
        /// </summary>
        private void OnScanComplete(int count, string breakdown, string mode, IntPtr hwnd)
        {
            Dispatcher.InvokeAsync(() =>
            {
                bool showN = true;
                try { showN = BrateLinSettings.Load().ShowNotifications; } catch { }
                if (!showN) return;

                // Take the toast's numbers from the last scan_history.jsonl row
                // when there is one, overriding the values the event passed in.
                try
                {
                    string histPath = System.IO.Path.Combine(BrateLinSettings.DataDir, "scan_history.jsonl");
                    if (System.IO.File.Exists(histPath))
                    {
                        string? last = null;
                        // Reads the whole history file and keeps its last non-blank line.
                        foreach (var ln in System.IO.File.ReadAllLines(histPath))
                            if (!string.IsNullOrWhiteSpace(ln)) last = ln;
                        if (!string.IsNullOrEmpty(last))
                        {
                            // A row without the fields still overrides: threats becomes 0 and mode
                            // and breakdown become empty.
                            var (threatsOverride, modeOverride, breakdownOverride) = ReadScanRun(last);
                            count = threatsOverride;
                            mode = modeOverride;
                            breakdown = breakdownOverride;
                        }
                    }
                } catch { /* reading history shouldn't block the popup */ }

                // Only ONE ScanCompleteToast should ever be on screen — otherwise
                // scans finishing seconds apart stack popups on top of each other.
                try { if (_scanToast != null) _scanToast.Close(); } catch { }
                // Cleared even if Close threw, so the new toast always becomes the tracked one.
                _scanToast = null;

                var bridge = new RtBridge(_quar!, OpenMainApp);
                var toast = new ScanCompleteToast(bridge, count, breakdown ?? "", mode ?? "", hwnd);
                toast.Closed += (s, e) =>
                {
                    // Cleared only if the field still points at this toast, so closing an older
                    // popup cannot null out a newer one.
                    if (ReferenceEquals(_scanToast, toast)) _scanToast = null;
                };
                _scanToast = toast;
                toast.Show();
            });
        }

        /// <summary>
        /// Threats neutralized: replaces any open scan popup with the
        /// "neutralized" toast (with a reboot variant).
        /// </summary>
        private void OnThreatsNeutralized(int count, string breakdown, bool reboot)
        {
            // Same replace-the-popup flow as OnScanComplete, without the history lookup.
            Dispatcher.InvokeAsync(() =>
            {
                bool showN = true;
                try { showN = BrateLinSettings.Load().ShowNotifications; } catch { }
                if (!showN) return;

                try { if (_scanToast != null) _scanToast.Close(); } catch { }
                _scanToast = null;

                var bridge = new RtBridge(_quar!, OpenMainApp);
                // The reboot variant is encoded into the mode string the toast receives.
                string mode = reboot ? "__neutralized_reboot__" : "__neutralized__";
                var toast = new ScanCompleteToast(bridge, count, breakdown ?? "", mode, IntPtr.Zero);
                toast.Closed += (s, e) =>
                {
                    if (ReferenceEquals(_scanToast, toast)) _scanToast = null;
                };
                _scanToast = toast;
                toast.Show();
            });
        }

        /// <summary>
        /// Quarantine cleared: replaces any open scan popup with the
        /// "cleared" toast.
        /// </summary>
        private void OnQuarantineCleared(int count)
        {
            // Replaces any scan popup with the "__cleared__" mode, an empty breakdown and no owner
            // window.
            Dispatcher.InvokeAsync(() =>
            {
                bool showN = true;
                try { showN = BrateLinSettings.Load().ShowNotifications; } catch { }
                if (!showN) return;

                try { if (_scanToast != null) _scanToast.Close(); } catch { }
                _scanToast = null;

                var bridge = new RtBridge(_quar!, OpenMainApp);
                var toast = new ScanCompleteToast(bridge, count, "", "__cleared__", IntPtr.Zero);
                toast.Closed += (s, e) =>
                {
                    if (ReferenceEquals(_scanToast, toast)) _scanToast = null;
                };
                _scanToast = toast;
                toast.Show();
            });
        }

        // Pulls the three display values (threat count, mode, type breakdown) from a
        // scan_history.jsonl row. Hand-rolled slicing (no JSON dependency).
        private static (int threats, string mode, string breakdown) ReadScanRun(string line)
        {
            int threats = 0;
            string mode = "";
            try
            {
                int p = line.IndexOf("\"threats\":");
                if (p >= 0)
                {
                    int i = p + "\"threats\":".Length;
                    while (i < line.Length && !char.IsDigit(line[i]) && line[i] != '-') i++;
                    int s = i;
                    while (i < line.Length && (char.IsDigit(line[i]) || line[i] == '-')) i++;
                    int.TryParse(line.Substring(s, i - s), out threats);
                }
                int m = line.IndexOf("\"mode\":\"");
                if (m >= 0)
                {
                    int i = m + "\"mode\":\"".Length;
                    var sb = new System.Text.StringBuilder();
                    while (i < line.Length && line[i] != '"') { sb.Append(line[i]); i++; }
                    mode = sb.ToString();
                }
            }
            catch { /* defaults already set */ }

            // Type breakdown: count each "cat" inside threatList[], top three
            // by count, the rest folded into "N more".
            var counts = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                // Category counting runs from threatList's opening bracket to the end of the line.
                int lp = line.IndexOf("\"threatList\":[");
                if (lp >= 0)
                {
                    int i = lp + "\"threatList\":".Length;
                    while (i < line.Length)
                    {
                        int c = line.IndexOf("\"cat\":\"", i);
                        if (c < 0) break;
                        c += "\"cat\":\"".Length;
                        var sb = new System.Text.StringBuilder();
                        while (c < line.Length && line[c] != '"') { sb.Append(line[c]); c++; }
                        string cat = sb.ToString();
                        if (cat.Length > 0)
                        {
                            int prev;
                            // Keys compare ignoring case, so "trojan" and "Trojan" merge under
                            // whichever spelling came first.
                            counts[cat] = counts.TryGetValue(cat, out prev) ? prev + 1 : 1;
                        }
                        i = c + 1;
                    }
                }
            }
            catch { }

            string breakdown = "";
            try
            {
                var sorted = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>(counts);
                // Sorted by count, highest first. List.Sort is not stable, so ties may come out in
                // either order.
                sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
                var parts = new System.Collections.Generic.List<string>();
                // For example, counts Trojan 5, Adware 2, Worm 2, Virus 1 and Spy 1 give "5 Trojan
                // · 2 Adware · 2 Worm · 2 more".
                int shown = Math.Min(3, sorted.Count);
                for (int k = 0; k < shown; k++) parts.Add(sorted[k].Value + " " + sorted[k].Key);
                if (sorted.Count > 3)
                {
                    int rest = 0;
                    for (int k = 3; k < sorted.Count; k++) rest += sorted[k].Value;
                    if (rest > 0) parts.Add(rest + " more");
                }
                breakdown = string.Join(" · ", parts);
            }
            catch { }

            return (threats, mode, breakdown);
        }

        /// <summary>
        /// Closes the tracked scan popup, then any other ScanCompleteToast still open in the
        /// application.
        /// </summary>
        private void OnScanStart(string mode)
        {
            // A new scan started: close any scan popup still on screen so the
            // new one isn't stacked on top of the previous one.
            Dispatcher.InvokeAsync(() =>
            {
                try { if (_scanToast != null) { _scanToast.Close(); _scanToast = null; } } catch { }
                try
                {
                    var app = System.Windows.Application.Current;
                    if (app == null) return;
                    // Windows are collected into a list first, because closing them while
                    // enumerating app.Windows would change the collection during the loop.
                    var toClose = new System.Collections.Generic.List<Window>();
                    foreach (Window w in app.Windows)
                        if (w is ScanCompleteToast) toClose.Add(w);
                    foreach (var w in toClose) { try { w.Close(); } catch { } }
                }
                catch { }
            });
        }

        // ---- USB Guard: 'Scan this USB now?' progress window ----
        private void OnUsbScanOpen(string root, string label)
        {
            // Posted to the dispatcher. If the normalised USB insert behavior is "off", nothing
            // opens; a settings read error lets the window open. An already open window is
            // restored from minimized and shown again instead of being duplicated.
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // USB insert behavior "off" suppresses the window.
                    try {
                        if (BrateLinSettings.NormalizeInsertBehavior(BrateLinSettings.Load().UsbInsertBehavior) == "off")
                            return;
                    } catch { }
                    if (_usbScanWindow != null)
                    {
                        try { if (_usbScanWindow.WindowState == System.Windows.WindowState.Minimized) _usbScanWindow.WindowState = System.Windows.WindowState.Normal; } catch { }
                        try { _usbScanWindow.Show(); } catch { }
                        return;
                    }
                    var bridge = new RtBridge(_quar!, OpenMainApp);
                    _usbScanWindow = new UsbScanWindow(bridge);
                    _usbScanWindow.Closed += (s, e) => { _usbScanWindow = null; };
                    _usbScanWindow.Show();
                }
                catch { }
            });
        }

        // ---- USB Guard: 'Detected media? Choose behavior' Ask toast ----
        private void OnUsbAskPrompt(string root, string label)
        {
            // Each prompt replaces the previous one, so a quick re-insert never leaves two Ask
            // toasts open.
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // If a previous USB ask toast is still up (rapid re-insert),
                    // close it before opening a fresh one.
                    if (_usbAskToast != null)
                    {
                        try { _usbAskToast.Close(); } catch { }
                        _usbAskToast = null;
                    }
                    var bridge = new RtBridge(_quar!, OpenMainApp);
                    _usbAskToast = new UsbAskToast(bridge, root, label);
                    _usbAskToast.Closed += (s, e) => { _usbAskToast = null; };
                    _usbAskToast.Show();
                }
                catch { }
            });
        }

        // ---- Web/Scam blocks: grouped-block toast ----
        // High-stakes blocks each get their own toast; the rest are folded into
        // the one grouped toast while it is open.
        private void OnWebBlock(string cat, string host, string proc, string killed)
        {
            // Categories are compared ignoring case. Malware, phishing, ip, c2 and command blocks
            // always get their own toast, even while a grouped toast is open. Any other category
            // is added to the open grouped toast through AddHost, or starts one if none is open.
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // MALWARE / PHISHING / IP / C2 / COMMAND blocks are high-stakes — each one
                    // gets its own full toast. The rest are low-stakes and fold into one
                    // grouped block toast.
                    string c = (cat ?? "").ToLowerInvariant();
                    bool individual = c == "malware" || c == "phishing" || c == "ip" || c == "c2" || c == "command";
                    if (!individual && _webBatchToast != null)
                    {
                        _webBatchToast.AddHost(cat, host);
                        return;
                    }

                    var bridge = new RtBridge(_quar!, OpenMainApp);
                    // The killed argument arrives as text; only "1" means the process was
                    // terminated.
                    var toast = new WebBlockToast(bridge, cat, host, proc, killed == "1");
                    if (!individual)
                    {
                        _webBatchToast = toast;
                        // Only a grouped toast becomes the batch holder. Individual toasts are not
                        // tracked and close on their own.
                        toast.Closed += (s, e) => { if (ReferenceEquals(_webBatchToast, toast)) _webBatchToast = null; };
                    }
                    toast.Show();
                }
                catch { /* never let the block popup take the tray down */ }
            });
        }

        // ---------------------------------------------------------------------
        //   Ransomware alert, driven by ransom-alert.json: the tray polls the
        //   file and opens the alert window when its seq advances.
        // ---------------------------------------------------------------------
        private System.Threading.Timer? _ransomAlertTimer;
        private long _lastRansomSeq = -1;
        private string? _ransomSeqStatePath;
        /// <summary>
        /// Starts at -1 and is not persisted, so a wallpaper-apply.json whose seq is 0 or more is
        /// applied once on the first poll after each launch. An absent seq reads as -1 and never
        /// applies.
        /// </summary>
        private long _lastWallpaperSeq = -1;  // seq of the last wallpaper-restore event processed
        /// <summary>
        /// SPI_SETDESKWALLPAPER sets the desktop wallpaper. The two flags save the change to the
        /// user profile and broadcast the setting change to other windows.
        /// </summary>
        private const int SPI_SETDESKWALLPAPER = 0x0014;
        private const int SPIF_UPDATEINIFILE = 0x0001;
        private const int SPIF_SENDWININICHANGE = 0x0002;

        /// <summary>
        /// Polls ransom-alert.json for a newer seq than the last one we processed
        /// and fires the alert when it finds one.
        /// </summary>
        private void PollRansomAlert()
        {
            // Also check for pending wallpaper-restore event.
            try
            {
                string wallFile = System.IO.Path.Combine(_dataDir, "wallpaper-apply.json");
                if (System.IO.File.Exists(wallFile))
                {
                    string wJson = System.IO.File.ReadAllText(wallFile);
                    long wSeq = RaLong(wJson, "seq");
                    if (wSeq > _lastWallpaperSeq)
                    {
                        _lastWallpaperSeq = wSeq;
                        try { ApplyRestoredWallpaper(); } catch { }
                    }
                }
            } catch { }

            // Poll for new ransom-alert.json content.
            try
            {
                string path = System.IO.Path.Combine(_dataDir, "ransom-alert.json");
                if (!System.IO.File.Exists(path)) return;
                string json;
                // FileShare.ReadWrite so an in-flight service write doesn't block us
                // and our read doesn't block the next write.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                using (var sr = new System.IO.StreamReader(fs))
                    json = sr.ReadToEnd();
                if (string.IsNullOrEmpty(json)) return;
                long seq = RaLong(json, "seq");
                // An absent or unparsable seq reads as -1, which is never newer than the initial
                // -1.
                if (seq <= _lastRansomSeq) return;   // no newer alert
                _lastRansomSeq = seq;
                // Persist so the next tray launch doesn't re-fire an old alert.
                try { System.IO.File.WriteAllText(_ransomSeqStatePath!, seq.ToString()); } catch { }
                string image = RaStr(json, "image"), reason = RaStr(json, "reason"),
                       trigger = RaStr(json, "trigger"), hint = RaStr(json, "hintPath"),
                       et = RaStr(json, "eventTimeUtc");
                // The flag must appear exactly as "wpRestore":true, with no spaces.
                if (json.IndexOf("\"wpRestore\":true", StringComparison.Ordinal) >= 0)
                {
                    try { ApplyRestoredWallpaper(); }
                    catch (Exception wx) { TraySelfLog("[ransom-alert] wallpaper apply failed: " + wx.Message); }
                }
                TraySelfLog("[ransom-alert] poll saw new seq=" + seq + " — dispatching alert");
                // OnRansomBlocked posts to the dispatcher again, so the window opens on a later
                // dispatcher turn.
                Dispatcher.InvokeAsync(() => OnRansomBlocked(et, image, reason, trigger, hint));
            }
            catch (Exception ex) { TraySelfLog("[ransom-alert] poll failed: " + ex.Message); }
        }

        /// <summary>
        /// Re-applies whatever image HKCU\Control Panel\Desktop\Wallpaper names. The restored image
        /// must already be recorded there. It does nothing when the value is blank or the file does
        /// not exist.
        /// </summary>
        private void ApplyRestoredWallpaper()
        {
            string? path = null;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
                    path = key?.GetValue("Wallpaper") as string;
            } catch { }
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)) return;
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
            TraySelfLog("[ransom-alert] desktop wallpaper restored: " + path);
        }

        // --- minimal JSON field readers for the ransom-alert.json contract (string / long) ---
        private static string RaStr(string json, string key)
        {
            string marker = "\"" + key + "\"";
            int i = json.IndexOf(marker, StringComparison.Ordinal); if (i < 0) return "";
            int colon = json.IndexOf(':', i + marker.Length); if (colon < 0) return "";
            int q1 = json.IndexOf('"', colon + 1); if (q1 < 0) return "";
            var sb = new System.Text.StringBuilder();
            for (int p = q1 + 1; p < json.Length; p++) { char ch = json[p]; if (ch == '\\' && p + 1 < json.Length) { sb.Append(json[++p]); continue; } if (ch == '"') break; sb.Append(ch); }
            return sb.ToString();
        }
        /// <summary>
        /// Reads unsigned digits after the colon and optional spaces or tabs. "seq": 17 gives 17,
        /// while "seq":"17" or a negative number gives -1, as does an absent key.
        /// </summary>
        private static long RaLong(string json, string key)
        {
            string marker = "\"" + key + "\"";
            int i = json.IndexOf(marker, StringComparison.Ordinal); if (i < 0) return -1;
            int colon = json.IndexOf(':', i + marker.Length); if (colon < 0) return -1;
            int p = colon + 1; while (p < json.Length && (json[p] == ' ' || json[p] == '\t')) p++;
            var sb = new System.Text.StringBuilder();
            while (p < json.Length && char.IsDigit(json[p])) sb.Append(json[p++]);
            long v; return long.TryParse(sb.ToString(), out v) ? v : -1;
        }

        /// <summary>
        /// Open / refresh the ransomware alert window. Runs on the UI dispatcher;
        /// the poller marshals here. Respects the show-notifications toggle.
        /// </summary>
        private void OnRansomBlocked(string eventTimeUtc, string image, string reason,
                                     string trigger, string hintPath)
        {
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    TraySelfLog("[ransom-alert] received ransom-blocked event (t=" + eventTimeUtc + ", trigger=" + trigger + ") — opening alert window");
                    try { if (!BrateLinSettings.Load().ShowNotifications)
                              { TraySelfLog("[ransom-alert] suppressed — Show notifications is OFF"); return; } }
                    catch { }
                    // A second alert while the window is open just shows it again; the window is
                    // not rebuilt with the new details.
                    if (_ransomAlertWindow != null)
                    {
                        // Already open — just surface it again.
                        try { _ransomAlertWindow.Show(); } catch { }
                        TraySelfLog("[ransom-alert] re-shown existing window");
                        return;
                    }
                    var bridge = new RtBridge(_quar!, OpenMainApp);
                    // Restore → Restoration Centre; guard page → main app.
                    bridge.OnOpenRansomRestore = () => Dispatcher.Invoke(OpenRansomRestore);
                    bridge.OnOpenRansomGuardPage = () => Dispatcher.Invoke(() => { try { OpenMainApp(); } catch { } });
                    _ransomAlertWindow = new RansomAlertWindow(bridge);
                    _ransomAlertWindow.Closed += (s, e) => { _ransomAlertWindow = null; };
                    _ransomAlertWindow.Show();
                    TraySelfLog("[ransom-alert] alert window shown");
                }
                catch (Exception ex) { TraySelfLog("[ransom-alert] open failed: " + ex.Message); }
            });
        }

        /// <summary>
        /// Fired when the edition changes mid-session. Shows a one-time balloon so
        /// admins don't see new menu items appear without explanation.
        /// </summary>
        private void OnTierChanged(string fromName, string toName)
        {
            // An empty fromName means there was no previous edition, so the balloon uses
            // first-activation wording.
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (_tray == null) return;
                    string title = ProdName() + " upgraded";
                    string body = string.IsNullOrEmpty(fromName)
                        ? toName + " is now active. Extra features are available in the sidebar."
                        : "You've upgraded from " + fromName + " to " + toName + ". Extra features are now available.";
                    _tray.BalloonTipTitle = title;
                    _tray.BalloonTipText = body;
                    _tray.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
                    _tray.ShowBalloonTip(9000);
                }
                catch (Exception ex) { TraySelfLog("[tier-watcher] toast failed: " + ex.Message); }
            });
        }

        /// <summary>Open the Canary paths window. Dispatcher-marshalled.</summary>
        private void OnOpenCanaryPaths()
        {
            // A second request activates the open window instead of opening a duplicate.
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    if (_canaryPathsWindow != null)
                    {
                        try { _canaryPathsWindow.Activate(); } catch { }
                        return;
                    }
                    var bridge = new RtBridge(_quar!, OpenMainApp);
                    _canaryPathsWindow = new CanaryPathsWindow(bridge);
                    _canaryPathsWindow.Closed += (s, e) => { _canaryPathsWindow = null; };
                    _canaryPathsWindow.Show();
                }
                catch (Exception ex) { TraySelfLog("[canary-paths] open failed: " + ex.Message); }
            });
        }

        /// <summary>
        /// Reached through the alert bridge on the UI thread. An open restore window is activated
        /// instead of duplicated.
        /// </summary>
        private void OpenRansomRestore()
        {
            try
            {
                if (_ransomRestoreWindow != null)
                {
                    try { _ransomRestoreWindow.Activate(); } catch { }
                    return;
                }
                var bridge = new RtBridge(_quar!, OpenMainApp);
                _ransomRestoreWindow = new RansomRestoreWindow(bridge);
                _ransomRestoreWindow.Closed += (s, e) => { _ransomRestoreWindow = null; };
                _ransomRestoreWindow.Show();
            }
            catch (Exception ex) { TraySelfLog("[ransom-restore] open failed: " + ex.Message); }
        }

        /// <summary>
        /// Builds the detection toast once. Its Activity action opens the Activity window scoped to
        /// the ids the toast passes back.
        /// </summary>
        private void EnsureToast()
        {
            if (_toast != null) return;
            var bridge = new RtBridge(_quar!, OpenMainApp);
            // Opening Activity from the toast shows the Activity window scoped
            // to the given ids.
            bridge.OnOpenActivity = ids => Dispatcher.Invoke(() => ShowActivityFull(ids));
            _toast = new ToastWindow(bridge);
        }

        // Interactive ask toast for real-time detections awaiting a decision.
        private void EnsureAsk()
        {
            // The Closed handler clears the field, so the next review detection opens a fresh Ask
            // toast.
            if (_ask == null)
            {
                _ask = new AskWindow(new RtBridge(_quar!, OpenMainApp));
                _ask.Closed += (s, e) => { _ask = null; };
            }
        }

        // Full Activity window — opened from the toast.
        private RtBridge? _activityBridge;

        /// <summary>
        /// The bridge is kept in a field so BatchIds can be changed after the window exists.
        /// </summary>
        private void EnsureActivityFull()
        {
            if (_activityFull == null)
            {
                _activityBridge = new RtBridge(_quar!, OpenMainApp);
                _activityFull = new ActivityFullWindow(_activityBridge);
                _activityFull.Closed += (s, e) => { _activityFull = null; _activityBridge = null; };
            }
        }

        // A null/blank `ids` opens the unscoped view; a comma-separated id list
        // scopes the window to exactly that batch.
        private void ShowActivityFull(string? ids = null)
        {
            // The scope is set before Show and Refresh, so the refresh already reads the new
            // batch.
            EnsureActivityFull();
            _activityBridge!.BatchIds = string.IsNullOrWhiteSpace(ids) ? null : ids;
            _activityFull!.Show();
            if (_activityFull.WindowState == System.Windows.WindowState.Minimized)
                _activityFull.WindowState = System.Windows.WindowState.Normal;
            _activityFull.Refresh();
        }

        // A detection arrived while a scoped (batch) view is open → append its id to the
        // batch list and refresh the window after a 400 ms debounce, so the new row
        // appears live. Unscoped windows are left alone.
        private System.Windows.Threading.DispatcherTimer? _activityDebounce;
        /// <summary>
        /// Appends only when a scoped window is open (BatchIds not null). An empty batch becomes
        /// just the id, otherwise ",id" is added. Each call restarts the 400 ms timer, so three
        /// detections 100 ms apart cause one refresh about 400 ms after the last.
        /// </summary>
        private void ScopedActivityAppend(string? id)
        {
            try
            {
                if (_activityFull == null || _activityBridge == null || _activityBridge.BatchIds == null
                    || string.IsNullOrEmpty(id)) return;
                _activityBridge.BatchIds = _activityBridge.BatchIds.Length == 0 ? id
                    : _activityBridge.BatchIds + "," + id;
                if (_activityDebounce == null)
                {
                    _activityDebounce = new System.Windows.Threading.DispatcherTimer
                        { Interval = TimeSpan.FromMilliseconds(400) };
                    // The one-shot tick stops itself and refreshes the window if it is still open.
                    _activityDebounce.Tick += (s, e) => { _activityDebounce.Stop(); try { _activityFull?.Refresh(); } catch { } };
                }
                _activityDebounce.Stop();
                _activityDebounce.Start();
            }
            catch { }
        }

        /// <summary>
        /// Returns the first run of two or more digits. "killed pid 4312" gives "4312", while "pid
        /// 7" gives null because a single digit is ignored.
        /// </summary>
        private static string? ExtractPid(string? killed)
        {
            if (string.IsNullOrEmpty(killed)) return null;
            var m = System.Text.RegularExpressions.Regex.Match(killed, @"\d{2,}");
            return m.Success ? m.Value : null;
        }

        /// <summary>
        /// The watcher is filtered to the flag's file name inside its folder. Created and Changed
        /// both call Dispatcher.Invoke, which blocks the watcher thread until ShowRebootPrompt
        /// runs. One write can raise several events, and each calls the prompt again.
        /// </summary>
        private void SetupRebootWatch()
        {
            try
            {
                // Watch the flag's DIRECTORY rather than the file itself, since the
                // flag may not exist yet at startup.
                string flagPath = RebootFlag.Path;
                string dir = System.IO.Path.GetDirectoryName(flagPath)!;
                System.IO.Directory.CreateDirectory(dir);
                _rebootWatch = new FileSystemWatcher(dir, System.IO.Path.GetFileName(flagPath))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                FileSystemEventHandler handler = (s, e) =>
                    Dispatcher.Invoke(ShowRebootPrompt);
                _rebootWatch.Created += handler;
                _rebootWatch.Changed += handler;
            }
            catch { }
        }

        // Show the pending-reboot reminder in the toast window when the reboot flag is set.
        private void ShowRebootPrompt()
        {
            try
            {
                // Rechecks the flag, since watcher events also fire for changes that may not leave
                // it set.
                if (!RebootFlag.IsSet()) return;
                EnsureToast();
                _toast!.ShowReboot(1);
            }
            catch { }
        }

        /// <summary>
        /// After 1.2 s a background task appends one demo quarantine entry for DetectionWatcher to
        /// pick up. After 3.5 s more it calls ExitApp through the dispatcher.
        /// </summary>
        private void RunSelfTest(string quarantineLog)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(quarantineLog)!);

            // Append one test quarantine entry, then exit.
            Task.Run(async () =>
            {
                await Task.Delay(1200);
                // In the C# literal each \\\\ becomes \\ in the file, which is the JSON escape for
                // a single backslash in the path.
                File.AppendAllText(quarantineLog,
                    "{\"id\":\"selftest.quar\",\"time\":\"selftest\",\"original\":\"C:\\\\Users\\\\demo\\\\Downloads\\\\evil.exe\",\"malware\":\"EICAR-Test-File\",\"category\":\"Test file\",\"quarantined_as\":\"x.quar\",\"status\":\"quarantined\"}\n");
                await Task.Delay(3500);
                Dispatcher.Invoke(ExitApp);
            });
        }

        /// <summary>
        /// The exit flag is written before the watchdog stops, and the listener is disposed before
        /// the icon. Watchers, timers and windows are then closed one by one, each in its own try,
        /// so a single failure does not stop the rest.
        /// </summary>
        private void ExitApp()
        {
            // Mark this tray exit as deliberate.
            try { File.WriteAllText(Path.Combine(_dataDir, "tray-exit.flag"), "1"); } catch { }
            // Stop the watchdog so it doesn't bring back the tray the user just exited.
            try { _hbWatchdog?.Dispose(); } catch { /* ignore */ }
            // Stop the TaskbarCreated listener so a late WM_TASKBARCREATED after
            // Shutdown() doesn't try to ReAdd a disposed NotifyIcon (benign race).
            try { _taskbarListener?.Dispose(); } catch { /* ignore */ }
            try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); } } catch { }
            try { _watcher?.Dispose(); } catch { }
            try { _ransomAlertTimer?.Dispose(); } catch { }
            try { _rebootWatch?.Dispose(); } catch { }
            try { if (_toast != null) { _toast.Close(); _toast = null; } } catch { }
            try { if (_ask != null) { _ask.Close(); _ask = null; } } catch { }
            try { if (_activityFull != null) { _activityFull.Close(); _activityFull = null; } } catch { }
            try { if (_usbScanWindow != null) { _usbScanWindow.Close(); _usbScanWindow = null; } } catch { }
            try { if (_ransomAlertWindow != null) { _ransomAlertWindow.Close(); _ransomAlertWindow = null; } } catch { }
            try { if (_ransomRestoreWindow != null) { _ransomRestoreWindow.Close(); _ransomRestoreWindow = null; } } catch { }
            try { if (_canaryPathsWindow != null) { _canaryPathsWindow.Close(); _canaryPathsWindow = null; } } catch { }
            try { _tierWatcher?.Dispose(); } catch { }
            try { if (_reboot != null) { _reboot.Close(); _reboot = null; } } catch { }
            // Mutex ownership is per thread, so ReleaseMutex must run on the thread that created
            // the mutex in OnStartup.
            try { if (_singleInstance != null) { _singleInstance.ReleaseMutex(); _singleInstance.Dispose(); _singleInstance = null; } } catch { }
            Shutdown();
        }

        /// <summary>
        /// A plain cut with no ellipsis; n must not be negative.
        /// </summary>
        private static string Truncate(string s, int n) => s.Length <= n ? s : s.Substring(0, n);

        /// <summary>Diagnostic-only file log (logs/tray-hb.log).</summary>
        private void TraySelfLog(string msg)
        {
            try
            {
                if (string.IsNullOrEmpty(msg)) return;
                string dir = string.IsNullOrEmpty(_dataDir)
                    ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\BRATELIN\\logs"
                    : System.IO.Path.Combine(_dataDir, "logs");
                if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(dir, "tray-hb.log"),
                    DateTime.UtcNow.ToString("o") + " " + msg + Environment.NewLine);
            }
            catch { /* diagnostics only */ }
        }

        /// <summary>
        /// Used by TrimTrayMemory to empty the working set.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessWorkingSetSize(IntPtr proc, IntPtr min, IntPtr max);

        /// <summary>
        /// Used by the startup re-assert timer to detect the taskbar window.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);

        /// <summary>
        /// Frees the HICON created by Bitmap.GetHicon in BuildTrayIcon.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError=true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The Unicode variant, which takes the wallpaper path as a string.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError=true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        // Listens for the "TaskbarCreated" broadcast so the tray icon can be
        // re-added whenever Explorer restarts.
        private sealed class TaskbarCreatedListener : System.Windows.Forms.NativeWindow, IDisposable
        {
            /// <summary>
            /// Message id from RegisterWindowMessage. It is the same for every process that
            /// registers the same string, which is how the shell's broadcast is matched.
            /// </summary>
            private readonly uint _taskbarCreatedMsg;
            private readonly Action _onCreated;

            [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            private static extern uint RegisterWindowMessage(string lpString);

            public TaskbarCreatedListener(Action onCreated)
            {
                _onCreated = onCreated;
                _taskbarCreatedMsg = RegisterWindowMessage("TaskbarCreated");
                // Default CreateParams give a hidden top-level window, and Windows broadcasts
                // TaskbarCreated to top-level windows.
                CreateHandle(new System.Windows.Forms.CreateParams());
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                // Only the TaskbarCreated broadcast runs the callback; callback errors are
                // swallowed.
                if (m.Msg == (int)_taskbarCreatedMsg)
                {
                    try { _onCreated?.Invoke(); } catch { }
                }
                // Every message, including TaskbarCreated, still goes to the default handling.
                base.WndProc(ref m);
            }

            public void Dispose()
            {
                // Destroying the handle stops further broadcasts from reaching the callback.
                try { DestroyHandle(); } catch { }
            }
        }
    }
}
