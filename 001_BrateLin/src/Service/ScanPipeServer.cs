using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// The command pipe the main window talks to (\\.\pipe\TQ.AM.Scan). A client connects, writes
    /// one JSON request line {"op":...} and reads reply lines until one carries the
    /// "type" it waits for; a request the service cannot serve gets a {"type":"error"} line.
    /// The vault and profile-backup ops are dispatched from the other part of this class
    /// (ScanPipeServer.Vault.cs).
    /// </summary>
    public sealed partial class ScanPipeServer
    {
        public const string PipeName = "TQ.AM.Scan";
        private const int MaxInstances = 4;
        private const int ReadTimeoutMs = 10000;
        // A folder scan answers with at most this many per-file rows (the counts cover all).
        private const int MaxResultRows = 2000;

        private readonly TQScanEngine _engine;
        private readonly Quarantine _quarantine;
        private readonly PublisherGuard _guard;
        private readonly Action<string> _log;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly LivePipes _live = new LivePipes();
        private volatile bool _running;
        private int _lastErrTick = -60000;

        public ScanPipeServer(TQScanEngine engine, Quarantine quarantine, PublisherGuard guard, Action<string> log)
        {
            _engine = engine; _quarantine = quarantine; _guard = guard;
            _log = log ?? delegate(string _) { };
        }

        public void Start()
        {
            if (_running) return;
            _running = true;
            for (int i = 0; i < MaxInstances; i++)
                new Thread(InstanceLoop) { IsBackground = true, Name = "BrateLin-ScanPipe-" + i }.Start();
            _log("[scan-pipe] command server ready (\\\\.\\pipe\\" + PipeName + ").");
        }

        public void Stop()
        {
            _running = false;
            try { _cts.Cancel(); } catch { }
            _live.DisposeAll();
        }

        private void InstanceLoop()
        {
            while (_running)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = _live.Add(PipeFactory.Create(PipeName, MaxInstances));
                    if (!_running) break;
                    pipe.WaitForConnectionAsync(_cts.Token).GetAwaiter().GetResult();
                    HandleOne(pipe);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    if (!_running) break;
                    // A taken name (another instance of the service) repeats every retry: log it
                    // at most every 30 s.
                    int now = Environment.TickCount;
                    bool show = false;
                    lock (_live) { if (now - _lastErrTick > 30000) { _lastErrTick = now; show = true; } }
                    if (show) _log("[scan-pipe] instance error: " + ex.Message);
                    Thread.Sleep(500);
                }
                finally { _live.Remove(pipe); }
            }
        }

        private void HandleOne(NamedPipeServerStream pipe)
        {
            var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true };
            string line;
            try
            {
                var read = reader.ReadLineAsync();
                if (!read.Wait(ReadTimeoutMs, _cts.Token)) return;
                line = read.Result;
            }
            catch { return; }
            if (string.IsNullOrWhiteSpace(line)) return;
            string reply = Dispatch(line);
            try
            {
                writer.WriteLine(reply);
                try { pipe.WaitForPipeDrain(); } catch { }
            }
            catch (Exception ex) { _log("[scan-pipe] reply failed: " + ex.Message); }
        }

        /// <summary>Runs one request line and returns the reply line.</summary>
        internal string Dispatch(string requestLine)
        {
            Dictionary<string, object> req;
            try { req = new JavaScriptSerializer().DeserializeObject(requestLine) as Dictionary<string, object>; }
            catch { req = null; }
            if (req == null) return ErrorReply(null, "bad request");
            string op = Str(req, "op");
            try
            {
                switch (op)
                {
                    case "scan-paths":        return ScanPaths(Str(req, "paths"));
                    case "quarantine-path":   return QuarantinePath(Str(req, "path"));
                    case "ignore-suspicious": return IgnoreSuspicious(Str(req, "path"));
                    case "startup-remove":    return StartupRemove(Str(req, "id"));
                    case "sanitize":          return Sanitize();
                    case "vdb-check":         return VdbCheck();
                    case "defender-state":    return DefenderStateFile();
                    case "usbdlp-list":       return UsbDlp.List();
                    case "usbdlp-apply":      return UsbDlp.Apply(_log);
                }
                string more = null;
                DispatchVault(op, req, ref more);
                DispatchBackupMigrate(op, req, ref more);
                if (more != null) return more;
                return ErrorReply(op, "unknown op");
            }
            catch (Exception ex)
            {
                _log("[scan-pipe] " + op + " failed: " + ex.Message);
                return ErrorReply(op, ex.Message);
            }
        }

        // Filled in by the vault and profile-backup part; a reply left null means the op is not
        // one of theirs.
        partial void DispatchVault(string op, Dictionary<string, object> req, ref string reply);
        partial void DispatchBackupMigrate(string op, Dictionary<string, object> req, ref string reply);

        // ---------------- ops ----------------

        // Startup Guard "Scan Targets": per-path verdicts; a folder is scanned file by file.
        // Nothing is acted on here. The main window's Stop ends the walk (CancelRequested).
        private string ScanPaths(string pathsPipe)
        {
            var rows = new StringBuilder();
            int scanned = 0, infected = 0, rowCount = 0;
            bool cancelled = false;
            // A Stop pressed while no scan ran left its flag behind: it is not this scan's.
            try { File.Delete(Path.Combine(BrateLinSettings.DataDir, "scan-cancel.flag")); } catch { }
            ScanActiveFlag.Set();
            try
            {
                foreach (string raw in (pathsPipe ?? "").Split('|'))
                {
                    string p = CleanPath(raw);
                    if (p.Length == 0) continue;
                    if (cancelled || (cancelled = CancelRequested())) break;
                    if (Directory.Exists(p))
                    {
                        foreach (string f in SafeFiles(p))
                        {
                            if (cancelled = CancelRequested()) break;
                            AddScanRow(rows, f, ref scanned, ref infected, ref rowCount);
                        }
                    }
                    else if (File.Exists(p)) AddScanRow(rows, p, ref scanned, ref infected, ref rowCount);
                    else AddRow(rows, ref rowCount, p, "missing", null);
                }
            }
            finally { ScanActiveFlag.Clear(); }
            return "{\"type\":\"scan-paths\",\"scanned\":" + scanned + ",\"infected\":" + infected
                 + ",\"results\":[" + rows + "]" + (cancelled ? ",\"cancelled\":true" : "") + "}";
        }

        // The main window's Stop drops scan-cancel.flag (taken here: the walk ends) and its pause
        // keeps scan-paused.flag while the walk should wait.
        private static bool CancelRequested()
        {
            string cancel = Path.Combine(BrateLinSettings.DataDir, "scan-cancel.flag");
            while (File.Exists(Path.Combine(BrateLinSettings.DataDir, "scan-paused.flag")) && !File.Exists(cancel))
                Thread.Sleep(250);
            if (!File.Exists(cancel)) return false;
            try { File.Delete(cancel); } catch { }
            return true;
        }

        private void AddScanRow(StringBuilder rows, string file, ref int scanned, ref int infected, ref int rowCount)
        {
            ScanResult r = _engine != null ? _engine.ScanFile(file, OdConfig()) : null;
            scanned++;
            if (r == null) { AddRow(rows, ref rowCount, file, "error", null); return; }
            string trust;
            if (r.Verdict == ScanVerdict.Infected && _guard != null && _guard.ShouldSuppress(r, out trust))
            { AddRow(rows, ref rowCount, file, "clean", null); return; }
            if (r.Verdict == ScanVerdict.Infected) infected++;
            AddRow(rows, ref rowCount, file, VerdictWord(r.Verdict), r.MalwareName);
        }

        private static void AddRow(StringBuilder rows, ref int rowCount, string path, string verdict, string threat)
        {
            if (rowCount >= MaxResultRows) return;
            if (rowCount++ > 0) rows.Append(',');
            rows.Append("{\"path\":").Append(EdrAgent.J(path)).Append(",\"verdict\":").Append(EdrAgent.J(verdict));
            if (!string.IsNullOrEmpty(threat)) rows.Append(",\"threat\":").Append(EdrAgent.J(threat));
            rows.Append('}');
        }

        // "Quarantine" on a reviewed detection: the file's processes are stopped and the file goes
        // into the quarantine vault under the engine's name for it, or as a suspicious file.
        private string QuarantinePath(string path)
        {
            path = CleanPath(path);
            if (path.Length == 0) return Reply("quarantine-path", false, "no-path");
            if (!File.Exists(path)) return Reply("quarantine-path", false, "not-found");
            if (_quarantine == null) return Reply("quarantine-path", false, "no-quarantine");
            ScanResult hit = null;
            try { hit = _engine?.ScanFile(path, OdConfig()); } catch { }
            var r = hit != null && hit.Verdict == ScanVerdict.Infected
                ? hit
                : new ScanResult(path, ScanVerdict.Infected, "Suspicious.UserQuarantined", null, "Suspicious");
            string killNote = null;
            try { KillResult kr = ProcessKiller.KillTreeForFile(path); if (kr != null && kr.AnyKilled) killNote = kr.Note(); } catch { }
            string state;
            string vaultFile = _quarantine.Apply(r, "quarantine", "user-review", out state, killNote);
            bool ok = vaultFile != null;
            if (ok) { try { Detections.Log("User Review", r.MalwareName, r.Category ?? "Suspicious", path, "Quarantined"); } catch { } }
            _log("[scan-pipe] quarantine-path " + path + " -> " + state);
            return Reply("quarantine-path", ok, state);
        }

        private string IgnoreSuspicious(string path)
        {
            path = CleanPath(path);
            if (path.Length == 0) return Reply("ignore-suspicious", false, "no-path");
            bool ok = SuspiciousReview.Ignore(path);
            return Reply("ignore-suspicious", ok, ok ? "ignored" : "failed");
        }

        private string StartupRemove(string id)
        {
            if (string.IsNullOrEmpty(id))
                return "{\"type\":\"startup-remove\",\"ok\":false,\"reason\":\"no entry\"}";
            string status = StartupEntries.Remove(id);
            bool ok = status == "removed" || status == "already gone";
            _log("[scan-pipe] startup-remove " + id + " -> " + status);
            return "{\"type\":\"startup-remove\",\"ok\":" + B(ok) + ",\"reason\":" + EdrAgent.J(status) + "}";
        }

        // Manual sanitize: persistence left by every remembered bad launcher is swept again under
        // the on-demand remediation policy.
        private string Sanitize()
        {
            BrateLinSettings s = BrateLinSettings.Load();
            if (!s.RemediationEnabled)
                return "{\"type\":\"sanitize-result\",\"total\":0,\"skipped\":true,\"reason\":\"System remediation is disabled.\"}";
            RemediationPolicy pol = RemediationPolicy.FromSettings(s, false);
            int total = 0, threats = 0;
            bool reboot = false;
            foreach (var e in BadParentTracker.Snapshot())
            {
                threats++;
                try
                {
                    RemediationResult rem = JrRemediate.ForFile(e.ImagePath, e.MalwareName, true, pol, _log);
                    total += rem.Removed.Count;
                    reboot |= rem.RebootNeeded;
                }
                catch (Exception ex) { _log("[sanitize] " + e.ImagePath + ": " + ex.Message); }
            }
            _log("[sanitize] " + threats + " remembered threat(s), " + total + " item(s) removed.");
            return "{\"type\":\"sanitize-result\",\"total\":" + total + ",\"threats\":" + threats
                 + ",\"reboot\":" + B(reboot) + "}";
        }

        // The updater polls this flag (engine folder) and checks at once.
        private static string VdbCheck()
        {
            string dir = Path.Combine(BrateLinSettings.DataDir, "engine");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "vdb-check-now.flag"), DateTime.UtcNow.ToString("o"));
            return "{\"type\":\"vdb-check\",\"ok\":true}";
        }

        // The Defender page's state, read with the service's rights; the main window polls the file.
        private static string DefenderStateFile()
        {
            Directory.CreateDirectory(BrateLinSettings.DataDir);
            File.WriteAllText(Path.Combine(BrateLinSettings.DataDir, "defender-state.json"),
                BrateLin.Engine.Defender.DefenderState.ToJson(BrateLin.Engine.Defender.DefenderState.Read()));
            return "{\"type\":\"defender-state\",\"ok\":true}";
        }

        // ---------------- helpers ----------------

        private static string OdConfig()
        {
            try { return BrateLinSettings.Load().BuildScanConfig(false); } catch { return null; }
        }

        private static IEnumerable<string> SafeFiles(string dir)
        {
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                string d = stack.Pop();
                string[] files = null, subs = null;
                try { files = Directory.GetFiles(d); }
                catch (UnauthorizedAccessException) { if (UnlockForRead(d)) { try { files = Directory.GetFiles(d); } catch { } } }
                catch { }
                try { subs = Directory.GetDirectories(d); } catch { }
                if (files != null) foreach (string f in files) yield return f;
                if (subs != null) foreach (string s in subs) stack.Push(s);
            }
        }

        // A folder that denies listing (likely malware guarding itself) is opened for reading
        // only with System Guard and its force-unlock switch on and the licence granting System
        // Guard, as ForceUnlock checks.
        private static bool UnlockForRead(string dir)
        {
            try
            {
                BrateLinSettings s = BrateLinSettings.Load();
                if (!s.SysGuardEnabled || !s.SysGuardForceUnlock || !LicenseManager.HasFeature(FeatureId.SystemGuard)) return false;
            }
            catch { return false; }
            return ScanAclUnlock.TryUnlockForRead(dir);
        }

        // A target may come quoted and with environment variables, as startup entries hold it.
        private static string CleanPath(string p)
        {
            p = (p ?? "").Trim();
            if (p.Length >= 2 && p[0] == '"') { int e = p.IndexOf('"', 1); if (e > 1) p = p.Substring(1, e - 1); }
            try { p = Environment.ExpandEnvironmentVariables(p); } catch { }
            return p.Trim();
        }

        private static string VerdictWord(ScanVerdict v)
        {
            switch (v)
            {
                case ScanVerdict.Clean: return "clean";
                case ScanVerdict.Infected: return "infected";
                default: return "error";
            }
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
        }

        private static string Reply(string type, bool ok, string status)
        {
            return "{\"type\":" + EdrAgent.J(type) + ",\"ok\":" + B(ok) + ",\"status\":" + EdrAgent.J(status) + "}";
        }

        internal static string ErrorReply(string op, string error)
        {
            return "{\"type\":\"error\",\"op\":" + EdrAgent.J(op ?? "") + ",\"error\":" + EdrAgent.J(error) + "}";
        }

        /// <summary>
        /// A handler's JSON object reply as the reply line: one that already starts with a "type"
        /// goes as it is, otherwise "type" is put first.
        /// </summary>
        internal static string Typed(string type, string json)
        {
            string body = (json ?? "").Trim().Replace("\r", "").Replace("\n", "");
            if (body.Length < 2 || body[0] != '{') return "{\"type\":" + EdrAgent.J(type) + ",\"error\":\"bad handler reply\"}";
            string rest = body.Substring(1).TrimStart();
            if (rest.StartsWith("\"type\"", StringComparison.Ordinal)) return body;
            return "{\"type\":" + EdrAgent.J(type) + (rest.StartsWith("}") ? "" : ",") + rest;
        }

        private static string B(bool b) { return b ? "true" : "false"; }
    }

    /// <summary>
    /// The tray's heartbeat (\\.\pipe\tq-hb-svc): the tray writes "PING" every few seconds and
    /// restarts the service after three pings go unanswered.
    /// </summary>
    public sealed class HeartbeatServer
    {
        public const string PipeName = "tq-hb-svc";
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly LivePipes _live = new LivePipes();
        private volatile bool _running;

        public void Start()
        {
            if (_running) return;
            _running = true;
            new Thread(Loop) { IsBackground = true, Name = "BrateLin-Heartbeat" }.Start();
        }

        public void Stop()
        {
            _running = false;
            try { _cts.Cancel(); } catch { }
            _live.DisposeAll();
        }

        private void Loop()
        {
            while (_running)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = _live.Add(PipeFactory.Create(PipeName, 2));
                    if (!_running) break;
                    pipe.WaitForConnectionAsync(_cts.Token).GetAwaiter().GetResult();
                    using (var r = new StreamReader(pipe, new UTF8Encoding(false), false, 32, leaveOpen: true))
                    using (var w = new StreamWriter(pipe, new UTF8Encoding(false), 32, leaveOpen: true) { AutoFlush = true })
                    {
                        var read = r.ReadLineAsync();
                        if (read.Wait(3000, _cts.Token) && string.Equals(read.Result, "PING", StringComparison.Ordinal))
                            w.WriteLine("PONG");
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    if (!_running) break;
                    Logger.Warn("[heartbeat] " + ex.Message);
                    Thread.Sleep(500);
                }
                finally { _live.Remove(pipe); }
            }
        }
    }

    /// <summary>
    /// The instances a server has open, so Stop can close them: a wait for a client does not
    /// end on cancellation everywhere, and an instance left open keeps the name taken.
    /// </summary>
    internal sealed class LivePipes
    {
        private readonly HashSet<NamedPipeServerStream> _set = new HashSet<NamedPipeServerStream>();

        internal NamedPipeServerStream Add(NamedPipeServerStream p) { lock (_set) _set.Add(p); return p; }

        internal void Remove(NamedPipeServerStream p)
        {
            if (p == null) return;
            lock (_set) _set.Remove(p);
            try { p.Dispose(); } catch { }
        }

        internal void DisposeAll()
        {
            NamedPipeServerStream[] all;
            lock (_set) { all = new NamedPipeServerStream[_set.Count]; _set.CopyTo(all); _set.Clear(); }
            foreach (var p in all) { try { p.Dispose(); } catch { } }
        }
    }

    internal static class PipeFactory
    {
        /// <summary>Pipe ACLs exist on Windows only; elsewhere a pipe is made without one.</summary>
        internal static bool AclsSupported { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        /// <summary>
        /// A pipe that signed-in users may use and SYSTEM owns, as the other service pipes are
        /// made; where pipe ACLs are not supported the pipe is made without one.
        /// </summary>
        internal static NamedPipeServerStream Create(string name, int maxInstances)
        {
            if (!AclsSupported)
                return new NamedPipeServerStream(name, PipeDirection.InOut, maxInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            return new NamedPipeServerStream(name, PipeDirection.InOut, maxInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
        }
    }
}
