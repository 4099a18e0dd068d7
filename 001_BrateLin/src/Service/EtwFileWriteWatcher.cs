/*
 * Keeps a short-lived map from recently modified file paths to a guessed writer process, filled by
 * a timer that polls a fixed set of user and temp folders. Every 1.5 s, SweepOnce collects
 * top-level files written in the last 5 s and pairs each one with the most recently started
 * process whose image path can be read. It stores that pair under the lower-cased path and drops
 * entries older than 60 s. LookupWriter reads the same map from other threads and returns null for
 * unknown or expired paths.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    public sealed class EtwFileWriteWatcher : IDisposable
    {
        private readonly Action<string> _log;
        private Timer _sweeper;

        private const int SweepMs = 1500;
        private const int RetentionMs = 60000; // keep last-modification labels 60s
        private const int MaxEntries = 5000;

        /// <summary>
        /// The map is concurrent because the timer callback writes to it while LookupWriter is
        /// called from other threads.
        /// </summary>
        private readonly ConcurrentDictionary<string, WriterInfo> _map =
            new ConcurrentDictionary<string, WriterInfo>(StringComparer.OrdinalIgnoreCase);

        public EtwFileWriteWatcher(Action<string> log)
        {
            _log = log ?? delegate(string _) { };
        }

        public void Start()
        {
            // A low-cost periodic drop-zone poller. It gives ExtensionFlipWatcher
            // the newest candidate writer PID for recently touched user files.
            _sweeper = new Timer(_ =>
            {
                try { SweepOnce(); }
                catch (Exception ex) { _log("[etw-attr] sweep error: " + ex.Message); }
            }, null, SweepMs, SweepMs);

            _log("[etw-attr] file-write attribution watcher active (drop-zone poller)");
        }

        /// <summary>
        /// An entry older than RetentionMs is treated as absent even before a sweep removes it.
        /// </summary>
        public WriterInfo LookupWriter(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return null;
            WriterInfo wi;
            if (!_map.TryGetValue(filePath.ToLowerInvariant(), out wi)) return null;
            if ((DateTime.UtcNow - wi.WhenUtc).TotalMilliseconds > RetentionMs) return null;
            return wi;
        }

        private void SweepOnce()
        {
            DateTime now = DateTime.UtcNow;
            var candidates = new List<string>();
            foreach (string dir in DropZones())
            {
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    foreach (string f in EnumerateBounded(dir, 200))
                    {
                        try
                        {
                            DateTime lastWrite = File.GetLastWriteTimeUtc(f);
                            // A file stays a candidate for about three sweeps while its write time
                            // is under 5 s old, and each of those sweeps refreshes its entry's
                            // WhenUtc.
                            if ((now - lastWrite).TotalMilliseconds > 5000) continue;
                            candidates.Add(f);
                        }
                        catch { /* file may have been removed/locked */ }
                    }
                }
                catch { /* directory may have been removed mid-run */ }
            }

            if (candidates.Count == 0) return;

            // One process snapshot serves every candidate in the sweep.
            List<Process> processes = SafeSnapshotProcesses();
            foreach (string candidate in candidates)
            {
                Process fallback = null;
                // The choice does not depend on the candidate, so every file in a sweep gets the
                // same process. StartTime can throw for protected processes, and such a process is
                // simply skipped.
                foreach (Process p in processes)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(SafeImagePath(p))) continue;
                        if (fallback == null || p.StartTime > fallback.StartTime) fallback = p;
                    }
                    catch { }
                }
                if (fallback != null)
                {
                    WriterInfo recent = new WriterInfo { Pid = fallback.Id, ImagePath = SafeImagePath(fallback) ?? "", WhenUtc = now };
                    _map[candidate.ToLowerInvariant()] = recent;
                }
            }

            if (_map.Count > MaxEntries || _map.Count > 0)
            {
                // Entries are removed by age; a TryRemove that loses a race with a concurrent
                // sweep has no effect.
                foreach (KeyValuePair<string, WriterInfo> kv in _map)
                    if ((now - kv.Value.WhenUtc).TotalMilliseconds > RetentionMs)
                    { WriterInfo _; _map.TryRemove(kv.Key, out _); }
            }
        }

        /// <summary>
        /// The special folders resolve for the account running this process.
        /// </summary>
        private static IEnumerable<string> DropZones()
        {
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            yield return Path.GetTempPath();
            yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrEmpty(userProfile))
            {
                yield return Path.Combine(userProfile, "Downloads");
                yield return Path.Combine(userProfile, "Desktop");
            }
            yield return @"C:\Windows\Temp";
        }

        /// <summary>
        /// Enumerates top-level files only, stopping after cap files per directory; with cap 200
        /// the 201st file is never read. A failed enumeration yields nothing.
        /// </summary>
        private static IEnumerable<string> EnumerateBounded(string root, int cap)
        {
            int emitted = 0;
            IEnumerable<string> enumerable = null;
            try { enumerable = Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly); }
            catch { /* directory may have been removed */ }

            if (enumerable != null)
            {
                foreach (string file in enumerable)
                {
                    yield return file;
                    if (++emitted >= cap) break;
                }
            }
        }

        private static List<Process> SafeSnapshotProcesses()
        {
            try { return new List<Process>(Process.GetProcesses()); }
            catch { return new List<Process>(); }
        }

        /// <summary>
        /// The image path comes from ProcessKiller, and any exception, such as the process having
        /// exited, gives null.
        /// </summary>
        private static string SafeImagePath(Process p)
        {
            try { return ProcessKiller.ImagePathForPid(p.Id); }
            catch { /* process gone */ return null; }
        }

        public void Dispose()
        {
            try { _sweeper?.Dispose(); } catch { }
            _sweeper = null;
            _map.Clear();
        }

        public sealed class WriterInfo
        {
            public int Pid;
            public string ImagePath;
            public DateTime WhenUtc;
        }
    }
}
