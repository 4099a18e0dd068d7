using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace BrateLin.Engine
{
    /// <summary>
    /// Enumerates volume shadow copies (point-in-time snapshots of each NTFS volume).
    /// Ransomware must kill VSS or shadows to block restore.
    /// This class lets HealStore read the pre-damage contents of a file from every
    /// live shadow copy and use them as a heal source even if the primary store is tampered.
    ///
    /// Read-only shadow copies appear as \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN.
    /// Individual files inside a shadow are at e.g.
    ///   \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3\Users\acc\doc.txt
    /// </summary>
    public static class VolumeShadowCopy
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Cached list is shared with callers and reused for 60 seconds; callers must not modify
        /// it.
        /// </summary>
        private static List<Snapshot> _cache;
        private static DateTime _cacheAtUtc;

        public sealed class Snapshot
        {
            public string DeviceObject;     // \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy12
            public string OriginatingVolume; // e.g. "\\?\Volume{guid}\"
            public string DriveLetter;      // e.g. "C:\" (may be empty if not mounted)
            public DateTime CreatedUtc;
        }

        /// <summary>
        /// Returns the current live shadow copy set, cached for 60 s so repeated
        /// HealStore restore calls don't hammer WMI.
        /// </summary>
        public static List<Snapshot> Enumerate()
        {
            lock (_lock)
            {
                // An empty list from a failed query is cached too, so failures are not retried for
                // up to 60 seconds.
                if (_cache != null && (DateTime.UtcNow - _cacheAtUtc).TotalSeconds < 60)
                    return _cache;

                var list = new List<Snapshot>();
                try
                {
                    // Win32_Volume gives us DeviceId + DriveLetter; Win32_ShadowCopy
                    // gives us the per-volume snapshot device path.
                    var volMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    using (var vs = new ManagementObjectSearcher(
                        "SELECT DeviceID, DriveLetter FROM Win32_Volume WHERE DriveType=3"))
                    {
                        foreach (ManagementObject m in vs.Get())
                        {
                            try
                            {
                                string devId = m["DeviceID"] as string ?? "";
                                string drv   = m["DriveLetter"] as string ?? "";
                                if (devId.Length > 0 && drv.Length > 0)
                                    volMap[devId] = drv.EndsWith("\\") ? drv : drv + "\\";
                            }
                            catch { }
                        }
                    }

                    using (var ss = new ManagementObjectSearcher(
                        "SELECT DeviceObject, VolumeName, InstallDate FROM Win32_ShadowCopy"))
                    {
                        foreach (ManagementObject m in ss.Get())
                        {
                            try
                            {
                                string devObj = m["DeviceObject"] as string;
                                string vol    = m["VolumeName"] as string;
                                if (string.IsNullOrEmpty(devObj) || string.IsNullOrEmpty(vol)) continue;
                                string drv;
                                // Both sides are volume GUID paths in Win32_Volume and
                                // Win32_ShadowCopy, which is what makes this lookup line up.
                                volMap.TryGetValue(vol, out drv);
                                list.Add(new Snapshot
                                {
                                    DeviceObject = devObj,
                                    OriginatingVolume = vol,
                                    DriveLetter = drv ?? "",
                                    CreatedUtc = TryParseWmiDate(m["InstallDate"] as string)
                                });
                            }
                            catch { }
                        }
                    }
                    // Sort newest first so callers prefer the most recent protected snapshot.
                    list.Sort((a, b) => b.CreatedUtc.CompareTo(a.CreatedUtc));
                }
                catch { }
                _cache = list;
                _cacheAtUtc = DateTime.UtcNow;
                return list;
            }
        }

        /// <summary>
        /// Map a live file path (e.g. "C:\Users\acc\doc.txt") to the shadow-copy path
        /// that holds its pre-write contents. Returns null if no live shadow copy hosts
        /// that drive letter.
        /// </summary>
        public static string TryMapToShadow(string livePath)
        {
            if (string.IsNullOrEmpty(livePath)) return null;
            // Only drive-letter paths are handled; UNC and GLOBALROOT paths return null.
            if (livePath.Length < 3 || livePath[1] != ':') return null;
            string drive = livePath.Substring(0, 3);   // "C:\"
            string rest  = livePath.Substring(3);      // "Users\..."
            // Snapshots are newest first, so the most recent shadow holding the file is returned.
            foreach (var s in Enumerate())
            {
                if (!string.Equals(s.DriveLetter, drive, StringComparison.OrdinalIgnoreCase)) continue;
                string shadowPath = s.DeviceObject.TrimEnd('\\') + "\\" + rest;
                try { if (File.Exists(shadowPath)) return shadowPath; } catch { }
            }
            return null;
        }

        /// <summary>
        /// Attempt to read a live file's pre-damage contents from any available
        /// shadow copy. Returns null if no shadow copy of that drive matches,
        /// or if the file didn't exist in that snapshot.
        /// </summary>
        public static byte[] TryReadViaShadow(string livePath, int maxBytes = 32 * 1024 * 1024)
        {
            string sp = TryMapToShadow(livePath);
            if (sp == null) return null;
            try
            {
                // Shares read, write and delete so the open does not block other access to the
                // shadow file.
                using (var fs = new FileStream(sp, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    // Files above maxBytes (32 MB by default) return null rather than a partial
                    // buffer.
                    if (fs.Length > maxBytes) return null;
                    var buf = new byte[fs.Length];
                    int read = 0;
                    while (read < buf.Length)
                    {
                        int n = fs.Read(buf, read, buf.Length - read);
                        // A short read leaves the rest of the buffer zeroed and it is still
                        // returned.
                        if (n == 0) break;
                        read += n;
                    }
                    return buf;
                }
            }
            catch { return null; }
        }

        private static DateTime TryParseWmiDate(string s)
        {
            // WMI DATETIME format: yyyymmddHHMMSS.ffffff+mmm
            if (string.IsNullOrEmpty(s) || s.Length < 14) return DateTime.MinValue;
            try
            {
                int y  = int.Parse(s.Substring(0, 4));
                int mo = int.Parse(s.Substring(4, 2));
                int d  = int.Parse(s.Substring(6, 2));
                int h  = int.Parse(s.Substring(8, 2));
                int mi = int.Parse(s.Substring(10, 2));
                int sc = int.Parse(s.Substring(12, 2));
                return new DateTime(y, mo, d, h, mi, sc, DateTimeKind.Utc);
            }
            catch { return DateTime.MinValue; }
        }
    }
}
