/*
 * Watches autostart registry locations for newly added entries and reports them to a log callback
 * and a JSON Lines events file; it also holds the process entry point. Start opens each key
 * read-only, records its current value or subkey names as a snapshot, merges names saved from
 * earlier runs, then arms a one-shot change notification per key and starts a thread that waits on
 * all of their events plus a stop event. When a key's event fires, the thread compares fresh names
 * with the snapshot, filters Microsoft-signed entries, reports the rest, replaces the snapshot,
 * rewrites the baseline file and re-arms the key. Program picks service, console or self-test mode
 * from the interactive flag and the arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Only additions are reported; names that disappear from a key are dropped from the snapshot
    /// at its next diff without any event.
    /// </summary>
    public sealed class PersistenceGuard : IDisposable
    {
        /// <summary>
        /// Sink for status lines; the constructor substitutes a no-op so callers may pass null.
        /// </summary>
        private readonly Action<string> _log;
        private Thread _thread;
        /// <summary>
        /// Set by Dispose and checked by Loop after each wake; volatile so the worker thread sees
        /// the change without a lock.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Stays null when the data directory cannot be resolved, which turns SaveBaseline into a
        /// no-op for the whole run.
        /// </summary>
        private string _baselinePath;

        // More than this many NEW entries in one check is not an attack, it is a software
        // install — summarise instead of listing, and never auto-delete.
        private const int BulkThreshold = 25;

        /// <summary>
        /// With asynchronous true this returns at once and signals hEvent on the next matching
        /// change, after which the registration is spent and must be made again.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern int RegNotifyChangeKeyValue(nint hKey, bool watchSubtree, int notifyFilter, nint hEvent, bool asynchronous);
        /// <summary>
        /// The stop event is created manual-reset so it stays signalled once set; each watch event
        /// is auto-reset so a completed wait clears it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern nint CreateEvent(nint attrs, bool manualReset, bool initialState, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetEvent(nint h);
        /// <summary>
        /// Returns the array index of the signalled handle, lowest index first when several are
        /// signalled, so the stop event at index 0 wins over pending watch events.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForMultipleObjects(uint count, nint[] handles, bool waitAll, uint ms);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint h);
        /// <summary>
        /// NAME fires when subkeys are added or deleted, which is what catches a new service;
        /// LAST_SET fires when a value is added, deleted or changed, which catches Run-key entries.
        /// </summary>
        private const int REG_NOTIFY_CHANGE_NAME = 0x1, REG_NOTIFY_CHANGE_LAST_SET = 0x4;
        private const uint INFINITE = 0xFFFFFFFF;
        /// <summary>
        /// Slot 0 of the wait array built in Loop; Dispose sets it to wake the thread.
        /// </summary>
        private nint _stopEvent = IntPtr.Zero;

        /// <summary>
        /// Filled only during Start; Loop maps wait results to this list by position, so its order
        /// must match the handle array and it must not change while the thread runs.
        /// </summary>
        private readonly List<Watch> _watches = new List<Watch>();

        public PersistenceGuard(Action<string> log) { _log = log ?? (_ => { }); }

        /// <summary>
        /// Order matters: each key's snapshot is taken as it is added, the baseline is merged in
        /// before anything can be reported, and every key is armed before the thread starts
        /// waiting. Any exception ends Start with a logged message and no thread.
        /// </summary>
        public void Start()
        {
            try
            {
                _stopEvent = CreateEvent(IntPtr.Zero, true, false, null);
                // Labels double as baseline keys: saved lines are matched to watches by exact
                // label text, so changing a label orphans the names saved under it.
                AddRunKey(RegistryHive.LocalMachine,  RegistryView.Registry64,
                          @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"HKLM\...\Run");
                AddRunKey(RegistryHive.LocalMachine,  RegistryView.Registry64,
                          @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", @"HKLM\...\RunOnce");
                AddRunKey(RegistryHive.LocalMachine,  RegistryView.Registry32,
                          @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"HKLM\Wow6432\...\Run");
                AddServiceKey();
                // Only user hives loaded at this moment get a watch; a profile loaded later is not
                // watched until Start runs again.
                foreach (string sid in LoadedUserSids())
                    AddRunKey(RegistryHive.Users, RegistryView.Default,
                              sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKU\\" + Short(sid) + "\\...\\Run");

                // With no watches no thread starts, and Dispose then only closes the stop event.
                if (_watches.Count == 0) { _log("[persistence] no keys to watch."); return; }

                // The baseline file survives a service restart — otherwise every restart
                // after the first is a blast of false positives from our own installs.
                LoadAndMergeBaseline();
                foreach (var w in _watches) Arm(w);
                _thread = new Thread(Loop) { IsBackground = true, Name = "PersistenceGuard" };
                _thread.Start();
                _log("[persistence] armed — watching " + _watches.Count + " autostart location(s).");
            }
            catch (Exception ex) { _log("[persistence] start failed: " + ex.Message); }
        }

        /// <summary>
        /// Opens the key read-only and seeds the snapshot with its current value names, so entries
        /// that already exist when the guard starts are never reported. A missing key or any
        /// registry error skips the location silently.
        /// </summary>
        private void AddRunKey(RegistryHive hive, RegistryView view, string subPath, string label)
        {
            try
            {
                var k = RegistryKey.OpenBaseKey(hive, view).OpenSubKey(subPath, false);
                if (k == null) return;
                _watches.Add(new Watch {
                    Key = k, Location = label, IsServiceKey = false,
                    Event = CreateEvent(IntPtr.Zero, false, false, null),
                    Snapshot = ValueSet(k) });
            }
            catch { }
        }

        /// <summary>
        /// Services are subkeys, so this key is tracked by subkey name rather than value name; a
        /// new subkey is a newly registered service.
        /// </summary>
        private void AddServiceKey()
        {
            try
            {
                var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                   .OpenSubKey(@"SYSTEM\CurrentControlSet\Services", false);
                if (k == null) return;
                _watches.Add(new Watch {
                    Key = k, Location = @"HKLM\...\Services", IsServiceKey = true,
                    Event = CreateEvent(IntPtr.Zero, false, false, null),
                    Snapshot = SubKeySet(k) });
            }
            catch { }
        }

        // Baseline is stored as "location\tname" lines in the data directory.
        private void LoadAndMergeBaseline()
        {
            try
            {
                // If the data directory lookup throws, the baseline is off for this run: nothing
                // is loaded and nothing is saved.
                _baselinePath = Path.Combine(BrateLinSettings.DataDir, "persistence-baseline.txt");
            }
            catch { _baselinePath = null; return; }

            try
            {
                if (File.Exists(_baselinePath))
                {
                    // Each saved name joins the watch whose label equals the text before the first
                    // tab; a line without a tab or starting with one is skipped, and a label
                    // matching no current watch is ignored, so that line is gone after the next
                    // save. Example: the line HKLM\...\Run, tab, Updater adds Updater to the
                    // 64-bit Run snapshot.
                    foreach (string line in File.ReadAllLines(_baselinePath))
                    {
                        if (string.IsNullOrEmpty(line)) continue;
                        int tab = line.IndexOf('\t');
                        if (tab <= 0) continue;
                        string loc = line.Substring(0, tab);
                        string name = line.Substring(tab + 1);
                        foreach (var w in _watches)
                        {
                            if (w.Location == loc) { w.Snapshot.Add(name); break; }
                        }
                    }
                }
            }
            catch (Exception ex) { _log("[persistence] baseline read failed: " + ex.Message); }

            // Saved even when reading failed, so after Start the file holds the union of saved and
            // current names.
            SaveBaseline();
        }

        /// <summary>
        /// Writes every watch's snapshot as label-tab-name lines into a temporary file, then puts
        /// it in place of the real file, so a write that fails partway leaves the previous baseline
        /// untouched.
        /// </summary>
        private void SaveBaseline()
        {
            if (string.IsNullOrEmpty(_baselinePath)) return;
            try
            {
                var lines = new List<string>();
                foreach (var w in _watches)
                    foreach (string n in w.Snapshot)
                        lines.Add(w.Location + "\t" + n);
                string tmp = _baselinePath + ".tmp";
                File.WriteAllLines(tmp, lines);
                if (File.Exists(_baselinePath)) File.Delete(_baselinePath);
                File.Move(tmp, _baselinePath);
            }
            catch { /* baseline loss only forfeits novelty detection for one cycle; never breaks protection */ }
        }

        /// <summary>
        /// Must be repeated after every signal because the registration ends once it fires.
        /// watchSubtree false limits it to the key itself, so edits inside an existing service's
        /// subkey do not wake the loop. Errors are swallowed and leave that key unarmed.
        /// </summary>
        private void Arm(Watch w)
        {
            try { RegNotifyChangeKeyValue(w.Key.Handle.DangerousGetHandle(), false,
                    REG_NOTIFY_CHANGE_NAME | REG_NOTIFY_CHANGE_LAST_SET, w.Event, true); } catch { }
        }

        private void Loop()
        {
            // Handle i+1 belongs to _watches[i] because the stop event takes slot 0. Example: with
            // five watches, a wait result of 3 selects _watches[2].
            var handles = new List<nint> { _stopEvent };
            foreach (var w in _watches) handles.Add(w.Event);
            var arr = handles.ToArray();
            while (!_stop)
            {
                uint r = WaitForMultipleObjects((uint)arr.Length, arr, false, INFINITE);
                // Also leaves on result 0; _stop is rechecked because Dispose sets it before
                // signalling.
                if (_stop || r == 0) break; // stop event signalled
                int idx = (int)r - 1;
                // Results that are not a watch slot, such as a failure code, fall outside this
                // range and are skipped without re-arming.
                if (idx >= 0 && idx < _watches.Count)
                {
                    var w = _watches[idx];
                    try { DiffAndReport(w); } catch { }
                    // Re-armed even when the diff threw, so one bad read does not end monitoring
                    // of the key.
                    Arm(w);
                }
            }
        }

        /// <summary>
        /// Acts only on names absent from the snapshot; a name the snapshot already holds, whether
        /// from this run or from the baseline file, is never reported again.
        /// </summary>
        private void DiffAndReport(Watch w)
        {
            var now = w.IsServiceKey ? SubKeySet(w.Key) : ValueSet(w.Key);
            // The read helpers return an empty set on error, so an empty result keeps the old
            // snapshot; replacing it would make every existing entry look new at the next change.
            if (now.Count == 0) return;

            var added = new List<string>();
            foreach (var n in now) if (!w.Snapshot.Contains(n)) added.Add(n);
            // Removals alone only refresh the snapshot in memory; the baseline file is not
            // rewritten for them.
            if (added.Count == 0) { w.Snapshot = now; return; }

            // Mass expansion = an installer did its job, not a persistence attack.
            if (added.Count > BulkThreshold)
            {
                // Strictly more than BulkThreshold: 26 additions in one wake are summarised, 25
                // are reported one by one. The snapshot and baseline still take in all of them, so
                // none is reported later.
                _log("[persistence] " + added.Count + " new entries appeared at once in " + w.Location +
                     " — that is a software install, not a single autostart. Summarised, not listed.");
                ReportBulk(added.Count, w.Location, w.IsServiceKey);
                w.Snapshot = now;
                SaveBaseline();
                return;
            }

            // Each new name is checked against the two skip rules below, where the host check
            // comes first, so an entry whose image ProcessKiller.IsForceKillableHost accepts is
            // reported even when it is signed.
            foreach (var name in added)
            {
                // For services the value is the subkey's ImagePath, for Run keys the value data
                // itself, which usually carries arguments that ResolveServiceImage strips.
                string val = w.IsServiceKey ? ServiceImagePath(w.Key, name) : ValueData(w.Key, name);

                // Stop crying wolf on legitimate Windows autostart. A newly
                // registered service whose image is a signed file under the Windows directory
                // is the OS installing its own components. Skip it, unless the image is a host
                // that runs someone else's code (cmd, powershell, rundll32, ...).
                if (w.IsServiceKey && !ProcessKiller.IsForceKillableHost(ResolveServiceImage(val)) && IsStockWindowsService(val))
                    continue;

                // Same rule for Run-key/RunOnce autostarts: a program with a valid Microsoft
                // signature registering itself there is not a persistence attack to announce,
                // unless it is such a host.
                if (!w.IsServiceKey && !ProcessKiller.IsForceKillableHost(ResolveServiceImage(val)) && IsTrustedMicrosoftAutostart(val))
                    continue;

                Report(name, val, w.Location, w.IsServiceKey);
            }
            // Skipped and reported names alike join the snapshot and baseline, so each new name is
            // handled once.
            w.Snapshot = now;
            SaveBaseline();
        }

        // A service counts as a stock Windows service ONLY when its image resolves to a REAL file
        // under the Windows directory AND it carries a trusted signature.
        private static bool IsStockWindowsService(string imagePath)
        {
            try
            {
                // Resolved first so quotes, NT prefixes and arguments are gone before the file and
                // prefix checks.
                string path = ResolveServiceImage(imagePath);
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                string sys = Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? "";
                // Without a Windows folder there is no prefix to test, so the service is treated
                // as not stock.
                if (sys.Length == 0) return false;
                // The path is already canonical (GetFullPath), so a ".." jump cannot fool this prefix check.
                if (!path.StartsWith(sys + "\\", StringComparison.OrdinalIgnoreCase)) return false;
                // Both conditions must hold: a signed image outside the Windows folder is still
                // reported as a new service.
                return CatalogTrust.IsTrustedSigned(path);
            }
            catch { return false; }
        }

        // A real file with a valid signature whose publisher names Microsoft.
        private static bool IsTrustedMicrosoftAutostart(string value)
        {
            try
            {
                string path = ResolveServiceImage(value);
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                // A null result, an invalid signature or any exception all count as not trusted,
                // so the entry is reported.
                SignerInfo s = SignatureInspector.Inspect(path);
                // The check is an exact match on the publisher name.
                return s != null && s.IsValid && !string.IsNullOrEmpty(s.Publisher)
                    && (string.Equals(s.Publisher, "Microsoft Corporation", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(s.Publisher, "Microsoft Windows", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        // Strips the quoted/\??\/\SystemRoot\ prefixes an SCM ImagePath uses and collapses
        // (GetFullPath) any ".." so the caller can compare a REAL, canonical filesystem path.
        private static string ResolveServiceImage(string imagePath)
        {
            try
            {
                string rest = (imagePath ?? "").Trim();
                if (rest.Length == 0) return null;
                // A quoted value keeps only the text between the first pair of quotes. Example:
                // "C:\Program Files\A\a.exe" -x becomes C:\Program Files\A\a.exe. An opening quote
                // with no closing one leaves the text unchanged.
                if (rest.StartsWith("\"", StringComparison.Ordinal))
                {
                    int end = rest.IndexOf('"', 1);
                    if (end > 1) rest = rest.Substring(1, end - 1);
                }
                else
                {
                    // Unquoted values are cut just after the first .exe, or failing that the first
                    // .sys, dropping arguments. Example: system32\svchost.exe -k netsvcs becomes
                    // system32\svchost.exe, which is not rooted and so is joined to the Windows
                    // folder below.
                    int e = rest.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (e < 0) e = rest.IndexOf(".sys", StringComparison.OrdinalIgnoreCase);
                    if (e > 0) rest = rest.Substring(0, e + 4);
                }
                // \??\ is four characters and is simply removed; \SystemRoot\ is twelve and is
                // replaced by the Windows folder, so \SystemRoot\System32\drivers\x.sys becomes
                // the Windows folder plus System32\drivers\x.sys.
                if (rest.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase)) rest = rest.Substring(4);
                else if (rest.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                    rest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), rest.Substring(12));
                // A single-backslash-rooted path is resolved relative to the Windows directory.
                else if (rest.StartsWith("\\", StringComparison.Ordinal) &&
                         !rest.StartsWith("\\\\", StringComparison.Ordinal))
                    rest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                        rest.TrimStart('\\'));
                else if (!Path.IsPathRooted(rest))
                    rest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), rest);
                // Variables are expanded only after the rooting checks above have run.
                rest = Environment.ExpandEnvironmentVariables(rest);
                return Path.GetFullPath(rest); // collapses any ".." so the prefix check can't be fooled
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes one summary event in place of one per entry; the caller has already logged it.
        /// Startup-key summaries obey StartupNotifyNew, service summaries are always written, and a
        /// settings load that throws counts as enabled.
        /// </summary>
        private void ReportBulk(int count, string location, bool isService)
        {
            if (!isService)
            {
                try { if (!BrateLinSettings.Load().StartupNotifyNew) return; } catch { }
            }
            try
            {
                string path = Path.Combine(BrateLinSettings.DataDir, "system-guard-events.jsonl");
                // Hand-built JSON: every field except the timestamp and the fixed module and empty
                // value goes through J, and the trailing newline keeps one event per line.
                string line = "{\"ts\":\"" + DateTime.UtcNow.ToString("o") + "\",\"module\":\"persistence\",\"kind\":"
                            + J(isService ? "bulk service install" : "bulk startup change") + ",\"name\":" + J(count + " entries added at once")
                            + ",\"value\":\"\",\"location\":" + J(location) + "}\n";
                File.AppendAllText(path, line);
            }
            catch { }
        }

        /// <summary>
        /// Logs, then appends one event line. As in ReportBulk, Run-key entries are dropped when
        /// StartupNotifyNew is off, service entries never are, and a failed settings load lets the
        /// report through.
        /// </summary>
        private void Report(string name, string value, string location, bool isService)
        {
            string kind = isService ? "service" : "startup entry";
            if (!isService)
            {
                try { if (!BrateLinSettings.Load().StartupNotifyNew) return; } catch { }
            }

            _log("[persistence] new " + kind + ": '" + name + "' -> " + value + "  (" + location + ")");
            try
            {
                string path = Path.Combine(BrateLinSettings.DataDir, "system-guard-events.jsonl");
                string line = "{\"ts\":\"" + DateTime.UtcNow.ToString("o") + "\",\"module\":\"persistence\",\"kind\":"
                            + J(kind) + ",\"name\":" + J(name) + ",\"value\":" + J(value) + ",\"location\":" + J(location) + "}\n";
                File.AppendAllText(path, line);
            }
            catch { }
        }

        private static HashSet<string> ValueSet(RegistryKey k)
        {
            // Case-insensitive, so a name whose only change is letter case is not treated as new.
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try { foreach (var n in k.GetValueNames()) s.Add(n); } catch { }
            return s;
        }

        private static HashSet<string> SubKeySet(RegistryKey k)
        {
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try { foreach (var n in k.GetSubKeyNames()) s.Add(n); } catch { }
            return s;
        }

        private static string ValueData(RegistryKey k, string name)
        {
            // A missing value gives null, which Convert.ToString turns into empty text; non-string
            // data is converted through its text form.
            try { return Convert.ToString(k.GetValue(name)); } catch { return ""; }
        }

        private static string ServiceImagePath(RegistryKey services, string svcName)
        {
            try
            {
                // Each service keeps its image in the ImagePath value of its own subkey; a missing
                // subkey or value yields empty text.
                using (var sub = services.OpenSubKey(svcName))
                    return sub != null ? Convert.ToString(sub.GetValue("ImagePath")) : "";
            }
            catch { return ""; }
        }

        private static IEnumerable<string> LoadedUserSids()
        {
            var res = new List<string>();
            try
            {
                // The S-1-5-21- prefix selects account SIDs and skips well-known ones such as
                // LocalSystem; the _Classes hives are skipped so each user gets one Run watch.
                using (var hku = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                    foreach (var n in hku.GetSubKeyNames())
                        if (n.StartsWith("S-1-5-21-") && !n.EndsWith("_Classes")) res.Add(n);
            }
            catch { }
            return res;
        }

        private static string Short(string sid)
        {
            // Keeps the last dash-separated part for the label. Example: S-1-5-21-1-2-3-1001 gives
            // a last dash at the start of -1001, so the label is user-1001.
            int i = sid.LastIndexOf('-'); return i > 0 ? "user" + sid.Substring(i) : sid;
        }

        private static string J(string v)
        {
            if (v == null) return "\"\"";
            // Backslashes are escaped before quotes so the added escapes are not doubled; CR and
            // LF become spaces so one event stays on one line. Example: C:\a"b gives "C:\\a\"b"
            // with the surrounding quotes; null gives "".
            return "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        /// <summary>
        /// Signals the stop event so the blocked wait returns, gives the thread up to 1.5 seconds,
        /// then closes keys and watch events; clearing the list means a second call finds no
        /// watches.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
            try { if (_stopEvent != IntPtr.Zero) SetEvent(_stopEvent); } catch { }
            try { _thread?.Join(1500); } catch { }
            foreach (var w in _watches)
            {
                try { w.Key?.Dispose(); } catch { }
                try { if (w.Event != IntPtr.Zero) CloseHandle(w.Event); } catch { }
            }
            try { if (_stopEvent != IntPtr.Zero) CloseHandle(_stopEvent); } catch { }
            _watches.Clear();
        }

        /// <summary>
        /// One per monitored key; Snapshot is replaced wholesale after each diff and Event is
        /// auto-reset, so a wait on it clears it.
        /// </summary>
        private sealed class Watch
        {
            public RegistryKey Key;
            public string Location;
            public bool IsServiceKey;
            public nint Event;
            public HashSet<string> Snapshot;
        }
    }

    /// <summary>
    /// Chooses between running under the service control manager, a live console session and a
    /// self-test that must see the core catch a dropped EICAR file.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            Logger.Init();

            // A background service that crashes writes nothing else — this line IS the diagnostic.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try { Logger.Info("[FATAL] unhandled exception (terminating=" + e.IsTerminating + "): " +
                                  (e.ExceptionObject is Exception x ? x.ToString() : e.ExceptionObject?.ToString() ?? "<null>")); }
                catch { }
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                // SetObserved marks the task exception as handled once it is logged.
                try { Logger.Info("[FATAL] unobserved task exception: " + e.Exception); e.SetObserved(); }
                catch { }
            };

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            bool selfTest = HasArg(args, "--selftest");
            // --selftest implies console mode, so the test runs even when the process is not
            // interactive.
            bool forceConsole = HasArg(args, "--console") || selfTest;

            // Non-interactive and no console switch: run as the Windows service.
            if (!Environment.UserInteractive && !forceConsole)
            {
                // Blocks until the service stops, then the process exits with 0.
                System.ServiceProcess.ServiceBase.Run(new ServiceHost(baseDir));
                return 0;
            }

            Console.WriteLine("=== BRATELIN  Phase D  (dual-mode host) ===");
            Console.WriteLine("Bitness : " + (Environment.Is64BitProcess ? "x64" : "x86"));
            Console.WriteLine("Mode    : " + (selfTest ? "SELFTEST" : "CONSOLE (live)"));
            Console.WriteLine("Log     : " + Logger.LogFile);
            Console.WriteLine();

            if (selfTest) return SelfTest(baseDir);
            return ConsoleLive(baseDir);
        }

        static int ConsoleLive(string baseDir)
        {
            using (var core = new AntivirusCore())
            {
                core.Start(baseDir, extraWatchRoots: null);
                Console.WriteLine("\nProtection running. Press Ctrl+C to stop.");
                var done = new System.Threading.ManualResetEvent(false);
                // Cancelling the Ctrl+C termination lets the using block dispose the core before
                // returning 0.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
                done.WaitOne();
            }
            return 0;
        }

        static int SelfTest(string baseDir)
        {
            // The test file's folder's parent is taken as the repo root, where watch-demo is
            // created for the core to watch.
            string bin = FindUp(baseDir, System.IO.Path.Combine("testfiles", "eicar_test.txt"));
            if (bin == null) { Console.WriteLine("!! could not locate testfiles\\eicar_test.txt"); return 2; }

            string eicarDir = System.IO.Path.GetDirectoryName(bin);
            string repo = System.IO.Path.GetDirectoryName(eicarDir);
            string watchDir = System.IO.Path.Combine(repo, "watch-demo");
            System.IO.Directory.CreateDirectory(watchDir);

            using (var core = new AntivirusCore())
            {
                core.Start(baseDir, extraWatchRoots: new[] { watchDir });
                // Gives the started core 400 ms before the drop.
                System.Threading.Thread.Sleep(400);

                string dropped = System.IO.Path.Combine(watchDir, "incoming_download.txt");
                Console.WriteLine("Dropping EICAR into watch-demo ...");
                System.IO.File.Copy(bin, dropped, true);

                // Passes only when the core has counted a detection and the dropped copy is gone
                // from disk, polled for up to 15 seconds.
                bool ok = WaitFor(() => core.Detected > 0 && !System.IO.File.Exists(dropped), 15000);
                Console.WriteLine();
                Console.WriteLine(string.Format("Scanned={0} Detected={1}", core.Scanned, core.Detected));
                Console.WriteLine(ok ? ">>> PHASE D (logic) PASSED" : ">>> PHASE D FAILED");
                // Exit codes: 0 pass, 1 fail, 2 test file not found.
                return ok ? 0 : 1;
            }
        }

        static string FindUp(string startDir, string relative)
        {
            var dir = new System.IO.DirectoryInfo(startDir);
            // Checks at most six directories, the start and five ancestors, stopping early at the
            // root.
            for (int i = 0; i < 6 && dir != null; i++, dir = dir.Parent)
            {
                string p = System.IO.Path.Combine(dir.FullName, relative);
                if (System.IO.File.Exists(p)) return p;
            }
            return null;
        }

        static bool HasArg(string[] args, string name)
        {
            foreach (string a in args) if (a.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static bool WaitFor(Func<bool> cond, int timeoutMs)
        {
            int deadline = Environment.TickCount + timeoutMs;
            // Polls every 100 ms and tests once more after the deadline, so a condition that turns
            // true during the last sleep still passes.
            while (Environment.TickCount < deadline) { if (cond()) return true; System.Threading.Thread.Sleep(100); }
            return cond();
        }
    }
}
