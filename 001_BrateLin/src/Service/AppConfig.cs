/*
 * Supplies the folder lists that scans and watchers walk. It writes a live progress file while the
 * boot scan runs, plants and watches hidden decoy documents whose modification signals bulk
 * encryption, and maps DNS host names to the process that recently looked them up, read from an
 * ETW trace session. The folder methods are lazy iterators that probe the disk only as they are
 * enumerated, so each pass reflects the directories present at that moment. BootScanProgress keeps
 * static counters behind one lock and is meant to be bracketed by Begin and End, with OnFile and
 * OnThreat in between. CanaryGuard raises Tripped only after Start has planted and hooked its
 * files. DnsEtwWatcher fills a concurrent map from a background trace thread, and TryAttribute
 * reads from that map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Static folder-list providers built from the system drive, each profile under its Users
    /// folder and machine-wide special folders; most paths are checked with Directory.Exists before
    /// being yielded.
    /// </summary>
    public static class AppConfig
    {
        public static IEnumerable<string> FirstRunScanFolders()
        {
            // GetPathRoot of the system directory gives a root such as C:\; the fallback applies
            // only when it returns null.
            string systemDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            string usersRoot = Path.Combine(systemDrive, "Users");
            if (Directory.Exists(usersRoot))
            {
                foreach (string profile in Directory.GetDirectories(usersRoot))
                {
                    try
                    {
                        // A profile entry that is a reparse point is skipped so a junction cannot
                        // redirect the walk elsewhere; if reading its attributes throws, the
                        // profile is skipped as well.
                        if ((new DirectoryInfo(profile).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch { continue; }
                    string[] subDirs =
                    {
                        "Downloads",
                        "Desktop",
                        Path.Combine("AppData", "Local", "Temp"),
                        Path.Combine("AppData", "Roaming"),
                        Path.Combine("AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "Startup"),
                    };
                    foreach (string sub in subDirs)
                    {
                        string p = Path.Combine(profile, sub);
                        if (Directory.Exists(p)) yield return p;
                    }
                }
            }
            // GetFolderPath returns an empty string for a folder that is not defined on the
            // machine, which is why each entry is checked for empty before Directory.Exists.
            string[] machineDirs =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            };
            foreach (string p in machineDirs)
            {
                if (!string.IsNullOrEmpty(p) && Directory.Exists(p)) yield return p;
            }
        }

        /// <summary>
        /// Yields every first-run folder first, then a few machine-wide extras, so a quick scan is
        /// always a superset of the first-run set.
        /// </summary>
        public static IEnumerable<string> QuickScanFolders()
        {
            foreach (string f in FirstRunScanFolders()) yield return f;

            string systemDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            // The Start Menu path is built by string concatenation. If CommonApplicationData is
            // empty, the result is a rooted path rather than an empty string, so only
            // Directory.Exists filters it out.
            string[] extra =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    + @"\Microsoft\Windows\Start Menu\Programs\StartUp",
                Path.Combine(systemDrive, "Temp"),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
            };
            foreach (string f in extra)
            {
                if (!string.IsNullOrEmpty(f) && Directory.Exists(f)) yield return f;
            }
        }

        /// <summary>
        /// Boot-time set: Windows System32 and Windows Temp first, then only each profile's Local
        /// Temp and Startup folders, then the common Startup folder.
        /// </summary>
        public static IEnumerable<string> BootScanFolders()
        {
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(winDir))
            {
                string system32 = Path.Combine(winDir, "System32");
                if (Directory.Exists(system32)) yield return system32;
                string winTemp = Path.Combine(winDir, "Temp");
                if (Directory.Exists(winTemp)) yield return winTemp;
            }

            string systemDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            string usersRoot = Path.Combine(systemDrive, "Users");
            if (Directory.Exists(usersRoot))
            {
                foreach (string profile in Directory.GetDirectories(usersRoot))
                {
                    try
                    {
                        if ((new DirectoryInfo(profile).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch { continue; }
                    string[] subs =
                    {
                        Path.Combine("AppData", "Local", "Temp"),
                        Path.Combine("AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "Startup"),
                    };
                    foreach (string sub in subs)
                    {
                        string p = Path.Combine(profile, sub);
                        if (Directory.Exists(p)) yield return p;
                    }
                }
            }

            string commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            if (!string.IsNullOrEmpty(commonStartup) && Directory.Exists(commonStartup)) yield return commonStartup;
        }

        // Full watch list: user land zones plus every fixed drive root other than the system drive.
        public static IEnumerable<string> ResolveWatchFolders()
        {
            // An interactive process watches only the current user's folders, and these are
            // yielded without existence checks; a non-interactive one, such as a service, walks
            // every profile instead.
            if (Environment.UserInteractive)
            {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                yield return Path.Combine(profile, "Downloads");
                yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                yield return Path.GetTempPath();
                yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            else
            {
                // Unlike the other methods, there is no fallback here if GetPathRoot returns null.
                string usersRoot = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "Users");
                if (Directory.Exists(usersRoot))
                {
                    foreach (string profile in Directory.GetDirectories(usersRoot))
                    {
                        try
                        {
                            if ((new DirectoryInfo(profile).Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        }
                        catch { continue; }
                        string[] subs =
                        {
                            "Downloads",
                            "Desktop",
                            Path.Combine("AppData", "Local", "Temp"),
                            Path.Combine("AppData", "Roaming"),
                        };
                        foreach (string sub in subs)
                        {
                            string p = Path.Combine(profile, sub);
                            if (Directory.Exists(p)) yield return p;
                        }
                    }
                }

                string winTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
                if (Directory.Exists(winTemp)) yield return winTemp;
            }

            // Every ready fixed drive is yielded as a whole root except the system drive, whose
            // relevant folders are covered above; a drive whose IsReady or DriveType throws counts
            // as unusable.
            string sysRoot = Path.GetPathRoot(Environment.SystemDirectory);
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                bool usable = false;
                try { usable = d.IsReady && d.DriveType == DriveType.Fixed; } catch { }
                if (!usable) continue;
                string root = d.RootDirectory.FullName;
                // Roots compare case-insensitively, so a root of d:\ still matches D:\.
                if (string.Equals(root, sysRoot, StringComparison.OrdinalIgnoreCase)) continue;
                yield return root;
            }
        }
    }

    // Progress file written while the boot scan runs.
    public static class BootScanProgress
    {
        /// <summary>
        /// A single lock shared by Begin, End and Flush. Monitor locks are reentrant, so Flush can
        /// take it again while Begin or End already holds it.
        /// </summary>
        private static readonly object _lock = new object();
        private static int _scanned;
        private static int _threats;
        private static DateTime _lastFlush = DateTime.MinValue;
        private static string _currentFile = "";
        private static string _startedIso = "";
        private static bool _active;

        /// <summary>
        /// Resets the counters, deletes any earlier progress file and writes a zeroed snapshot at
        /// once, so a reader never sees the totals from a previous run.
        /// </summary>
        public static void Begin()
        {
            lock (_lock)
            {
                _scanned = 0;
                _threats = 0;
                _currentFile = "";
                _active = true;
                _startedIso = DateTime.UtcNow.ToString("o");
                try { System.IO.File.Delete(System.IO.Path.Combine(BrateLinSettings.DataDir, "boot-scan-progress.txt")); } catch { }
                Flush(force: true);
            }
        }

        /// <summary>
        /// Counts one file and flushes on every 50th file or when 250 ms have passed since the last
        /// write. For example, 120 files scanned within 100 ms are written out at file 50 and file
        /// 100 only.
        /// </summary>
        public static void OnFile(string path)
        {
            // Calls made before Begin or after End are ignored.
            if (!_active) return;
            System.Threading.Interlocked.Increment(ref _scanned);
            _currentFile = path ?? "";
            DateTime now = DateTime.UtcNow;
            if (_scanned % 50 == 0 || (now - _lastFlush).TotalMilliseconds >= 250)
            {
                Flush(force: false);
            }
        }

        /// <summary>
        /// Each threat forces a write regardless of timing, so threat counts are never held back by
        /// the throttle.
        /// </summary>
        public static void OnThreat(string path, string malwareName)
        {
            if (!_active) return;
            System.Threading.Interlocked.Increment(ref _threats);
            _currentFile = path ?? "";
            // Force a flush so the threat shows up in the progress file right away.
            Flush(force: true);
        }

        /// <summary>
        /// Clears the active flag before the final flush, so the last snapshot is also the last
        /// write this class makes.
        /// </summary>
        public static void End()
        {
            lock (_lock)
            {
                _active = false;
                Flush(force: true);
            }
        }

        /// <summary>
        /// Writes one line of the form "scanned=N threats=N current=&lt;path&gt;
        /// started=&lt;iso&gt; last=&lt;iso&gt; " with a trailing space. Any exception, such as a
        /// missing data folder, is swallowed so that progress reporting never interrupts the scan.
        /// </summary>
        private static void Flush(bool force)
        {
            try
            {
                lock (_lock)
                {
                    DateTime now = DateTime.UtcNow;
                    _lastFlush = now;
                    var sb = new System.Text.StringBuilder(256);
                    sb.Append("scanned=").Append(_scanned);
                    sb.Append(" threats=").Append(_threats);
                    sb.Append(" current=").Append(_currentFile ?? "");
                    sb.Append(" started=").Append(_startedIso);
                    sb.Append(" last=").Append(now.ToString("o"));
                    sb.Append(" ");
                    // Write the whole file to a temp name first, then copy it over the live name.
                    string path = System.IO.Path.Combine(BrateLinSettings.DataDir, "boot-scan-progress.txt");
                    string tmp = path + ".tmp";
                    System.IO.File.WriteAllText(tmp, sb.ToString());
                    // If the copy fails, the previous snapshot stays in place and the temp file is
                    // still removed.
                    try { System.IO.File.Copy(tmp, path, true); } catch { }
                    try { System.IO.File.Delete(tmp); } catch { }
                }
            }
            catch { }
        }
    }

    // Ransom / bulk-encryption tripwires. Plants a small set of decoy "honeypot" documents in the user's most
    // active personal folders and watches them: any write, rename, or delete is treated as proof something
    // (almost certainly encryption-on-impact) is sweeping the documents. A trip event fires with the writer
    // process, when it can be looked up.
    public sealed class CanaryGuard : IDisposable
    {
        /// <summary>
        /// Raised on a FileSystemWatcher callback thread, not the thread that called Start.
        /// </summary>
        public event Action<TripInfo> Tripped;
        public IReadOnlyList<string> CanaryPaths { get { return _canaryPaths; } }

        private readonly Action<string> _log;
        /// <summary>
        /// Optional and may be null; it maps a canary path to the process seen writing it.
        /// </summary>
        private readonly Func<string, EtwFileWriteWatcher.WriterInfo> _lookupWriter;
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// The last trip time for each canary path, with case-insensitive keys, used by the
        /// debounce in OnCanaryEvent.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _lastTrip
            = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _canaryPaths = new List<string>();
        /// <summary>
        /// Volatile so that watcher callbacks on other threads see Stop at once.
        /// </summary>
        private volatile bool _stopped;

        public CanaryGuard(Action<string> log, Func<string, EtwFileWriteWatcher.WriterInfo> lookupWriter)
        {
            // A null log is replaced by a no-op delegate so every _log call can skip null checks.
            _log = log ?? delegate { };
            _lookupWriter = lookupWriter;
        }

        /// <summary>
        /// Plants every canary before hooking any watcher, so writing the decoys never trips the
        /// guard. An exception that escapes aborts the rest of the setup and is only logged.
        /// </summary>
        public void Start()
        {
            try
            {
                PlantCanaries();
                foreach (string f in _canaryPaths) HookWatcher(f);
                _log("[ransom-guard] canary guard armed on " + _canaryPaths.Count + " honeypot files");
            }
            catch (Exception e) { _log("[ransom-guard] canary guard start failed: " + e.Message); }
        }

        /// <summary>
        /// Sets the flag first so events already in flight return early, then disables and disposes
        /// the watchers. Planted files are left on disk.
        /// </summary>
        public void Stop()
        {
            _stopped = true;
            foreach (var w in _watchers) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
            _watchers.Clear();
        }

        public void Dispose() { Stop(); }

        /// <summary>
        /// Plants eight decoys in each profile root, then two more in each folder returned by
        /// RansomDataRoots.CanaryFolders. An existing file is kept, its content untouched, and it
        /// is still watched.
        /// </summary>
        private void PlantCanaries()
        {
            IReadOnlyList<string> homes = UserProfiles.Roots();
            // With no profile roots, the method returns before planting the data-folder decoys as
            // well.
            if (homes.Count == 0) return;

            var specs = new[]
            {
                new { Sub = @"Documents\~$WorkingCopy.docx",      Header = DocxHeader() },
                new { Sub = @"Documents\~$Spreadsheet.xlsx",      Header = XlsxHeader() },
                new { Sub = @"Documents\~$Draft.docx",            Header = DocxHeader() },
                new { Sub = @"Desktop\~$Document.pdf",            Header = PdfHeader() },
                new { Sub = @"Desktop\~$Scratch.txt",             Header = Utf8("temporary working file\r\n") },
                new { Sub = @"Pictures\~$Image1.jpg",             Header = JpgHeader() },
                new { Sub = @"Pictures\~$Image2.jpg",             Header = JpgHeader() },
                new { Sub = @"Downloads\~$Download.pdf",          Header = PdfHeader() },
            };

            foreach (string home in homes)
            {
                RemoveLegacyCanaries(home);
                foreach (var spec in specs)
                {
                    try
                    {
                        string full = Path.Combine(home, spec.Sub);
                        string dir = Path.GetDirectoryName(full);
                        // Checks the top folder (for example Documents) under the profile, so no
                        // Documents, Desktop, Pictures or Downloads folder is created in a profile
                        // that lacks one.
                        if (!Directory.Exists(Path.Combine(home, spec.Sub.Split('\\')[0]))) continue;
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        if (!File.Exists(full))
                        {
                            File.WriteAllBytes(full, BuildBody(spec.Header));
                            try { File.SetAttributes(full, FileAttributes.Hidden); } catch { }
                        }
                        // The path is recorded whether it was just written or already present,
                        // which keeps restarts watching the same files.
                        _canaryPaths.Add(full);
                    }
                    catch (Exception e) { _log("[ransom-guard] plant failed for " + spec.Sub + ": " + e.Message); }
                }
            }

            var dataSpecs = new[]
            {
                new { File = "~$ELNODOR-Accounts.xlsx", Header = XlsxHeader() },
                new { File = "~$ELNODOR-Records.docx", Header = DocxHeader() },
            };
            foreach (string dir in RansomDataRoots.CanaryFolders(12))
            {
                foreach (var spec in dataSpecs)
                {
                    try
                    {
                        if (!Directory.Exists(dir)) continue;
                        string full = Path.Combine(dir, spec.File);
                        if (!File.Exists(full))
                        {
                            File.WriteAllBytes(full, BuildBody(spec.Header));
                            try { File.SetAttributes(full, FileAttributes.Hidden); } catch { }
                        }
                        _canaryPaths.Add(full);
                    }
                    catch (Exception e) { _log("[ransom-guard] data-drive plant failed for " + dir + ": " + e.Message); }
                }
            }
        }

        /// <summary>
        /// Appends 4096 filler bytes to the header, where byte i is 'A' + (i % 26) counted from the
        /// start of the whole body. With an 8-byte header, the body is 4104 bytes and body[8] is
        /// 'I'. The output is deterministic, and RemoveLegacyCanaries depends on that.
        /// </summary>
        private static byte[] BuildBody(byte[] header)
        {
            var body = new byte[header.Length + 4096];
            Buffer.BlockCopy(header, 0, body, 0, header.Length);
            for (int i = header.Length; i < body.Length; i++) body[i] = (byte)('A' + (i % 26));
            return body;
        }

        /// <summary>
        /// Deletes a file at one of these paths only if its length and every byte equal the
        /// BuildBody output, so a user's own file with the same name is left alone. Any error skips
        /// that file.
        /// </summary>
        private void RemoveLegacyCanaries(string home)
        {
            var legacy = new[]
            {
                new { Sub = @"Documents\_TQ-Draft-Confidential.docx", Header = DocxHeader() },
                new { Sub = @"Documents\Financial-Report-2026.xlsx",   Header = XlsxHeader() },
                new { Sub = @"Documents\Contracts\NDA-Draft.docx",    Header = DocxHeader() },
                new { Sub = @"Desktop\Passwords.txt",                 Header = Utf8("username: admin\r\npassword: ChangeMe!\r\n") },
                new { Sub = @"Desktop\Bank-Statement.pdf",            Header = PdfHeader() },
                new { Sub = @"Pictures\Family-Photo-01.jpg",          Header = JpgHeader() },
                new { Sub = @"Pictures\Vacation.jpg",                 Header = JpgHeader() },
                new { Sub = @"Downloads\Invoice.pdf",                 Header = PdfHeader() },
            };
            foreach (var spec in legacy)
            {
                try
                {
                    string full = Path.Combine(home, spec.Sub);
                    if (!File.Exists(full)) continue;
                    byte[] expected = BuildBody(spec.Header);
                    var actual = File.ReadAllBytes(full);
                    if (actual.Length != expected.Length) continue;
                    bool match = true;
                    for (int i = 0; i < expected.Length; i++)
                    {
                        if (actual[i] != expected[i]) { match = false; break; }
                    }
                    if (!match) continue;
                    // Attributes are reset first because File.Delete throws on read-only files.
                    try { File.SetAttributes(full, FileAttributes.Normal); } catch { }
                    File.Delete(full);
                    _log("[ransom-guard] removed legacy canary " + spec.Sub);
                }
                catch { }
            }
        }

        private void HookWatcher(string fullPath)
        {
            try
            {
                string dir = Path.GetDirectoryName(fullPath);
                string name = Path.GetFileName(fullPath);
                if (dir == null || name == null) return;
                // Each watcher covers the canary's folder, filtered to that exact file name, so
                // other files in the folder raise no events.
                var w = new FileSystemWatcher(dir, name)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false,
                    EnableRaisingEvents = true,
                };
                w.Changed += (_, e) => OnCanaryEvent(e.FullPath, "written");
                // The old path is reported for renames so the debounce key and the report name the
                // canary itself, not its new name.
                w.Renamed += (_, e) => OnCanaryEvent(e.OldFullPath, "renamed");
                w.Deleted += (_, e) => OnCanaryEvent(e.FullPath, "deleted");
                w.Created += (_, e) => OnCanaryEvent(e.FullPath, "recreated");
                _watchers.Add(w);
            }
            catch (Exception e) { _log("[ransom-guard] canary watcher hook failed for " + fullPath + ": " + e.Message); }
        }

        /// <summary>
        /// Debounced per path: only an event at least 1500 ms after the last trip for that path
        /// fires. Events at 0, 400 and 1600 ms trip at 0 and 1600, because the skipped event at 400
        /// does not reset the timer.
        /// </summary>
        private void OnCanaryEvent(string path, string reason)
        {
            if (_stopped) return;
            DateTime now = DateTime.UtcNow;
            // Debounce: a single encrypt-in-place sweep can fire several events on the same canary.
            DateTime prev;
            if (_lastTrip.TryGetValue(path, out prev) && (now - prev).TotalMilliseconds < 1500) return;
            _lastTrip[path] = now;

            EtwFileWriteWatcher.WriterInfo w = null;
            // A failing lookup is ignored; a WriterPid of 0 and a null WriterImage mean the writer
            // is unknown, logged as "?" for the image.
            try { w = _lookupWriter != null ? _lookupWriter(path) : null; } catch { }

            var info = new TripInfo
            {
                CanaryPath = path, Reason = reason,
                WriterPid = w != null ? w.Pid : 0,
                WriterImage = w != null ? w.ImagePath : null,
                WhenUtc = now,
            };
            try
            {
                _log("[ransom-guard] CANARY TRIPPED " + reason.ToUpperInvariant() + " path=" + path +
                     " writer=" + (info.WriterImage ?? "?") + " pid=" + info.WriterPid);
                // The handler is copied to a local before the null check. Exceptions from
                // subscribers are caught and logged so the watcher thread survives them.
                var h = Tripped;
                if (h != null) h(info);
            }
            catch (Exception e) { _log("[ransom-guard] canary event handler threw: " + e.Message); }
        }

        /// <summary>
        /// A plain data record passed to Tripped subscribers, with the time of the trip in UTC.
        /// </summary>
        public sealed class TripInfo
        {
            public string CanaryPath;
            public string Reason;
            public int WriterPid;
            public string WriterImage;
            public DateTime WhenUtc;
        }

        private static byte[] Utf8(string s) { return System.Text.Encoding.UTF8.GetBytes(s); }
        private static byte[] DocxHeader() { return new byte[] { 0x50, 0x4B, 0x03, 0x04, 0x14, 0x00, 0x06, 0x00 }; }
        /// <summary>
        /// Xlsx decoys reuse the docx header bytes.
        /// </summary>
        private static byte[] XlsxHeader() { return DocxHeader(); }
        private static byte[] PdfHeader() { return Utf8("%PDF-1.4\n%âãÏÓ\n"); }
        private static byte[] JpgHeader() { return new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x49, 0x46, 0x00 }; }
    }

    // Real-time DNS-query -> process attribution via the "Microsoft-Windows-DNS-Client" ETW provider
    // (event 3006 carries PID + QueryName). Keeps the newest querying PID per host for a short time.
    internal sealed class DnsEtwWatcher
    {
        /// <summary>
        /// The newest querying PID for one host and the UTC time it was seen.
        /// </summary>
        private struct Entry { public int Pid; public DateTime Utc; }

        private readonly Action<string> _log;
        /// <summary>
        /// Host name to newest entry, case-insensitive, written by OnEvent and read by TryAttribute
        /// on other threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, Entry> _map =
            new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private System.Threading.Thread _thread;
        private volatile bool _stop;
        /// <summary>
        /// Kept so Stop can dispose the session, which makes the blocking Process call in Run
        /// return.
        /// </summary>
        private IDisposable _session;

        public DnsEtwWatcher(Action<string> log) { _log = log ?? delegate { }; }

        /// <summary>
        /// True only between a successful EnableProvider and the end of Run or a failure.
        /// </summary>
        public bool Active { get; private set; }

        public void Start()
        {
            // A background thread, so the trace never keeps the process alive on exit.
            _thread = new System.Threading.Thread(RunGuarded) { IsBackground = true, Name = "ELNODOR-DnsEtw" };
            _thread.Start();
        }

        public void Stop()
        {
            // The flag makes OnEvent drop any events still arriving, and disposing the session
            // ends the processing loop in Run.
            _stop = true;
            try { if (_session != null) _session.Dispose(); } catch { }
        }

        // Newest PID that queried this host (or a parent domain of it) within ~2 minutes.
        public bool TryAttribute(string domain, out int pid, out string image)
        {
            // Normalizes the name, then tries it and its parent domains, dropping the leftmost
            // label each time, for at most eight lookups. "cdn.a.example.com." is tried as
            // cdn.a.example.com, a.example.com, example.com, then com. Only entries under 120 s
            // old with a positive PID count. If the image lookup fails, the result is still true
            // with a null image.
            pid = 0; image = null;
            if (string.IsNullOrEmpty(domain)) return false;
            string d = domain.Trim().TrimEnd('.').ToLowerInvariant();
            DateTime now = DateTime.UtcNow;
            for (int labelCut = 0; labelCut < 8 && d.Length > 0; labelCut++)
            {
                Entry e;
                if (_map.TryGetValue(d, out e) && (now - e.Utc).TotalSeconds < 120 && e.Pid > 0)
                {
                    pid = e.Pid;
                    try { image = ProcessKiller.ImagePathForPid(e.Pid); } catch { image = null; }
                    return true;
                }
                int dot = d.IndexOf('.');
                if (dot < 0) break;
                d = d.Substring(dot + 1);
            }
            return false;
        }

        /// <summary>
        /// Any exception from session setup or processing is logged once and leaves attribution
        /// off; the thread then ends.
        /// </summary>
        private void RunGuarded()
        {
            try { Run(); }
            catch (Exception e)
            {
                Active = false;
                _log("[dns-etw] disabled (attribution off): " + e.GetType().Name + " " + e.Message);
            }
        }

        private void Run()
        {
            // Opens a trace session under a fixed name.
            using (var session = new Microsoft.Diagnostics.Tracing.Session.TraceEventSession(
                "MisaTro-DnsAttrib", Microsoft.Diagnostics.Tracing.Session.TraceEventSessionOptions.Create))
            {
                _session = session;
                // Disposing the session also stops the trace session, not just this reader.
                session.StopOnDispose = true;
                // Keyword mask = all bits.
                session.EnableProvider("Microsoft-Windows-DNS-Client",
                    Microsoft.Diagnostics.Tracing.TraceEventLevel.Verbose, unchecked((ulong)-1));
                session.Source.Dynamic.All += OnEvent;
                Active = true;
                _log("[dns-etw] DNS attribution active");
                // Blocks this thread until the session is disposed.
                session.Source.Process();
            }
            Active = false;
        }

        private void OnEvent(Microsoft.Diagnostics.Tracing.TraceEvent data)
        {
            try
            {
                if (_stop) return;
                // Only event 3006 is used; PIDs 0 to 4 (Idle and System on Windows) are ignored.
                if ((int)data.ID != 3006) return;
                int pid = data.ProcessID;
                if (pid <= 4) return;
                string name = data.PayloadByName("QueryName") as string;
                if (string.IsNullOrEmpty(name)) return;
                string host = name.Trim().TrimEnd('.').ToLowerInvariant();
                // Single-label names without a dot are not recorded.
                if (host.Length == 0 || host.IndexOf('.') < 0) return;
                _map[host] = new Entry { Pid = pid, Utc = DateTime.UtcNow };
                // Once the map holds more than 4000 hosts, each insert prunes entries older than
                // 150 s. TryAttribute already ignores anything older than 120 s, so pruning
                // removes only entries that can no longer match.
                if (_map.Count > 4000) Prune();
            }
            catch { }
        }

        private void Prune()
        {
            try
            {
                DateTime cutoff = DateTime.UtcNow.AddSeconds(-150);
                // ConcurrentDictionary allows removal during enumeration, so stale keys are
                // dropped in one pass without copying the map.
                foreach (var kv in _map)
                    if (kv.Value.Utc < cutoff) { Entry unused; _map.TryRemove(kv.Key, out unused); }
            }
            catch { }
        }
    }
}
