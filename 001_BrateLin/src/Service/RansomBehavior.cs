using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    // Per-process behaviour rule of the ransomware guard. Producers that know the writing
    // process (attribution lookup, Feed) report each (pid, path) write; when one process
    // rewrites many distinct files inside a short window and the sampled results are
    // high-entropy, a Verdict fires once for that process.
    public sealed class RansomBehavior
    {
        public enum Sensitivity { Low, Normal, High }

        public sealed class Verdict
        {
            public int Pid;
            public string ImagePath;
            public string Reason;
            public string SampledPath;
            public double MaxEntropy;
            public int WriteCount;
            public int DirCount;
        }

        public event Action<Verdict> Fired;

        private const int WindowMs = 10_000;            // burst window per process
        private const int FiredCooldownSec = 30;        // one verdict per process per episode
        private const int EvalIntervalMs = 1_000;       // entropy sampling at most once a second per process
        private const int SampleCount = 6;              // newest distinct files sampled per evaluation
        private const double HighEntropy = 7.3;         // bits/byte; same bar as the guard's rules
        private const int SampleBytes = 64 * 1024;

        private readonly Action<string> _log;
        private readonly Func<int, string> _pidToImage;
        private readonly int _fileThreshold;
        private readonly object _lock = new object();
        private readonly Dictionary<int, PidState> _pids = new Dictionary<int, PidState>();
        private readonly int _selfPid;
        private Timer _pruneTimer;
        private volatile bool _running;

        private sealed class PidState
        {
            public readonly List<KeyValuePair<string, DateTime>> Writes = new List<KeyValuePair<string, DateTime>>();
            public DateTime LastEvalUtc = DateTime.MinValue;
            public DateTime FiredUtc = DateTime.MinValue;
        }

        public RansomBehavior(Action<string> log, Func<int, string> pidToImage, Sensitivity level)
        {
            _log = log ?? (_ => { });
            _pidToImage = pidToImage;
            switch (level)
            {
                case Sensitivity.Low: _fileThreshold = 20; break;
                case Sensitivity.High: _fileThreshold = 8; break;
                default: _fileThreshold = 12; break;
            }
            try { using (var me = Process.GetCurrentProcess()) _selfPid = me.Id; } catch { _selfPid = -1; }
        }

        public void Start()
        {
            if (_running) return;
            _running = true;
            // Drops the state of processes that stopped writing, so the table stays small.
            _pruneTimer = new Timer(_ => Prune(), null, 30_000, 30_000);
            _log(string.Format("[ransom-guard] behavior rule armed ({0} files in {1}s per process)", _fileThreshold, WindowMs / 1000));
        }

        public void Stop()
        {
            _running = false;
            try { _pruneTimer?.Dispose(); } catch { }
            _pruneTimer = null;
            lock (_lock) _pids.Clear();
        }

        public void Observe(int pid, string path)
        {
            if (!_running || pid <= 4 || pid == _selfPid || string.IsNullOrEmpty(path)) return;
            var now = DateTime.UtcNow;
            List<string> sample = null;
            int writeCount = 0, dirCount = 0;
            lock (_lock)
            {
                PidState st;
                if (!_pids.TryGetValue(pid, out st)) { st = new PidState(); _pids[pid] = st; }
                if ((now - st.FiredUtc).TotalSeconds < FiredCooldownSec) return;
                st.Writes.Add(new KeyValuePair<string, DateTime>(path, now));
                var cutoff = now.AddMilliseconds(-WindowMs);
                st.Writes.RemoveAll(kv => kv.Value < cutoff);
                if (st.Writes.Count > 4096) st.Writes.RemoveRange(0, st.Writes.Count - 4096);

                var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in st.Writes)
                {
                    if (!files.Add(kv.Key)) continue;
                    try { var d = Path.GetDirectoryName(kv.Key); if (d != null) dirs.Add(d); } catch { }
                }
                if (files.Count < _fileThreshold) return;
                if ((now - st.LastEvalUtc).TotalMilliseconds < EvalIntervalMs) return;
                st.LastEvalUtc = now;
                writeCount = files.Count; dirCount = dirs.Count;
                sample = new List<string>();
                for (int i = st.Writes.Count - 1; i >= 0 && sample.Count < SampleCount; i--)
                    if (!sample.Contains(st.Writes[i].Key)) sample.Add(st.Writes[i].Key);
            }

            // Entropy off the lock (file I/O). Files that are compressed by nature prove nothing.
            int sampled = 0, hi = 0;
            double maxE = 0;
            string best = null;
            foreach (var p in sample)
            {
                if (IsHighEntropyByNature(p)) continue;
                double e = SampleEntropy(p);
                if (e <= 0) continue;
                sampled++;
                if (e >= HighEntropy) hi++;
                if (e > maxE) { maxE = e; best = p; }
            }
            if (hi < 3 || hi * 10 < sampled * 6) return;

            lock (_lock)
            {
                PidState st;
                if (!_pids.TryGetValue(pid, out st) || (now - st.FiredUtc).TotalSeconds < FiredCooldownSec) return;
                st.FiredUtc = now;
                st.Writes.Clear();
            }

            string image = null;
            try { image = _pidToImage?.Invoke(pid); } catch { }
            var v = new Verdict
            {
                Pid = pid,
                ImagePath = image,
                Reason = "behavior+entropy",
                SampledPath = best,
                MaxEntropy = maxE,
                WriteCount = writeCount,
                DirCount = dirCount,
            };
            _log(string.Format("[ransom-guard] BEHAVIOR verdict pid={0} image={1} files={2} folders={3} highEntropy={4}/{5} max={6:F2}",
                pid, image ?? "?", writeCount, dirCount, hi, sampled, maxE));
            // The response (kill, quarantine, restore) runs off the producer's thread.
            var h = Fired;
            if (h != null)
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { h(v); }
                    catch (Exception ex) { _log("[ransom-guard] behavior handler threw: " + ex.Message); }
                });
        }

        private void Prune()
        {
            var now = DateTime.UtcNow;
            lock (_lock)
            {
                var dead = new List<int>();
                foreach (var kv in _pids)
                {
                    bool idle = kv.Value.Writes.Count == 0 || (now - kv.Value.Writes[kv.Value.Writes.Count - 1].Value).TotalMilliseconds > WindowMs;
                    if (idle && (now - kv.Value.FiredUtc).TotalSeconds > FiredCooldownSec) dead.Add(kv.Key);
                }
                foreach (var pid in dead) _pids.Remove(pid);
            }
        }

        // ---------- shared helpers ----------

        // V2 rules follow the settings' RansomGuardV2 switch, re-read at most every 30s.
        private static bool _v2 = true;
        private static DateTime _v2ReadUtc = DateTime.MinValue;
        public static bool V2Enabled
        {
            get
            {
                var now = DateTime.UtcNow;
                if ((now - _v2ReadUtc).TotalSeconds > 30)
                {
                    _v2ReadUtc = now;
                    try { _v2 = BrateLinSettings.Load().RansomGuardV2; } catch { }
                }
                return _v2;
            }
        }

        // Shannon entropy (bits per byte) of the file's first 64 KB; 0 when unreadable or empty.
        public static double SampleEntropy(string path)
        {
            if (string.IsNullOrEmpty(path)) return 0;
            try
            {
                var buf = new byte[SampleBytes];
                int n = 0;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    int r;
                    while (n < buf.Length && (r = fs.Read(buf, n, buf.Length - n)) > 0) n += r;
                }
                if (n == 0) return 0;
                var counts = new int[256];
                for (int i = 0; i < n; i++) counts[buf[i]]++;
                double e = 0;
                for (int i = 0; i < 256; i++)
                {
                    if (counts[i] == 0) continue;
                    double p = (double)counts[i] / n;
                    e -= p * Math.Log(p, 2);
                }
                return e;
            }
            catch { return 0; }
        }

        // Formats whose normal content is already compressed, so high entropy says nothing.
        private static readonly HashSet<string> CompressedExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".zip", ".7z", ".rar", ".gz", ".tgz", ".bz2", ".xz", ".cab", ".jar", ".apk", ".iso",
            ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp", ".epub", ".pdf",
            ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic",
            ".mp3", ".m4a", ".aac", ".ogg", ".flac", ".wma",
            ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".webm",
        };

        public static bool IsHighEntropyByNature(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try { return CompressedExt.Contains(Path.GetExtension(path) ?? ""); }
            catch { return false; }
        }

        // Brand-new = the file was created within the last 15s.
        public static bool IsBrandNewCreate(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                return (DateTime.UtcNow - File.GetCreationTimeUtc(path)).TotalSeconds <= 15;
            }
            catch { return false; }
        }
    }
}
