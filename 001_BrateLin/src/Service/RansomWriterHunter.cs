using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BrateLin.Engine;

namespace BrateLin.Service
{
    // Last-resort writer lookup for a ransomware signal that came without a process: measures
    // every process's written bytes twice, half a second apart, and names the one writing the
    // most right now (skipping our own binaries, system-critical and trusted/signed images).
    public static class RansomWriterHunter
    {
        private const int MeasureMs = 500;
        private const long MinBytes = 256 * 1024;

        public static bool TryFindTopWriter(Func<string, bool> isOwn, Action<string> log, out int pid, out string image)
        {
            pid = 0; image = null;
            int self = -1;
            try { using (var me = Process.GetCurrentProcess()) self = me.Id; } catch { }

            var first = Snapshot(self);
            if (first.Count == 0) return false;
            Thread.Sleep(MeasureMs);
            var second = Snapshot(self);

            var ranked = new List<KeyValuePair<int, long>>();
            foreach (var kv in second)
            {
                long before;
                if (!first.TryGetValue(kv.Key, out before)) continue;
                long delta = kv.Value - before;
                if (delta >= MinBytes) ranked.Add(new KeyValuePair<int, long>(kv.Key, delta));
            }
            ranked.Sort((a, b) => b.Value.CompareTo(a.Value));
            foreach (var c in ranked)
            {
                string img = null;
                try { img = ProcessKiller.ImagePathForPid(c.Key); } catch { }
                if (string.IsNullOrEmpty(img)) continue;
                try { if (isOwn != null && isOwn(img)) continue; } catch { continue; }
                try { if (ProtectionPolicy.IsSystemCritical(img)) continue; } catch { }
                try { if (CatalogTrust.IsTrustedSigned(img)) continue; } catch { }
                pid = c.Key; image = img;
                try { log?.Invoke(string.Format("[ransom-guard] writer-hunt: {0} pid={1} wrote {2} bytes in {3}ms", img, pid, c.Value, MeasureMs)); } catch { }
                return true;
            }
            return false;
        }

        private static Dictionary<int, long> Snapshot(int self)
        {
            var map = new Dictionary<int, long>();
            Process[] list;
            try { list = Process.GetProcesses(); } catch { return map; }
            foreach (var p in list)
            {
                try
                {
                    int id = p.Id;
                    if (id <= 4 || id == self) continue;
                    long b;
                    if (WriteRateSampler.TryReadWriteBytes(id, out b)) map[id] = b;
                }
                catch (DllNotFoundException) { return map; }       // no I/O counters on this platform
                catch (EntryPointNotFoundException) { return map; }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }
            return map;
        }
    }
}
