using System;
using System.Collections.Concurrent;

namespace BrateLin.Service
{
    /// <summary>
    /// Tiny in-memory map from a local C:\ share-backing path to the UNC
    /// path that was originally requested. Populated by the NetShareEnum
    /// poll thread when it sees a new share; consulted by the real-time
    /// monitor when a file event fires, so detections look like they
    /// happened over SMB rather than locally.
    /// </summary>
    internal static class LoopbackShareMap
    {
        /// <summary>
        /// Utc is the registration time and drives both expiry in TryGetUnc and eviction in
        /// Register.
        /// </summary>
        private struct Entry { public string Unc; public DateTime Utc; }
        /// <summary>
        /// Keys compare case-insensitively, so "C:\Share" and "c:\share" name the same entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Entry> _map =
            new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string localPath, string uncPath)
        {
            // A null or empty path on either side is ignored rather than stored.
            if (string.IsNullOrEmpty(localPath) || string.IsNullOrEmpty(uncPath)) return;
            // Re-registering a path overwrites its UNC and restarts its 120-second lifetime.
            _map[localPath] = new Entry { Unc = uncPath, Utc = DateTime.UtcNow };
            // Cap entries to avoid unbounded growth on busy file servers.
            if (_map.Count > 4000)
            {
                // Only entries older than 120 seconds are removed, so the count can stay above
                // 4000 while every entry is fresh.
                foreach (var kv in _map)
                {
                    if ((DateTime.UtcNow - kv.Value.Utc).TotalSeconds > TtlSec)
                    {
                        Entry _; _map.TryRemove(kv.Key, out _);
                    }
                }
            }
        }

        public static string TryGetUnc(string localPath)
        {
            if (string.IsNullOrEmpty(localPath)) return null;
            Entry e;
            if (_map.TryGetValue(localPath, out e))
            {
                // Entries older than TtlSec yield null but stay in the map until a later Register
                // sweep removes them.
                if ((DateTime.UtcNow - e.Utc).TotalSeconds <= TtlSec) return e.Unc;
            }
            return null;
        }

        private const double TtlSec = 120;
    }
}
