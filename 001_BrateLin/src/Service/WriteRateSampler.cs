using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    // Samples every process's cumulative write-transfer byte counter once a second and keeps
    // the per-second deltas, so the ransomware rules can ask "who has been writing the most in
    // the last N seconds". Processes that exit stay in the table for a minute, so a writer that
    // already finished can still be named (and its image quarantined).
    public sealed class WriteRateSampler
    {
        public static WriteRateSampler Instance { get; private set; }

        [StructLayout(LayoutKind.Sequential)]
        private struct IO_COUNTERS
        {
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
            public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern nint OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessIoCounters(nint hProcess, out IO_COUNTERS counters);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint h);
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        private const int SampleMs = 1000;
        private const int KeepMs = 60_000;                 // history kept per process (also after exit)
        private const long HeavyFloorBytes = 512 * 1024;   // below this a "top writer" is just noise
        private const long EscalatedFloorBytes = 64 * 1024;

        private readonly Action<string> _log;
        private readonly object _lock = new object();
        private readonly Dictionary<int, Proc> _procs = new Dictionary<int, Proc>();
        private readonly Dictionary<string, bool> _trustCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private readonly int _selfPid;
        private Timer _timer;
        private int _ticking;
        private bool _unavailableLogged;

        private sealed class Proc
        {
            public long LastBytes = -1;
            public string Image;
            public bool Alive = true;
            public DateTime LastSeenUtc;
            public readonly List<KeyValuePair<DateTime, long>> Deltas = new List<KeyValuePair<DateTime, long>>();
        }

        private WriteRateSampler(Action<string> log)
        {
            _log = log ?? (_ => { });
            try { using (var me = Process.GetCurrentProcess()) _selfPid = me.Id; } catch { _selfPid = -1; }
        }

        // Creates the shared sampler and starts sampling; later calls return the running one.
        public static WriteRateSampler Start(Action<string> log)
        {
            var s = Instance;
            if (s != null) return s;
            s = new WriteRateSampler(log);
            s._timer = new Timer(_ => s.Tick(), null, 0, SampleMs);
            Instance = s;
            s._log("[ransom-guard] write-rate sampler started (per-process write bytes, 1s)");
            return s;
        }

        public void Stop()
        {
            try { _timer?.Dispose(); } catch { }
            _timer = null;
            if (ReferenceEquals(Instance, this)) Instance = null;
            lock (_lock) _procs.Clear();
        }

        // Cumulative bytes written by the process (GetProcessIoCounters).
        internal static bool TryReadWriteBytes(int pid, out long bytes)
        {
            bytes = 0;
            nint h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == 0) return false;
            try
            {
                IO_COUNTERS c;
                if (!GetProcessIoCounters(h, out c)) return false;
                bytes = (long)c.WriteTransferCount;
                return true;
            }
            finally { CloseHandle(h); }
        }

        private void Tick()
        {
            if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
            try
            {
                var now = DateTime.UtcNow;
                Process[] list;
                try { list = Process.GetProcesses(); } catch { return; }
                var seen = new HashSet<int>();
                foreach (var p in list)
                {
                    int pid;
                    try { pid = p.Id; } catch { continue; } finally { try { p.Dispose(); } catch { } }
                    if (pid <= 4 || pid == _selfPid) continue;
                    long bytes;
                    try
                    {
                        if (!TryReadWriteBytes(pid, out bytes)) continue;
                    }
                    catch (Exception ex)
                    {
                        // No I/O counters on this platform: the sampler stays empty and stops sampling.
                        if (!_unavailableLogged) { _unavailableLogged = true; _log("[ransom-guard] write-rate sampler: I/O counters unavailable (" + ex.GetType().Name + ")"); }
                        try { _timer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
                        return;
                    }
                    seen.Add(pid);
                    lock (_lock)
                    {
                        Proc st;
                        if (!_procs.TryGetValue(pid, out st)) { st = new Proc(); _procs[pid] = st; }
                        st.LastSeenUtc = now;
                        st.Alive = true;
                        if (st.LastBytes >= 0 && bytes > st.LastBytes)
                        {
                            st.Deltas.Add(new KeyValuePair<DateTime, long>(now, bytes - st.LastBytes));
                            if (st.Image == null) { try { st.Image = ProcessKiller.ImagePathForPid(pid); } catch { } }
                        }
                        st.LastBytes = bytes;
                        st.Deltas.RemoveAll(kv => (now - kv.Key).TotalMilliseconds > KeepMs);
                    }
                }
                lock (_lock)
                {
                    var gone = new List<int>();
                    foreach (var kv in _procs)
                    {
                        if (seen.Contains(kv.Key)) continue;
                        kv.Value.Alive = false;
                        if ((now - kv.Value.LastSeenUtc).TotalMilliseconds > KeepMs) gone.Add(kv.Key);
                    }
                    foreach (var pid in gone) _procs.Remove(pid);
                }
            }
            finally { Interlocked.Exchange(ref _ticking, 0); }
        }

        private bool IsTrusted(string image)
        {
            if (string.IsNullOrEmpty(image)) return false;
            lock (_lock) { bool t; if (_trustCache.TryGetValue(image, out t)) return t; }
            bool trusted = false;
            try { trusted = CatalogTrust.IsTrustedSigned(image); } catch { }
            lock (_lock) { if (_trustCache.Count > 2048) _trustCache.Clear(); _trustCache[image] = trusted; }
            return trusted;
        }

        // Candidates of the window, heaviest first: (pid, image, bytes, alive).
        private List<Tuple<int, string, long, bool>> Ranked(int windowMs)
        {
            var now = DateTime.UtcNow;
            var res = new List<Tuple<int, string, long, bool>>();
            lock (_lock)
            {
                foreach (var kv in _procs)
                {
                    long sum = 0;
                    foreach (var d in kv.Value.Deltas) if ((now - d.Key).TotalMilliseconds <= windowMs) sum += d.Value;
                    if (sum > 0) res.Add(Tuple.Create(kv.Key, kv.Value.Image, sum, kv.Value.Alive));
                }
            }
            res.Sort((a, b) => b.Item3.CompareTo(a.Item3));
            return res;
        }

        // The heaviest writer of the last windowMs and whether its image is trusted/signed.
        public bool TryGetTopWriter(int windowMs, out int pid, out string image, out bool trusted)
        {
            pid = 0; image = null; trusted = false;
            var r = Ranked(windowMs);
            if (r.Count == 0 || r[0].Item3 < HeavyFloorBytes) return false;
            pid = r[0].Item1; image = r[0].Item2;
            trusted = IsTrusted(image);
            return true;
        }

        // The heaviest recent writer that is neither ours, system-critical nor trusted/signed,
        // including one that already exited; alive says whether it still runs. An escalated
        // lookup accepts a lighter writer.
        public bool TryFindRecentTopWriter(int windowMs, Func<string, bool> isOwn, Action<string> log,
                                           out int pid, out string image, out bool alive, bool escalated = false)
        {
            pid = 0; image = null; alive = false;
            long floor = escalated ? EscalatedFloorBytes : HeavyFloorBytes;
            foreach (var c in Ranked(windowMs))
            {
                if (c.Item3 < floor) break;
                string img = c.Item2;
                if (string.IsNullOrEmpty(img)) continue;
                try { if (isOwn != null && isOwn(img)) continue; } catch { continue; }
                try { if (ProtectionPolicy.IsSystemCritical(img)) continue; } catch { }
                if (IsTrusted(img)) continue;
                pid = c.Item1; image = img; alive = c.Item4;
                try { log?.Invoke(string.Format("[ransom-guard] recent top writer: {0} pid={1} bytes={2} alive={3}", img, pid, c.Item3, alive)); } catch { }
                return true;
            }
            return false;
        }
    }
}
