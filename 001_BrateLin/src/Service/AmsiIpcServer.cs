using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    // AMSI scan server. The AMSI client connects to \\.\pipe\ELNODOR.AM.Amsi, sends
    // the script buffer, and expects an 8-byte verdict (0 = clean, non-zero =
    // block).
    public sealed class AmsiIpcServer
    {
        public const string PipeName = "ELNODOR.AM.Amsi";
        private const uint TreqMagic = 0x54524551u; // TREQ
        private const uint TrspMagic = 0x54525350u; // TRSP

        /// <summary>
        /// 32 loops each hold at most one instance at a time, below the 64-instance cap passed to
        /// the pipe constructor.
        /// </summary>
        private const int MaxInstances = 32;
        private readonly TQScanEngine _engine;
        private readonly PublisherGuard _guard;
        private readonly Quarantine _quarantine;
        private readonly List<Thread> _threads = new List<Thread>();
        private volatile bool _running;
        private readonly object _pipesLock = new object();
        private readonly HashSet<NamedPipeServerStream> _livePipes = new HashSet<NamedPipeServerStream>();
        /// <summary>
        /// _lastBlockName and _lastBlockTick are read and written only under _dedup.
        /// </summary>
        private string _lastBlockName;
        private int _lastBlockTick;
        private readonly object _dedup = new object();
        /// <summary>
        /// May be null or replaced at any time. Evaluate reads it once per request, and null means
        /// every request is allowed.
        /// </summary>
        public volatile BrateLinSettings Settings;

        public AmsiIpcServer(TQScanEngine engine, PublisherGuard guard, Quarantine quarantine)
        {
            _engine = engine;
            _guard = guard;
            _quarantine = quarantine;
        }

        public void Start()
        {
            if (_running) return;
            _running = true;
            Logger.Info("AMSI server ready (\\\\.\\pipe\\" + PipeName + ").");
            // Accept concurrent clients (each with its own pipe instance).
            // AMSI waits on the pipe with a timeout and falls back to
            // allow-on-timeout, which is fail-open and unacceptable for a
            // ransomware defense path.
            for (int i = 0; i < MaxInstances; i++)
            {
                var t = new Thread(InstanceLoop) { IsBackground = true, Name = "BrateLin-Amsi-" + i };
                t.Start();
                lock (_threads) { _threads.Add(t); }
            }
        }

        public void Stop()
        {
            _running = false;
            // Snapshot + dispose the live pipes BEFORE acquiring _threads — InstanceLoop
            // takes _pipesLock then _threads (in its finally), so taking _threads first
            // here lets the two threads interleave A,B/B,A and deadlock under load.
            NamedPipeServerStream[] live;
            // The array is copied under the lock and disposed outside it, so Dispose never runs
            // while _pipesLock is held.
            lock (_pipesLock) { live = new NamedPipeServerStream[_livePipes.Count]; _livePipes.CopyTo(live); }
            foreach (var p in live) { try { p.Dispose(); } catch { } }
            List<Thread> threads;
            lock (_threads) { threads = new List<Thread>(_threads); _threads.Clear(); }
            // Each thread gets up to 2 s. With 32 threads, Stop can take as long as 64 s before
            // returning.
            foreach (var t in threads) { try { t.Join(2000); } catch { } }
        }

        // Pipe ACL: authenticated users can connect (so user-context
        // amsi.dll can reach us) with read/write access only; SYSTEM
        // has full control of the pipe.
        private static NamedPipeServerStream CreatePipe()
        {
            if (!PipeFactory.AclsSupported) return PipeFactory.Create(PipeName, PipeInstanceCap);
            var sec = new PipeSecurity();
            sec.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            return new NamedPipeServerStream(
                PipeName,
                PipeDirection.InOut,
                PipeInstanceCap,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                4096,
                4096,
                sec);
        }

        private static readonly object _errLogLock = new object();
        /// <summary>
        /// Starts 60 s in the past, so the first instance error is normally logged at once.
        /// </summary>
        private static int _lastErrLogTick = -60000;

        private void InstanceLoop()
        {
            while (_running)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = CreatePipe();
                    lock (_pipesLock) { _livePipes.Add(pipe); }
                    // Stop copies _livePipes to find the instances it disposes. If Stop runs
                    // between the while test and the Add above, this pipe would not be in its
                    // copy. Re-checking _running after the Add closes that window, so an instance
                    // is never left waiting after shutdown.
                    if (!_running) { lock (_pipesLock) { _livePipes.Remove(pipe); } break; }
                    // Blocks until a client connects. Stop disposes every instance in _livePipes
                    // to get threads out of this wait, and the loop then ends because _running is
                    // false.
                    pipe.WaitForConnection();
                    HandleOne(pipe);
                }
                catch (Exception ex)
                {
                    // Don't hot-loop if the pool is busy; back off briefly.
                    bool busy = ex.Message.IndexOf("pipe instances are busy", StringComparison.OrdinalIgnoreCase) >= 0;
                    // ACCESS_DENIED at CreateNamedPipe means another process already owns this
                    // named pipe (e.g. a leftover service instance still listening).
                    // We back off as with the busy case.
                    bool denied = ex is UnauthorizedAccessException
                                  || ex.Message.IndexOf("Access to the path is denied", StringComparison.OrdinalIgnoreCase) >= 0;
                    int _now = Environment.TickCount;
                    lock (_errLogLock)
                    {
                        // The throttle is static and shared by all instance loops: at most one
                        // warning per 30 s in total, however many threads fail.
                        if (_now - _lastErrLogTick > 30000)
                        {
                            string tag = busy ? " (pool busy — backing off)"
                                     : denied ? " (AMSI pipe owned by another RalvaTra instance — Script Guard still active via other instances; check for a second/leftover RalvaTra)" : "";
                            Logger.Warn("AMSI instance error: " + ex.Message + tag);
                            _lastErrLogTick = _now;
                        }
                    }
                    // Every failure sleeps, including one where CreatePipe throws, so a loop that
                    // keeps failing runs at most 5 to 10 times a second.
                    Thread.Sleep(busy ? 100 : 200);
                }
                finally
                {
                    if (pipe != null) { lock (_pipesLock) { _livePipes.Remove(pipe); } }
                    try { pipe?.Dispose(); } catch { }
                }
            }
        }

        private void HandleOne(NamedPipeServerStream pipe)
        {
            // Request: magic(4) + len(4) + name(256) + bytes(len)
            var hdr = new byte[8];
            // If any ReadExact fails (timeout, disconnect or short read), no verdict is written.
            // The instance is disposed in InstanceLoop's finally and the client gets no reply.
            if (!ReadExact(pipe, hdr, 8)) return;
            uint magic = BitConverter.ToUInt32(hdr, 0);
            // The length arrives as uint and is cast to int. Values of 0x80000000 and above become
            // negative and are caught by the len <= 0 test below.
            var len = (int)BitConverter.ToUInt32(hdr, 4);
            if (magic != TreqMagic) { Respond(pipe, 0); return; }
            // Accepted payload range is 1 to 8,388,608 bytes (HardMaxBytes = 8 * 1024 * 1024). The
            // 256-byte name is read only after this check passes.
            if (len <= 0 || len > HardMaxBytes) { Respond(pipe, 0); return; } // fail open on absurd sizes

            var nameRaw = new byte[256];
            if (!ReadExact(pipe, nameRaw, 256)) return;
            // The name field is always 256 bytes and is cut at the first NUL. With no NUL, all 256
            // bytes are used. Encoding.ASCII turns bytes above 0x7F into '?'.
            int nl = Array.IndexOf<byte>(nameRaw, 0);
            if (nl < 0) nl = 256;
            string contentName = Encoding.ASCII.GetString(nameRaw, 0, nl);

            var content = new byte[len];
            if (!ReadExact(pipe, content, len)) return;

            // Identify the submitting process. Reliable for user-context scripts;
            // for SYSTEM/service callers the client PID is often 0/unknown, so the
            // elevated path in the guard is what actually stops those.
            int callerPid = 0;
            // A pid of 0 or a failed lookup leaves callerPid at 0. That turns off the plaintext
            // heuristics, the host kill and the redrop escalation below.
            try { uint pid; if (GetNamedPipeClientProcessId(pipe.SafePipeHandle.DangerousGetHandle(), out pid)) callerPid = (int)pid; }
            catch { }

            uint verdict = 0;
            try { verdict = Evaluate(content, contentName, callerPid); }
            catch (Exception ex) { Logger.Warn("AMSI scan error: " + ex.Message); verdict = 0; } // fail OPEN
            Respond(pipe, verdict);
        }

        private uint Evaluate(byte[] content, string contentName, int callerPid)
        {
            // Settings is read once into a local. A swap of the volatile field partway through
            // then cannot mix two configurations in one verdict. A null Settings allows
            // everything.
            var s = Settings; 
            if (s == null || !s.AmsiEnabled) return 0;
            string core;
            uint ret = 0;
            // AmsiMaxMB of zero or less means 4 MiB (4,194,304 bytes). Anything above 8 MiB has no
            // effect, because HandleOne already rejects larger payloads.
            long maxBytes = (s.AmsiMaxMB > 0 ? s.AmsiMaxMB : 4) * 1024L * 1024L;
            if (!HostEnabled(s, contentName)) core = "host-off";
            else if (content.Length > maxBytes) core = "too-big";
            else
            {
                // Build a tier-aware AMSI scan config, then scan. Heuristics only
                // when Aggressive tier + AmsiScriptHeuristics is on.
                string amsiConfig = s.BuildAmsiScanConfig(s.AmsiScriptHeuristics);
                ScanResult r = _engine.ScanBuffer(content, amsiConfig, contentName);

                // PowerShell passes Unicode (UTF-16LE) buffers. Signatures written against
                // plaintext don't match the interleaved 0x00 bytes, so re-scan the buffer
                // converted to UTF-8.
                string viaTag = "raw";
                // The passes run in a fixed order: raw, UTF-16 re-encode, encoded-command unwrap,
                // plaintext heuristics. Each later pass runs only while nothing is Infected, so
                // the first hit wins and viaTag names the pass that found it.
                if (r.Verdict != ScanVerdict.Infected)
                {
                    byte[] asUtf8 = MaybeUtf16ToUtf8(content);
                    if (asUtf8 != null)
                    {
                        ScanResult r3 = _engine.ScanBuffer(asUtf8, amsiConfig, contentName);
                        if (r3.Verdict == ScanVerdict.Infected) { r = r3; viaTag = "utf16"; }
                    }
                }

                // Encoded-command unwrap. `powershell -EncodedCommand <base64>` carries a
                // UTF-16LE payload T1027.010-style. We catch the common evasion class explicitly:
                //   pwsh.exe -ExecutionPolicy Bypass -NoProfile -EncodedCommand <blob>
                //   powershell -EncodedCommand ...
                //   powershell -e <blob>                            (alias)
                if (r.Verdict != ScanVerdict.Infected)
                {
                    byte[] decoded = TryDecodeEncodedCommand(content);
                    if (decoded != null)
                    {
                        ScanResult r2 = _engine.ScanBuffer(decoded, amsiConfig, contentName);
                        if (r2.Verdict == ScanVerdict.Infected) { r = r2; viaTag = "enc-cmd"; }
                        else
                        {
                            // No signature hit — but the encoded body looks like a
                            // download-cradle (iex + webclient). That's high-confidence
                            // malicious behavior. Synthesize a detection name so the
                            // script is blocked AND surfaces in the detection log.
                            string decodedText;
                            try { decodedText = Encoding.UTF8.GetString(decoded); }
                            catch { decodedText = ""; }
                            if (LooksLikeDownloader(decodedText))
                            {
                                r = new ScanResult(contentName, ScanVerdict.Infected, "Trojan.PowerShell.EncodedDownloader", null, "Script");
                                viaTag = "enc-cmd-heur";
                            }
                        }
                    }
                }

                // Plaintext reflective-loader / AMSI-bypass heuristic for samples no signature fires on.
                //
                // Only applied when the caller is a script host, so it can neither fire against a
                // normal user application nor feed the host kill path below.
                if (r.Verdict != ScanVerdict.Infected && callerPid > 0)
                {
                    string heurName = null;
                    if (LooksLikeAmsiBypass(content))    heurName = "Trojan.Script.Evasion";
                    else if (LooksLikeReflectiveLoader(content)) heurName = "Trojan.Script.Loader";
                    if (heurName != null)
                    {
                        string img = null;
                        try { img = ProcessKiller.ImagePathForPid(callerPid); } catch { }
                        if (ProcessKiller.IsScriptHost(img))
                        {
                            r = new ScanResult(contentName, ScanVerdict.Infected, heurName, null, "Script");
                            viaTag = "amsi-heur";
                        }
                    }
                }

                if (r.Verdict != ScanVerdict.Infected) core = "clean";
                else
                {
                    string suppressReason;
                    if (_guard != null && _guard.ShouldSuppress(r, out suppressReason))
                    {
                        core = "trusted:" + suppressReason;   // signed/known publisher — allow
                    }
                    else
                    {
                        bool audit = BrateLinSettings.NormalizeAmsiMode(s.AmsiMode) == "audit";
                        // This verdict is not written here. It reaches the client only after the
                        // quarantine and notification work below, since Respond runs once Evaluate
                        // returns.
                        ret = audit ? 0u : 2u; // non-zero ⇒ AMSI_RESULT_DETECTED; Audit lets the script run
                        core = (audit ? "AUDIT:" : "BLOCK:") + r.MalwareName + "/" + viaTag;
                        string scriptPath = ResolveScriptPath(contentName, callerPid);
                        string displayPath = scriptPath ?? (LooksLikePath(contentName) ? contentName : null);
                        Logger.Threat("AMSI:" + r.MalwareName, displayPath ?? contentName, audit ? "(amsi-audit)" : "(amsi-blocked)");
                        Detections.Log("Script Guard", r.MalwareName, Detections.Category(r.MalwareName),
                                       displayPath ?? "(in-memory script)", audit ? "Audited" : "Blocked");
                        if (!audit) NotifyBlock(r.MalwareName, displayPath, BuildScriptPreview(content));
                        // FileMatchesVerdict returns false for a null path. So quarantine runs
                        // only when a resolved file on disk re-scans as Infected by itself, not
                        // merely because an in-memory buffer did.
                        if (!audit && FileMatchesVerdict(scriptPath, amsiConfig)) TryQuarantineFromAmsi(r, scriptPath);
                        // Fileless **evasion** (AMSI-bypass / reflective-loader) has no on-disk
                        // script for the quarantine path to land on — the host that ran it is still
                        // live. Kill it: it's the attacker's code, not a system component. Gated to a
                        // file-less block so we never target a real script that's still on disk.
                        if (!audit && callerPid > 0 && (scriptPath == null || viaTag == "amsi-heur"))
                        {
                            // Copied into locals so the lambda captures fixed values for this
                            // block.
                            int blockedPid = callerPid;
                            string malware = r.MalwareName;
                            new Thread(() => { try { KillFilelessHost(blockedPid, malware); } catch { } })
                            { IsBackground = true }.Start();
                        }
                        if (!audit && callerPid > 0)
                            EscalateIfRedropLoop(displayPath ?? contentName, r.MalwareName, callerPid);
                    }
                }
            }

            // Clean results are logged only while amsi-debug.flag exists; every other outcome is
            // always logged.
            if (core != "clean" || AmsiDebug())
            {
                Logger.Info(string.Format("AMSI req name='{0}' len={1} -> {2}",
                    Trunc(contentName, 48), content.Length, core));
            }

            // Diagnostic: log any scan whose caller is a script host (the processes that actually
            // feed AMSI), with or without AMSI debug mode. To avoid log spam, throttle per caller
            // pid: at most one line per 10 seconds.
            try
            {
                if (callerPid > 0)
                {
                    string cimg = null;
                    try { cimg = ProcessKiller.ImagePathForPid(callerPid); } catch { }
                    if (ProcessKiller.IsScriptHost(cimg))
                    {
                        int _now = Environment.TickCount;
                        bool _doLog = false;
                        lock (_diagThrottle)
                        {
                            int _prev;
                            // The int subtraction of TickCount values stays correct across the
                            // TickCount wrap as long as arithmetic is unchecked.
                            if (!_diagThrottle.TryGetValue(callerPid, out _prev) || (_now - _prev) > 10000) { _diagThrottle[callerPid] = _now; _doLog = true; }
                            // The whole table is cleared once it passes 300 pids. After that, each
                            // caller may log once more right away.
                            if (_diagThrottle.Count > 300) _diagThrottle.Clear();
                        }
                        if (_doLog)
                            Logger.Info(string.Format("[amsi-diag] scan by {0} pid={1} len={2} -> {3}",
                                Path.GetFileName(cimg), callerPid, content.Length, core));
                    }
                }
            }
            catch { }
            return ret;
        }

        private static readonly Dictionary<int, int> _diagThrottle = new Dictionary<int, int>();

        private static int _amsiDbg = -1;   // cached: amsi-debug.flag present
        private static DateTime _amsiDbgAt = DateTime.MinValue;
        private static bool AmsiDebug()
        {
            // The flag file is checked at most every 30 s, so creating or deleting it takes up to
            // 30 s to apply.
            if (_amsiDbg < 0 || (DateTime.UtcNow - _amsiDbgAt).TotalSeconds > 30)
            {
                try { _amsiDbg = File.Exists(Path.Combine(BrateLinSettings.DataDir, "amsi-debug.flag")) ? 1 : 0; }
                catch { _amsiDbg = 0; }
                _amsiDbgAt = DateTime.UtcNow;
            }
            return _amsiDbg == 1;
        }

        private static string Trunc(string s, int n)
        {
            if (string.IsNullOrEmpty(s)) return "(none)";
            // Example: a 60-character name logs as its first 48 characters plus "…". Null or empty
            // logs as "(none)".
            return s.Length > n ? s.Substring(0, n) + "…" : s;
        }

        // Heuristic: does contentName look like an actual filesystem path (so it can be
        // quarantined), as opposed to an AMSI provider channel name or a script fragment?
        private static bool LooksLikePath(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            // A path needs a slash or backslash, no line breaks, and fewer than 520 characters. A
            // bare stem such as "taskengine" is rejected.
            if (s.IndexOf('\\') < 0 && s.IndexOf('/') < 0) return false;
            if (s.IndexOfAny(new[] { '\r', '\n' }) >= 0) return false;
            return s.Length < 520;
        }

        // Resolve a path reported by AMSI (local, mapped drive or UNC) to a reachable
        // filesystem path, or return null if it isn't a readable file path.
        private static string ResolveReachablePath(string p)
        {
            try   // must NEVER throw — called from Evaluate on the AMSI request path
            {
                if (!LooksLikePath(p)) return null;
                if (File.Exists(p)) return p;   // fast path: already a plain, reachable file path
                // A process can hand us its OWN view of the path — its drive mapping or a
                // UNC path. Resolve either of those back to a plain local file path.
                if (p.Length >= 3 && p[1] == ':' && p[2] == '\\')
                {
                    // cap goes in as the buffer size in characters and may be updated by the call.
                    var sb = new StringBuilder(1024); int cap = sb.Capacity;
                    if (WNetGetConnectionW(p.Substring(0, 2), sb, ref cap) == 0 && sb.Length > 0)
                    {
                        string unc = sb.ToString().TrimEnd('\\') + p.Substring(2);
                        if (File.Exists(unc)) return unc;
                        string mapped;
                        if (KernelFileEtwWatcher.MapLoopbackToLocal(unc, out mapped) && File.Exists(mapped)) return mapped;
                    }
                }
                // UNC paths that point back to this machine are mapped to a local path before
                // giving up.
                if (p.StartsWith("\\\\"))
                {
                    string mapped;
                    if (KernelFileEtwWatcher.MapLoopbackToLocal(p, out mapped) && File.Exists(mapped)) return mapped;
                }
            }
            catch { }
            return null;
        }

        // The AMSI string is often just the script's stem ("taskengine"). Recover the real path from the
        // process command line. KillFilelessHost owns actual termination.
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnectionW(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// Group 1 takes double-quoted script paths, which may contain spaces. Group 2 takes
        /// unquoted tokens without spaces. Matches are tried left to right until one resolves.
        /// </summary>
        private static readonly Regex _scriptTokenRx = new Regex(
            "\"([^\"]+\\.(?:ps1|psm1|vbs|vbe|js|jse|wsf|bat|cmd|hta))\"|(\\S+\\.(?:ps1|psm1|vbs|vbe|js|jse|wsf|bat|cmd|hta))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // caller cmdline script token -> reachable file path (directly or via its drive mapping).
        private static string ResolveScriptFromCaller(int pid)
        {
            if (pid <= 0) return null;
            try
            {
                string cmd = GetProcessCommandLine(pid);
                if (string.IsNullOrEmpty(cmd)) return null;
                var m = _scriptTokenRx.Match(cmd);
                while (m.Success)
                {
                    string tok = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim().Trim('"');
                    string reach = ResolveReachablePath(tok);
                    if (reach != null) return reach;
                    m = m.NextMatch();
                }
            }
            catch { }
            return null;
        }

        // content name is the best resolved path; else recover from caller cmdline.
        private static string ResolveScriptPath(string contentName, int callerPid)
        {
            return ResolveReachablePath(contentName) ?? ResolveScriptFromCaller(callerPid);
        }

        // The on-disk file itself must carry a detection before it is acted on.
        private bool FileMatchesVerdict(string path, string amsiConfig)
        {
            try
            {
                if (path == null) return false;
                var fi = new FileInfo(path);
                // The size is checked against HardMaxBytes before ReadAllBytes, so at most 8 MiB
                // is read into memory.
                if (!fi.Exists || fi.Length > HardMaxBytes) return false;
                byte[] data = File.ReadAllBytes(path);
                if (_engine.ScanBuffer(data, amsiConfig, path).Verdict == ScanVerdict.Infected) return true;
                byte[] asUtf8 = MaybeUtf16ToUtf8(data);
                return asUtf8 != null && _engine.ScanBuffer(asUtf8, amsiConfig, path).Verdict == ScanVerdict.Infected;
            }
            catch { return false; }
        }

        private static string GetProcessCommandLine(int pid)
        {
            try
            {
                // pid is an int, so only digits are joined into the WQL text.
                using (var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT CommandLine FROM Win32_Process WHERE ProcessId=" + pid))
                {
                    // Only the first result is used; a process has at most one row per ProcessId.
                    foreach (System.Management.ManagementObject o in searcher.Get())
                        using (o) { return o["CommandLine"] as string; }
                }
            }
            catch { }
            return null;
        }

        /// <summary>Quarantine the malicious script that tripped AMSI. Same verdict
        /// already returned to AMSI → script never executes. Quarantine is the
        /// secondary action so the malicious file doesn't sit on disk for the
        /// next reboot or another user to interpret.</summary>
        private void TryQuarantineFromAmsi(ScanResult r, string contentName)
        {
            try
            {
                if (_quarantine == null) return;
                if (r == null || r.Verdict != ScanVerdict.Infected) return;
                // contentName is the bytes-source description AMSI gave us, e.g.
                // "C:\temp\evil.ps1" or "Microsoft.PowerShell.Core\FileSystem::C:\Users\x\evil.ps1".
                // Only quarantine when it looks like a real on-disk script path.
                if (string.IsNullOrWhiteSpace(contentName)) return;
                if (contentName.IndexOfAny(new[] { '\r', '\n' }) >= 0) return;
                if (!contentName.Contains("\\") && !contentName.Contains("/")) return;
                if (contentName.Length > 520) return;

                // A signature that matches inside a Windows system tree must never quarantine
                // the OS itself. Never quarantine a file from C:\Windows\System32 / SysWOW64 / WinSxS.
                {
                    // Only the "c:\windows\" prefix is matched, in lower case. The same tree
                    // reached through another drive letter or a UNC form is not caught by this
                    // check.
                    string ln = contentName.ToLowerInvariant();
                    if (ln.StartsWith("c:\\windows\\") &&
                        (ln.Contains("\\system32\\") || ln.Contains("\\syswow64\\") || ln.Contains("\\winsxs\\")))
                    {
                        Logger.Info("[amsi-quar] skipped (Windows system dir): " + contentName);
                        return;
                    }
                }

                // Skip our own quarantine + AMSI staging dirs.
                {
                    var cn = contentName.ToLowerInvariant();
                    if (cn.Contains("\\bratelin\\quarantine\\") || cn.Contains("\\tqav\\")) return;
                }

                // Don't quarantine if the file no longer exists (PowerShell often passes a
                // virtual path or pre-loaded script body name).
                if (!File.Exists(contentName))
                {
                    Logger.Info("[amsi-quar] file no longer on disk: " + contentName);
                    return;
                }

                // Per-path dedup: PowerShell may eval the same script several times within
                // a single command and we'd quarantine the same path repeatedly. 60s window.
                int now = Environment.TickCount;
                var key = contentName.ToLowerInvariant();
                int prev;
                // Per-path dedup on the lower-cased path: a second hit for the same file within
                // 60,000 ms does nothing.
                if (_amsiQuarDedup.TryGetValue(key, out prev) && (now - prev) < AmsiQuarDedupMs)
                {
                    return;   // already handled recently — silent skip
                }
                _amsiQuarDedup[key] = now;
                // Cap the cache size so we don't leak if a flood of unique paths arrives.
                if (_amsiQuarDedup.Count > 200)
                {
                    foreach (var kv in _amsiQuarDedup)
                    {
                        if ((now - kv.Value) > 300000) { int _o; _amsiQuarDedup.TryRemove(kv.Key, out _o); }
                    }
                }

                // A result is built with the resolved path as its subject, so quarantine acts on
                // the file and not on the AMSI content name.
                var synthetic = new ScanResult(contentName, ScanVerdict.Infected, r.MalwareName, r.RawJson ?? "", r.Category ?? "Script");
                string quarMode = "quarantine";

                // Implicated system files get CURED in place, never quarantined. EXCEPTION: in-place
                // infectors (virus family) — if the cure fails they're quarantined anyway (reversible).
                string sysGate;
                // System-file flow: a cure in place ends here. If the cure fails, non-infector
                // families are only alerted, while in-place infectors fall through to quarantine.
                if (SystemFileProtectionGate.ShouldSkipQuarantine(contentName, r.MalwareName, out sysGate))
                {
                    if (CureScanner.TryCure(contentName, r.MalwareName, "sysfile-amsi"))
                    {
                        Logger.Info("[sysprotect] CURED in place (AMSI) " + contentName + " → " + r.MalwareName);
                        return;
                    }
                    if (!SystemFileProtectionGate.IsInPlaceInfector(r.MalwareName))
                    {
                        Logger.Info("[sysprotect] ALERT (not quarantined via AMSI) " + contentName + " → " + r.MalwareName + " · " + sysGate);
                        try { _quarantine.LogAlert("SysFile.Infected", contentName, r.MalwareName, "sysprotect"); } catch { }
                        return;
                    }
                    Logger.Info("[sysprotect] CURE FAILED on in-place infector — quarantining (reversible, AMSI): " + contentName + " → " + r.MalwareName);
                }

                string q;
                string qMsg = _quarantine.Apply(synthetic, quarMode, "amsi", out q);
                Logger.Info("[amsi-quar] " + contentName + " -> " + (qMsg ?? "(" + q + ")"));

                // PERSISTENCE also has to go for an on-disk script — otherwise it's quaran-
                // tined today and re-laid by its autostart entry tomorrow. The file was OURS
                // (a content name that resolved to a real local path), so the owner-guard is moot.
                try
                {
                    // forceOn: true runs the persistence sweep whatever the remediation settings
                    // say.
                    var pol = RemediationPolicy.FromSettings(Settings, forceOn: true);
                    var rr = JrRemediate.ForFile(contentName, r.MalwareName, knownOurs: true, pol,
                                                  (Action<string>)Logger.Info);
                    if (rr != null && rr.Removed.Count > 0)
                        Logger.Info("[amsi-quar] persistence cleaned: " + rr.Summary());
                    if (rr != null && rr.RebootNeeded)
                        Logger.Info("[amsi-quar] reboot required to finish removal");
                }
                catch (Exception rex) { Logger.Info("[amsi-quar] persistence sweep error: " + rex.Message); }
            }
            catch (Exception e)
            {
                Logger.Info("[amsi-quar] error: " + e.Message);
            }
        }

        // Tamper/bypass markers. Matching one of these means the script is trying to blind AMSI —
        // that's never right. Defender-config markers alone aren't enough though: an ordinary
        // admin PowerShell (e.g. `Set-MpPreference -ExclusionPath ...`) can carry these
        // substrings as plain string literals, so they must additionally corroborate a
        // reflective-loader body.
        private static readonly string[] _amsiTamperMarkers = new string[] {
            "amsiinitfailed", "amsiutils", "amsiscanbuffer", "amsicontext",
            "system.management.automation.amsiutils", "[ref].assembly.gettype"
        };
        private static readonly string[] _defenderConfigMarkers = new string[] {
            "set-mppreference -disable", "add-mppreference -exclusion",
            "remove-mppreference", "disablerealtimemonitoring", "disablescriptscanning", "disablebehaviormonitoring"
        };
        // Structural reflective-loader signature (whitespace/quote/concat-normalized): pulls an
        // assembly into the runner with NO file activity.
        //
        // The two halves are CLAUSES, not substrings: the category needs BOTH a reflective .NET
        // loader AND an encoded/embedded payload. A single substring would also match innocent
        // tooling, such as reflection probes that contain the bare "Assembly.Load" text.
        private static bool LooksLikeAmsiBypass(byte[] content)
        {
            try
            {
                if (content == null || content.Length == 0) return false;
                string raw = null, utf8 = null;
                try { raw = Encoding.Unicode.GetString(content); } catch { }
                try { utf8 = Encoding.UTF8.GetString(content); } catch { }
                // The buffer's encoding is unknown, so both UTF-16 and UTF-8 decodings are
                // searched. One of them is usually noise.
                string low = ((raw ?? "") + "\n" + (utf8 ?? "")).ToLowerInvariant();
                for (int i = 0; i < _amsiTamperMarkers.Length; i++)
                    if (low.IndexOf(_amsiTamperMarkers[i], StringComparison.Ordinal) >= 0) return true;
                bool hasConfig = false;
                for (int i = 0; i < _defenderConfigMarkers.Length; i++)
                    if (low.IndexOf(_defenderConfigMarkers[i], StringComparison.Ordinal) >= 0) { hasConfig = true; break; }
                if (hasConfig && LooksLikeReflectiveLoader(content)) return true;
            }
            catch { }
            return false;
        }
        private static bool LooksLikeReflectiveLoader(byte[] content)
        {
            try
            {
                if (content == null || content.Length == 0) return false;
                string raw = null, utf8 = null;
                try { raw = Encoding.Unicode.GetString(content); } catch { }
                try { utf8 = Encoding.UTF8.GetString(content); } catch { }
                string low = ((raw ?? "") + "\n" + (utf8 ?? "")).ToLowerInvariant();
                var sb = new StringBuilder(low.Length);
                foreach (char c in low)
                    if (c != '\'' && c != '"' && c != '+' && c != '`' && c != ' ' && c != '\t' && c != '\r' && c != '\n') sb.Append(c);
                string l = sb.ToString();
                // clause 1 — reflective .NET loading
                bool loadsAssembly =
                    (l.Contains("appdomain") && l.Contains("getmethod") && l.Contains("load")) ||
                    (l.Contains("reflection.assembly") && l.Contains("load")) ||
                    l.Contains("[system.reflection.assembly]" ) && l.Contains("load");
                // clause 2 — payload is encoded/embedded, not legible
                bool hasPayload =
                    l.Contains("frombase64string") || l.Contains("[byte[]]") || l.Contains("byte[]") ||
                    l.Contains("gzipstream") || l.Contains("deflatestream");
                return loadsAssembly && hasPayload;
            }
            catch { return false; }
        }

        /// <summary>
        /// A fileless loader's script never lands on disk, so once AMSI blocks it there is nothing
        /// for the quarantine path to do — the process that ran it (the powershell/wscript host) is
        /// still alive. Terminate it: for an evasion script that host is never legitimate, it exists
        /// to disable AMSI/Defender and pull a payload in. KillByPidForce clears protected hosts.
        /// </summary>
        private void KillFilelessHost(int callerPid, string malware)
        {
            try
            {
                var s = Settings;
                // The kill is skipped entirely unless KillMaliciousProcess is set.
                if (s == null || !s.KillMaliciousProcess) return;
                string img = ProcessKiller.ImagePathForPid(callerPid);
                // The image is looked up again on this thread at kill time. The kill goes ahead
                // only if the pid still belongs to a script host.
                if (string.IsNullOrEmpty(img) || !ProcessKiller.IsScriptHost(img)) return;
                string err;
                bool killed = ProcessKiller.KillByPidForce(callerPid, out err);
                Logger.Info("[amsi-kill] " + (killed ? "KILLED" : "could-not-kill") + " host " +
                    Path.GetFileName(img) + " (pid " + callerPid + ") running fileless " + malware);
                try { Detections.Log("Script Guard", malware, Detections.Category(malware),
                    Path.GetFileName(img) + " (in-memory)", killed ? "killed" : "Blocked"); } catch { }
                // the script that launched this host is usually behind it too — e.g. a powershell
                // that relaunches a cmd loader. Terminate that host as well if it's a
                // scripting host; never go higher (explorer/services), that's a system process.
                int ppid = ProcessKiller.GetParentPid(callerPid);
                if (ppid > 0)
                {
                    string pimg = ProcessKiller.ImagePathForPid(ppid);
                    if (!string.IsNullOrEmpty(pimg) && ProcessKiller.IsScriptHost(pimg))
                    {
                        string perr; bool pk = ProcessKiller.KillByPidForce(ppid, out perr);
                        Logger.Info("[amsi-kill] " + (pk ? "KILLED" : "could-not-kill") + " parent " + Path.GetFileName(pimg) + " (pid " + ppid + ")");
                    }
                }
            }
            catch (Exception ex) { Logger.Info("[amsi-kill] error: " + ex.Message); }
        }

        // Tracks how many AMSI blocks each unique *source* piped into a script host has triggered,
        // and which PID we last hard-killed for that source.
        private sealed class ReDropTrack { public int Count; public int FirstTick; public int LastKilledPid; }
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ReDropTrack> _amsiReDrop =
            new System.Collections.Concurrent.ConcurrentDictionary<string, ReDropTrack>();

        /// <summary>
        /// &gt;= N malicious AMSI blocks for the same source content within a 60s window means a
        /// loader is continuously piping a decoded buffer into the same host — not one isolated
        /// event. Treat it as a redrop loop and hard-kill the host.
        /// Content-keyed (not PID-keyed): each redrop typically spawns a fresh PowerShell PID for
        /// the same `iex [Text.Encoding]::Unicode.GetString(Base64)` cradle, which would bypass a
        /// per-PID counter.
        /// </summary>
        private void EscalateIfRedropLoop(string contentName, string malwareName, int callerPid)
        {
            try
            {
                if (callerPid <= 0) return;

                // Per-source key: content name (path/PSPath string) when AMSI provides it.
                // Falls back to malwareName for the (rare) callers that don't name the buffer.
                string key = (string.IsNullOrWhiteSpace(contentName)
                    ? "mem:" + (malwareName ?? "script")
                    : contentName).ToLowerInvariant();
                int now = Environment.TickCount;
                // The AddOrUpdate update delegate can run more than once under contention, so the
                // counter is changed under lock(cur). Example with a 60 s window and threshold 3:
                // blocks at 0 s, 10 s and 20 s reach Count 3 and trigger a kill. A block at 70 s
                // resets Count to 1.
                var track = _amsiReDrop.AddOrUpdate(key,
                    _ => new ReDropTrack { Count = 1, FirstTick = now, LastKilledPid = 0 },
                    (_, cur) => { lock (cur) { if (now - cur.FirstTick > ReDropWindowMs) { cur.Count = 1; cur.FirstTick = now; cur.LastKilledPid = 0; } else cur.Count++; } return cur; });

                // keep the map bounded
                if (_amsiReDrop.Count > 200)
                {
                    // Pruning removes only entries whose window began over 300 s ago. If all
                    // entries are newer, the map may stay above 200.
                    foreach (var kv in _amsiReDrop)
                        if (now - kv.Value.FirstTick > 300000) { ReDropTrack _t; _amsiReDrop.TryRemove(kv.Key, out _t); }
                }

                if (track.Count < ReDropThreshold) return;
                // Already hard-killed this host on a previous burst — let the next block proceed normally
                // (each new redrop attempt still gets a verdict back to AMSI; we don't spin).
                if (track.LastKilledPid == callerPid) return;

                string img = ProcessKiller.ImagePathForPid(callerPid);
                Logger.Info(string.Format("[amsi-parent-kill] triggered: content='{0}' malware={1} pid={2} image={3} (block #{4} in {5} ms)",
                    Trunc(contentName, 48), malwareName, callerPid, img ?? "?", track.Count, (now - track.FirstTick)));
                bool killed; string err;
                // A script host is force-killed. Any other image is skipped if it is
                // system-critical and otherwise gets the ordinary KillByPid.
                if (ProcessKiller.IsScriptHost(img))
                    killed = ProcessKiller.KillByPidForce(callerPid, out err);
                else
                {
                    // Never kill a system-critical image (e.g. after PID recycling) —
                    // skip the kill instead.
                    if (img != null && ProtectionPolicy.IsSystemCritical(img)) { Logger.Info("[amsi-parent-kill] SKIPPED (system-critical image): " + img); return; }
                    killed = ProcessKiller.KillByPid(callerPid, out err);
                }

                if (killed)
                {
                    track.LastKilledPid = callerPid;
                    Logger.Info("[amsi-parent-kill] killed " + (err ?? ("pid=" + callerPid)));
                    if (!string.IsNullOrEmpty(img))
                    {
                        try { BadParentTracker.Track(img, malwareName ?? "AmsiParent"); } catch { }
                    }
                    // Remediate the host image according to remediation policy; a script host is
                    // left alone. The image only sent the scripts and is not known to be malware
                    // itself, so its hooks are removed only once its file is gone, and the file
                    // is not deleted.
                    if (!string.IsNullOrEmpty(img) && !ProcessKiller.IsScriptHost(img))
                    {
                        try
                        {
                            var pol = RemediationPolicy.FromSettings(Settings, forceOn: true);
                            var rr = JrRemediate.ForFile(img, malwareName, knownOurs: false, pol, (Action<string>)Logger.Info);
                            if (rr != null && rr.Removed.Count > 0) Logger.Info("[amsi-parent-kill] parent-image persistence cleaned: " + rr.Summary());
                            if (rr != null && rr.RebootNeeded) Logger.Info("[amsi-parent-kill] parent image queued for reboot-delete: " + img);
                        }
                        catch (Exception rex) { Logger.Info("[amsi-parent-kill] parent sweep error: " + rex.Message); }
                    }
                }
                else
                    Logger.Info("[amsi-parent-kill] kill failed for pid=" + callerPid);
            }
            catch (Exception ex) { Logger.Info("[amsi-parent-kill] error: " + ex.Message); }
        }

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _amsiQuarDedup = new System.Collections.Concurrent.ConcurrentDictionary<string, int>();
        private const int AmsiQuarDedupMs = 60000;
        private const int ReDropWindowMs = 60000;
        private const int ReDropThreshold = 3;
        private void NotifyBlock(string malware, string scriptName, string preview = null)
        {
            if (_quarantine == null) return;
            lock (_dedup)
            {
                int now = Environment.TickCount;
                // One notification per malware name per 5 s across all scripts. A different name
                // is always reported.
                if (_lastBlockName == malware && now - _lastBlockTick < 5000) return;
                _lastBlockName = malware;
                _lastBlockTick = now;
            }
            try { _quarantine.LogAmsiBlock(malware, scriptName, preview); } catch { }
            // Forward AMSI evidence to the telemetry uploader.
            try { AntivirusCore.TelemetryUploader?.ReportAmsiEvent(); } catch { }
        }

        // Best-effort human-readable preview of the blocked content: handles UTF-16LE (PowerShell's
        // native AMSI encoding) and plain UTF-8/ASCII; collapses whitespace; bounded length.
        private static string BuildScriptPreview(byte[] content)
        {
            if (content == null || content.Length == 0) return null;
            try
            {
                int off = 0;
                // A BOM is honoured only when at least 4 bytes are present. UTF-16 is assumed when
                // NULs at odd offsets in the first 256 bytes exceed a quarter of the bytes looked
                // at. Example: 256 bytes without a BOM need more than 64 such NULs.
                if (content.Length >= 4 && content[0] == 0xFF && content[1] == 0xFE) off = 2;
                bool utf16 = false;
                int n = Math.Min(content.Length, 256), nulls = 0;
                for (int i = off + 1; i < n; i += 2) if (content[i] == 0) nulls++;
                if ((n - off) > 8 && nulls > (n - off) / 4) utf16 = true;
                string s = utf16 ? Encoding.Unicode.GetString(content, off, content.Length - off)
                                 : Encoding.UTF8.GetString(content);
                var sb = new StringBuilder(120);
                bool lastSpace = true;
                foreach (char c in s)
                {
                    if (sb.Length >= 100) break;
                    // Only printable ASCII is kept, and each run of other characters becomes one
                    // space. The result is cut at 100 characters, with "…" appended when the limit
                    // is reached.
                    if (c >= 0x20 && c < 0x7F) { sb.Append(c); lastSpace = (c == ' '); }
                    else if (!lastSpace) { sb.Append(' '); lastSpace = true; }
                }
                string t = sb.ToString().Trim();
                if (t.Length == 0) return null;
                return t.Length < 100 ? t : t + "…";
            }
            catch { return null; }
        }

        private static byte[] TryDecodeEncodedCommand(byte[] content)
        {
            try
            {
                // Inputs under 16 bytes, or under 16 characters once decoded, are not examined.
                if (content == null || content.Length < 16) return null;
                // Treat as the same encoding the caller provided. PowerShell sends UTF-16LE;
                // detect by BOM or by presence of nulls in odd positions.
                string s;
                if (content.Length >= 4 && content[0] == 0xFF && content[1] == 0xFE)
                {
                    s = Encoding.Unicode.GetString(content, 2, content.Length - 2);
                }
                else
                {
                    int probe = Math.Min(content.Length, 256);
                    int nulls = 0, len = 0;
                    for (int i = 1; i < probe; i += 2) { len++; if (content[i] == 0) nulls++; }
                    // UTF-16 needs at least 60% NULs at odd offsets. Example: 256 probed bytes
                    // give 128 positions, so 77 NULs are required.
                    s = (len > 0 && nulls >= len * 0.6) ? Encoding.Unicode.GetString(content) : Encoding.UTF8.GetString(content);
                }
                if (s.Length < 16) return null;

                // PowerShell accepts these flag spellings (case-insensitive):
                //   -EncodedCommand, -Encoded, -enc, -e
                // Anchor on the first match (longest flag wins).
                string[] flags = new[] { "-encodedcommand", "-encoded ", "-enc ", "-e " };
                string lower = s.ToLowerInvariant();
                int at = -1;
                foreach (var f in flags)
                {
                    int idx = lower.IndexOf(f, StringComparison.Ordinal);
                    if (idx >= 0) { at = idx + f.Length; break; }
                }
                if (at < 0) return null;

                // Skip whitespace/quotes after the flag, then collect base64 until any
                // non-base64 char (space, quote, semicolon, etc.).
                var b64 = new StringBuilder(1024);
                for (int i = at; i < s.Length; i++)
                {
                    char c = s[i];
                    // Spaces and quotes are skipped before the blob begins. Once one base64
                    // character has been taken, they end it.
                    if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '"' || c == '\'')
                    {
                        if (b64.Length > 0) break;   // first non-base64 after a token ends the run
                        continue;
                    }
                    if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                        || c == '+' || c == '/' || c == '=') b64.Append(c);
                    else break;
                }
                // Fewer than 16 base64 characters is treated as no blob.
                if (b64.Length < 16) return null;

                byte[] raw;
                // FromBase64String throws on a bad length or padding, which is reported here as no
                // decoded command.
                try { raw = Convert.FromBase64String(b64.ToString()); }
                catch { return null; }

                // Decode UTF-16LE then re-encode to UTF-8 so signatures targeting
                // plain PowerShell text fire.
                string inner;
                try { inner = Encoding.Unicode.GetString(raw); }
                catch { return raw; }
                return Encoding.UTF8.GetBytes(inner);
            }
            catch { return null; }
        }

        private static bool LooksLikeDownloader(string decoded)
        {
            if (string.IsNullOrEmpty(decoded)) return false;
            // The downloader cradle has two non-negotiable halves: pipe-to-execute (iex) and a pull
            // from the network. iex alone is just a build script replaying a runbook.
            string l = decoded.ToLowerInvariant();
            // Both halves are required: execution alone or a network pull alone does not match.
            bool hasExec =
                l.Contains("iex ") || l.Contains("invoke-expression") ||
                l.Contains("iex(") || l.Contains("iex[");
            bool hasPull =
                l.Contains("downloadstring") || l.Contains("downloaddata") ||
                l.Contains("downloadfile") || l.Contains("invoke-webrequest") ||
                l.Contains("invoke-restmethod") || l.Contains(".net.webclient");
            return hasExec && hasPull;
        }

        private static byte[] MaybeUtf16ToUtf8(byte[] b)
        {
            if (b == null || b.Length < 4) return null;
            int off = 0;
            if (b[0] == 0xFF && b[1] == 0xFE) off = 2; // BOM
            // At most 1024 bytes are probed: 512 odd positions without a BOM. At 60%, that needs
            // 308 NULs. Returns null when the buffer does not look like UTF-16.
            int probe = Math.Min(b.Length, 1024);
            int nulls = 0, len = 0;
            for (int i = off + 1; i < probe; i += 2) { len++; if (b[i] == 0) nulls++; }
            if (len == 0 || nulls < len * 0.6) return null;
            try { return Encoding.UTF8.GetBytes(Encoding.Unicode.GetString(b, off, b.Length - off)); }
            catch { return null; }
        }

        private static bool HostEnabled(BrateLinSettings s, string contentName)
        {
            string n = (contentName ?? "").ToLowerInvariant();
            // The first matching substring decides. A name containing both "powershell" and "vbs"
            // follows the PowerShell switch. Names matching no host are always scanned.
            if (n.Contains("powershell") || n.Contains("pwsh")) return s.AmsiHostPowerShell;
            if (n.Contains("excel") || n.Contains("word") || n.Contains("outlook") || n.Contains("office") || n.Contains("vba")) return s.AmsiHostOffice;
            if (n.Contains("vbs") || n.Contains("wscript") || n.Contains("cscript") || n.Contains("jscript") || n.EndsWith(".js") || n.EndsWith(".vbe")) return s.AmsiHostWsh;
            if (n.Contains("hta") || n.Contains("mshta")) return s.AmsiHostOther;
            return true;
        }

        private const int PipeInstanceCap = 64;
        private const int HardMaxBytes = 8 * 1024 * 1024;
        // Per-read timeout so a stalled client can't hold a pipe instance forever.
        private const int ReadTimeoutMs = 5000;

        private static bool ReadExact(Stream s, byte[] buf, int len)
        {
            int off = 0;
            while (off < len)
            {
                int n;
                try
                {
                    // The timeout covers each ReadAsync call separately, so a message arriving in
                    // several chunks can take longer than 5 s in total.
                    using (var cts = new CancellationTokenSource(ReadTimeoutMs))
                    {
                        n = s.ReadAsync(buf, off, len - off, cts.Token).GetAwaiter().GetResult();
                    }
                }
                catch { return false; }
                // Zero bytes means the client closed its end before the full message arrived.
                if (n == 0) return false;
                off += n;
            }
            return true;
        }

        private static void Respond(NamedPipeServerStream pipe, uint verdict)
        {
            try
            {
                var resp = new byte[8];
                BitConverter.GetBytes(TrspMagic).CopyTo(resp, 0);
                // Reply layout: 4-byte TrspMagic then 4-byte verdict, both in BitConverter's
                // machine byte order, matching how the request header is parsed.
                BitConverter.GetBytes(verdict).CopyTo(resp, 4);
                pipe.Write(resp, 0, resp.Length);
                pipe.Flush();
                // Waits for the client to read the reply before InstanceLoop disposes the
                // instance.
                try { pipe.WaitForPipeDrain(); } catch { }
            }
            catch { }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out uint ClientProcessId);
    }
}
