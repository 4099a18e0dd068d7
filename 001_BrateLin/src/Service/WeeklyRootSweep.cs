/*
 * Rescans the places files usually land or persist without ever reading the scan cache. These are
 * top-level files of fixed-drive roots, the Desktop, Documents, TEMP/TMP and Downloads trees, the
 * startup folders, Run/RunOnce targets and optionally the suspicious-autostart targets. A timer
 * thread calls TryRunIfDue 60 s after Start and then every 6 h. IsDue compares the UTC-ticks stamp
 * file with a 7-day interval, and _running keeps overlapping timer callbacks from starting a
 * second sweep. Run pulls paths lazily from EnumerateTargets and scans each one. It records clean
 * results in the cache and sends infected files not suppressed by the publisher guard to
 * quarantine, then writes the stamp. RunNow bypasses the due check, the enabled setting and the
 * latch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Periodic "freshness" sweep: re-scans the roots where malware really
    /// arrives — drive roots (top level only, not recursive), the well-known
    /// user drop zones, and the persistence locations (startup folders +
    /// Run/RunOnce targets) — without consulting the scan cache. Runs when
    /// the last pass is at least 7 days old (UTC ticks in
    /// engine\weekly-sweep.txt), checked every 6 h on a timer thread.
    /// </summary>
    public sealed class WeeklyRootSweep : IDisposable
    {
        const int IntervalDays = 7;
        static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);
        static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(60);

        readonly TQScanEngine _engine;
        readonly Quarantine _quarantine;
        readonly PublisherGuard _guard;
        readonly ScanCache _cache;
        readonly string _vdbTag;
        readonly string _stampPath;
        readonly Action<string> _log;

        System.Threading.Timer _timer;
        /// <summary>
        /// 0 or 1, switched with Interlocked by TryRunIfDue only; a sweep lasting past the next 6 h
        /// tick makes that tick return immediately.
        /// </summary>
        int _running;

        public WeeklyRootSweep(TQScanEngine engine, Quarantine quarantine, PublisherGuard guard,
            ScanCache cache, string vdbTag, string dataDir, Action<string> log)
        {
            _engine = engine;
            _quarantine = quarantine;
            _guard = guard;
            _cache = cache;
            _vdbTag = vdbTag ?? "";
            // Null tag or log are replaced here, so the rest of the class calls _log and uses
            // _vdbTag without checks.
            _log = log ?? delegate(string _) { };
            string engDir = Path.Combine(dataDir, "engine");
            // Not caught, so a directory that cannot be created makes the constructor throw.
            Directory.CreateDirectory(engDir);
            _stampPath = Path.Combine(engDir, "weekly-sweep.txt");
        }

        public void Start()
        {
            _timer = new System.Threading.Timer(delegate(object _) { TryRunIfDue(); }, null,
                FirstCheckDelay, CheckEvery);
        }
        /// <summary>
        /// Clears the field, so a later Start creates a fresh timer.
        /// </summary>
        public void Stop() { try { if (_timer != null) _timer.Dispose(); } catch { } _timer = null; }
        public void Dispose() { Stop(); }
        public void RunNow() { Run(force: true); }

        void TryRunIfDue()
        {
            try
            {
                if (!IsDue()) return;
                // The due check runs before the latch, so two callbacks can both see "due", but
                // only the one that wins the exchange sweeps.
                if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
                try { Run(force: false); }
                finally { Interlocked.Exchange(ref _running, 0); }
            }
            catch (Exception ex) { _log("[weekly] check failed: " + ex.Message); }
        }

        bool IsDue()
        {
            try
            {
                // A missing or unparseable stamp counts as due, so a fresh install sweeps at the
                // first check. A stamp 8 days old gives 8 ≥ 7 and is due; one 6.9 days old waits
                // for a later 6-hour check.
                if (!File.Exists(_stampPath)) return true;
                long ticks;
                if (!long.TryParse(File.ReadAllText(_stampPath).Trim(), out ticks)) return true;
                return (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalDays >= IntervalDays;
            }
            catch { return true; }
        }

        void WriteStamp()
        {
            // Written only at the end of a completed Run; a disabled sweep returns before this, so
            // it stays due and settings are re-read at every check.
            try { File.WriteAllText(_stampPath, DateTime.UtcNow.Ticks.ToString()); } catch { }
        }

        void Run(bool force)
        {
            // Settings are loaded per run, so changes apply on the next sweep without a restart.
            BrateLinSettings settings = BrateLinSettings.Load() ?? new BrateLinSettings();
            if (!force && !settings.WeeklyRootSweepEnabled)
            {
                return;
            }
            Stopwatch sw = Stopwatch.StartNew();
            string cfg = settings.BuildScanConfig(false);
            // With OnDemandMaxMB = 50 the limit is 52,428,800 bytes; 0 or a negative value means
            // no size limit.
            long maxBytes = settings.OnDemandMaxMB > 0 ? settings.OnDemandMaxMB * 1024L * 1024L : long.MaxValue;

            // Shared by every target source, so a file found both in a startup folder and in a Run
            // key is scanned once; the case-insensitive comparer matches Windows paths.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int scanned = 0;
            int threats = 0;

            _log(string.Format("[weekly] starting cache-ignoring sweep (interval={0}d).", IntervalDays));

            foreach (string path in EnumerateTargets(seen, settings.SuspiciousAutostartScanEnabled))
            {
                try
                {
                    FileInfo fi = new FileInfo(path);
                    if (!fi.Exists) continue;
                    // Oversized files are skipped without being counted in scanned.
                    if (fi.Length > maxBytes) continue;
                    if (OwnFileGuard.IsOwn(path)) continue;

                    ScanResult res = _engine.ScanFile(path, cfg);
                    scanned++;
                    // A verdict other than Clean or Infected is counted in scanned but not cached
                    // or acted on.
                    if (res.Verdict == ScanVerdict.Clean)
                    {
                        // The sweep never reads the cache; it only refreshes entries keyed by
                        // size, write time and signature tag so that other scans can skip these
                        // files.
                        if (_cache != null) _cache.MarkClean(path, fi.Length, fi.LastWriteTimeUtc.Ticks, _vdbTag);
                    }
                    else if (res.Verdict == ScanVerdict.Infected)
                    {
                        string pub;
                        // A suppressed detection is logged and neither counted as a threat nor
                        // removed from the cache.
                        if (_guard != null && _guard.ShouldSuppress(res, out pub))
                        {
                            _log("[weekly] allowed (trusted publisher " + pub + "): " + path);
                            continue;
                        }
                        threats++;
                        // Dropping the cache entry stops an older clean result from hiding this
                        // file from scans that do consult the cache.
                        if (_cache != null) _cache.Invalidate(path);
                        string action = BrateLinSettings.NormalizeAction(settings.OnDemandAction);
                        try
                        {
                            string qPath;
                            // The action comes from the on-demand setting, and the file is tagged
                            // with the "weekly-sweep" source.
                            _quarantine.Apply(res, action, "weekly-sweep", out qPath, null, null);
                            _log("[weekly] THREAT " + res.MalwareName + " at " + path + " -> " + action);
                        }
                        catch (Exception qex) { _log("[weekly] quarantine failed: " + qex.Message); }
                    }
                }
                catch { }
            }

            WriteStamp();
            sw.Stop();
            _log(string.Format("[weekly] sweep complete: {0} files, {1} threats, {2} ms.",
                scanned, threats, sw.ElapsedMilliseconds));
        }

        /// <summary>
        /// Each source is drained in order and filtered through seen, so the first source to yield
        /// a path claims it.
        /// </summary>
        IEnumerable<string> EnumerateTargets(HashSet<string> seen, bool autorunHeuristics)
        {
            // 1) drive roots, top-level files only (never recursive)
            foreach (string f in DriveRootTopLevel())
                if (seen.Add(f)) yield return f;

            // 2) well-known user drop zones (recursive)
            foreach (string f in DropZones())
                if (seen.Add(f)) yield return f;

            // 3) persistence: startup folders + Run/RunOnce targets
            foreach (string f in StartupFolders())
                if (seen.Add(f)) yield return f;
            foreach (string f in RegistryRunTargets())
                if (seen.Add(f)) yield return f;

            // 4) autorun heuristics (autorun_heur): the targets of the autostarts the flagger
            //    surfaces (services, tasks, Winlogon, every user's Run keys) are scanned the same way
            if (autorunHeuristics)
                foreach (SuspiciousAutostartScanner.Hit h in SuspiciousAutostartScanner.Scan(_log))
                    if (!string.IsNullOrEmpty(h.Target) && seen.Add(h.Target)) yield return h.Target;
        }

        static IEnumerable<string> DriveRootTopLevel()
        {
            DriveInfo[] drives;
            // C# forbids yield return inside a try that has a catch, so each fallible call is
            // caught on its own and its result stored before yielding.
            try { drives = DriveInfo.GetDrives(); } catch { yield break; }
            foreach (DriveInfo d in drives)
            {
                // Removable, network and optical drives are skipped, as are drives that report not
                // ready or throw on IsReady.
                if (d.DriveType != DriveType.Fixed) continue;
                bool ready;
                try { ready = d.IsReady; } catch { ready = false; }
                if (!ready) continue;
                string[] files;
                // TopDirectoryOnly: C:\x.exe is yielded, but nothing under C:\Windows.
                try { files = Directory.GetFiles(d.RootDirectory.FullName, "*", SearchOption.TopDirectoryOnly); }
                catch { continue; }
                foreach (string f in files) yield return f;
            }
        }

        static IEnumerable<string> DropZones()
        {
            // Desktop, Documents and the profile resolve for the account this process runs as;
            // TEMP and TMP often name the same folder, and the seen set in EnumerateTargets
            // removes the duplicates.
            List<string> dirs = new List<string>();
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)); } catch { }
            try { dirs.Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal)); } catch { } // Documents
            try
            {
                string tmp = Environment.GetEnvironmentVariable("TEMP");
                if (!string.IsNullOrEmpty(tmp)) dirs.Add(tmp);
            }
            catch { }
            try
            {
                string tmp = Environment.GetEnvironmentVariable("TMP");
                if (!string.IsNullOrEmpty(tmp)) dirs.Add(tmp);
            }
            catch { }
            try
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(profile)) dirs.Add(Path.Combine(profile, "Downloads"));
            }
            catch { }

            foreach (string d in dirs)
            {
                if (string.IsNullOrEmpty(d) || !Directory.Exists(d)) continue;
                foreach (string f in SafeWalk(d)) yield return f;
            }
        }

        /// <summary>Recursive walk that skips directories it cannot read.</summary>
        internal static IEnumerable<string> SafeWalk(string root)
        {
            // Depth-first with an explicit stack instead of recursion. Subdirectory and file
            // listing fail independently, so a folder whose files cannot be listed still has its
            // subfolders walked.
            Stack<string> stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                string[] subs = null;
                string[] files = null;
                try { subs = Directory.GetDirectories(dir); } catch { }
                try { files = Directory.GetFiles(dir); } catch { }
                if (files != null)
                    foreach (string f in files) yield return f;
                if (subs != null)
                    foreach (string s in subs) stack.Push(s);
            }
        }

        static IEnumerable<string> StartupFolders()
        {
            // GetFolderPath returns "" for a folder that is not available, and the loop below
            // skips it.
            string[] folders = new string[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)
            };
            foreach (string folder in folders)
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                foreach (string f in SafeWalk(folder)) yield return f;
            }
        }

        static IEnumerable<string> RegistryRunTargets()
        {
            (RegistryHive hive, RegistryView view, string subKey)[] roots = new[]
            {
                (RegistryHive.LocalMachine, RegistryView.Registry64, @"Software\Microsoft\Windows\CurrentVersion\Run"),
                (RegistryHive.LocalMachine, RegistryView.Registry64, @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
                (RegistryHive.LocalMachine, RegistryView.Registry32, @"Software\Microsoft\Windows\CurrentVersion\Run"),
                (RegistryHive.LocalMachine, RegistryView.Registry32, @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
                (RegistryHive.CurrentUser, RegistryView.Default, @"Software\Microsoft\Windows\CurrentVersion\Run"),
                (RegistryHive.CurrentUser, RegistryView.Default, @"Software\Microsoft\Windows\CurrentVersion\RunOnce"),
            };
            foreach (var r in roots)
            {
                RegistryKey baseKey = null, key = null;
                try
                {
                    baseKey = RegistryKey.OpenBaseKey(r.hive, r.view);
                    key = baseKey.OpenSubKey(r.subKey);
                }
                catch { }
                // Keys are disposed by hand before moving to the next root, including when opening
                // or listing fails.
                if (key == null) { try { if (baseKey != null) baseKey.Dispose(); } catch { } continue; }
                string[] names;
                try { names = key.GetValueNames(); }
                catch { key.Dispose(); try { if (baseKey != null) baseKey.Dispose(); } catch { } continue; }
                foreach (string name in names)
                {
                    string raw = null;
                    try { raw = key.GetValue(name) as string; } catch { }
                    // Values that are not strings come back null from the cast and are skipped.
                    if (string.IsNullOrEmpty(raw)) continue;
                    string exe = ExtractExePath(raw);
                    if (string.IsNullOrEmpty(exe)) continue;
                    if (!File.Exists(exe)) continue;
                    yield return exe;
                }
                key.Dispose();
                try { if (baseKey != null) baseKey.Dispose(); } catch { }
            }
        }

        static string ExtractExePath(string raw)
        {
            try
            {
                raw = Environment.ExpandEnvironmentVariables(raw ?? "").Trim();
                if (raw.Length == 0) return null;
                // A quoted command such as "C:\Program Files\App\app.exe" /min yields C:\Program
                // Files\App\app.exe; an empty "" gives end = 1 and falls through.
                if (raw[0] == '"')
                {
                    int end = raw.IndexOf('"', 1);
                    if (end > 1) return raw.Substring(1, end - 1);
                }
                // For an unquoted command, the first extension in this list order that appears
                // after position 0 cuts the path. For example, C:\Tools\run.exe -x gives
                // C:\Tools\run.exe.
                string[] exts = { ".exe", ".dll", ".bat", ".cmd", ".ps1", ".msi" };
                foreach (string ext in exts)
                {
                    int i = raw.IndexOf(ext, StringComparison.OrdinalIgnoreCase);
                    if (i > 0) return raw.Substring(0, i + ext.Length);
                }
                // The last resort is the text before the first space, returned only if that file
                // exists.
                int sp = raw.IndexOf(' ');
                string first = sp < 0 ? raw : raw.Substring(0, sp);
                return File.Exists(first) ? first : null;
            }
            catch { return null; }
        }
    }
}
