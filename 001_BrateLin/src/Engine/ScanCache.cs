/*
 * Keeps a persistent, case-insensitive map from file path to the last scan verdict, so the scanner
 * can skip files whose size and modification time have not changed, and stores that map on disk
 * encrypted with a per-machine key. ScanCache holds the map under one lock. Lookups, marks and
 * invalidations change it and arm a one-shot timer that writes a snapshot 15 seconds after the
 * last change, while Flush, Drop and Dispose write at once. Saves go through
 * CacheCrypto.OpenWriteStream as one text line per entry, and the constructor reads them back
 * through OpenReadStream or promotes a legacy file. CacheCrypto derives one AES key per process
 * from machine and user identifiers and frames each file as magic, version byte, IV and CBC
 * ciphertext.
 */
using Microsoft.Win32;

using System;

using System.Collections.Generic;

using System.IO;

using System.Security.Cryptography;

using System.Management;

using System.Security.Principal;

using System.Text;

using System.Threading;



namespace BrateLin.Engine

{

    // Persistent verdict cache for the scanner: path -> (size, mtime, signature
    // tag, last hit, threat name). An entry whose size or mtime no longer match
    // the file is dropped on lookup. Stored encrypted through CacheCrypto;
    // saves are debounced.
    public sealed class ScanCache : IDisposable
    {
        /// <summary>
        /// An insert that pushes the count above 500000 triggers EvictLRU, which trims to
        /// PruneToOnOverflow, so one eviction frees about 100000 slots instead of running again on
        /// every later insert.
        /// </summary>
        private const int MaxEntries = 500000;
        private const int PruneToOnOverflow = 400000;
        /// <summary>
        /// First line of the stored file; Load accepts this or HeaderTagV1 and loads nothing from
        /// any other file. Only v2 lines end with a threat column.
        /// </summary>
        private const string HeaderTag = "SCC v2";
        private const string HeaderTagV1 = "SCC v1";
        /// <summary>
        /// Each ScheduleSave call restarts this countdown, so changes at 0s, 10s and 20s produce
        /// one save at about 35s.
        /// </summary>
        private const int SaveDebounceMs = 15000;

        private readonly string _path;
        private readonly string _legacyPath;
        private readonly string _legacySplitPath;
        /// <summary>
        /// Paths differing only in letter case share one entry. Guarded by _gate everywhere except
        /// in Load, which runs inside the constructor before the instance is shared.
        /// </summary>
        private readonly Dictionary<string, Entry> _map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();
        /// <summary>
        /// Set by every change and cleared by SaveIfDirty when it snapshots; volatile because
        /// SaveIfDirty checks it before taking the lock.
        /// </summary>
        private volatile bool _dirty;
        /// <summary>
        /// Disarmed until ScheduleSave sets a due time; Dispose nulls it so later changes no longer
        /// schedule saves.
        /// </summary>
        private Timer _saveTimer;
        /// <summary>
        /// Statistics counters updated with Interlocked and exposed through Hits, Misses and
        /// Writes.
        /// </summary>
        private long _hits;
        private long _misses;
        private long _writes;

        /// <summary>
        /// Default instance: file rt-cache.bin, with promotion of the older split cache file turned
        /// on.
        /// </summary>
        public ScanCache(string dataDir) : this(dataDir, "rt-cache.bin", true)
        {
        }

        public ScanCache(string dataDir, string fileName, bool promoteLegacy)
        {
            // A null or empty data directory throws before any folder is created.
            if (string.IsNullOrEmpty(dataDir)) throw new ArgumentNullException(nameof(dataDir));
            var engineDir = Path.Combine(dataDir, "engine");
            Directory.CreateDirectory(engineDir);
            _path = Path.Combine(engineDir, fileName ?? "rt-cache.bin");
            _legacyPath = Path.Combine(engineDir, "scan-cache.txt");
            // With promoteLegacy false there is no split path, so Load goes from the current file
            // straight to the plain-text legacy file.
            _legacySplitPath = promoteLegacy ? Path.Combine(engineDir, "scan-cache.bin") : null;
            // Load runs before the timer exists, so a dirty flag it sets for a v1 or legacy source
            // is written only when Flush, Drop or Dispose runs or a later change arms the timer.
            Load();
            // The callback runs on a thread-pool thread and swallows save failures; both times
            // start infinite, so nothing fires until ScheduleSave.
            _saveTimer = new Timer(_ =>
            {
                try { SaveIfDirty(); } catch { }
            }, null, Timeout.Infinite, Timeout.Infinite);
        }

        // Save pending changes, then release the in-memory map.
        public void Drop()
        {
            // Saving first keeps pending changes from being lost when the map is emptied; unlike
            // Dispose, the timer is kept, so the instance can be filled again.
            try { SaveIfDirty(); } catch { }
            lock (_gate)
            {
                _map.Clear();
            }
            try
            {
                // Asks the next full collection to compact the large object heap once, where large
                // arrays such as the map's internal storage live.
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                GC.Collect(2, GCCollectionMode.Forced, true);
            }
            catch { }
        }

        public int Count
        {
            get
            {
                lock (_gate)
                {
                    return _map.Count;
                }
            }
        }

        /// <summary>
        /// Interlocked.Read gives an atomic 64-bit read even in a 32-bit process.
        /// </summary>
        public long Hits => Interlocked.Read(ref _hits);

        public long Misses => Interlocked.Read(ref _misses);

        public long Writes => Interlocked.Read(ref _writes);

        /// <summary>
        /// True only for a matching clean entry; a cached infected verdict returns false just like
        /// a miss.
        /// </summary>
        public bool TryGetClean(string path, long size, long mtime)
        {
            return TryGetVerdict(path, size, mtime, out _) == 1;
        }

        // 0 = not cached (or stale), 1 = cached clean, 2 = cached infected.
        public int TryGetVerdict(string path, long size, long mtime, out string threat)
        {
            // threat is always assigned, and stays empty unless a matching infected entry is
            // found.
            threat = "";
            // A null or empty path returns 0 without counting as a miss.
            if (string.IsNullOrEmpty(path)) return 0;
            lock (_gate)
            {
                if (_map.TryGetValue(path, out var entry))
                {
                    // An entry counts only if both size and mtime equal the caller's; a stored
                    // size of 4096 queried as 4100 drops the entry and reports a miss.
                    if (entry.Size == size && entry.Mtime == mtime)
                    {
                        // Entry is a struct, so the refreshed LastHitTicks must be written back
                        // into the map; this recency is what EvictLRU ranks by.
                        entry.LastHitTicks = DateTime.UtcNow.Ticks;
                        _map[path] = entry;
                        Interlocked.Increment(ref _hits);
                        threat = entry.Threat ?? "";
                        return string.IsNullOrEmpty(entry.Threat) ? 1 : 2;
                    }
                    // A stale entry is removed at once so it is not saved again; the call then
                    // falls through and counts as a miss.
                    _map.Remove(path);
                    _dirty = true;
                    ScheduleSave();
                }
            }
            Interlocked.Increment(ref _misses);
            return 0;
        }

        public void MarkInfected(string path, long size, long mtime, string vdbTag, string threat)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(threat)) return;
            // Files under 1024 bytes are not recorded here, so lookups for them find nothing
            // unless an entry came from disk.
            if (size < 1024) return;
            lock (_gate)
            {
                // Overwrites any existing entry for the path, including a clean one, and counts as
                // a write either way.
                _map[path] = new Entry
                {
                    Size = size,
                    Mtime = mtime,
                    VdbTag = vdbTag ?? "",
                    LastHitTicks = DateTime.UtcNow.Ticks,
                    Threat = SanitizeThreat(threat)
                };
                Interlocked.Increment(ref _writes);
                // Eviction runs inside the lock only when the count passes MaxEntries; adding the
                // 500001st entry leaves 400000.
                if (_map.Count > MaxEntries) EvictLRU();
                _dirty = true;
            }
            // Scheduling happens after the lock is released; the save itself takes the lock again
            // only to snapshot.
            ScheduleSave();
        }

        // The threat name is the last field of a '|'-separated line.
        private static string SanitizeThreat(string threat)
        {
            if (string.IsNullOrEmpty(threat)) return "";
            // Load splits the threat off at the last '|', and each entry must stay on one line, so
            // "Trojan|A\n" is stored as "Trojan/A ".
            return threat.Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ');
        }

        public void MarkClean(string path, long size, long mtime, string vdbTag)
        {
            if (string.IsNullOrEmpty(path)) return;
            if (size < 1024) return;
            lock (_gate)
            {
                // An empty threat is what TryGetVerdict reads as a clean verdict.
                _map[path] = new Entry
                {
                    Threat = "",
                    Size = size,
                    Mtime = mtime,
                    VdbTag = vdbTag ?? "",
                    LastHitTicks = DateTime.UtcNow.Ticks
                };
                Interlocked.Increment(ref _writes);
                if (_map.Count > MaxEntries) EvictLRU();
                _dirty = true;
            }
            ScheduleSave();
        }

        public void Invalidate(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            lock (_gate)
            {
                // Only an actual removal marks the map dirty, so invalidating an uncached path
                // triggers no save.
                if (_map.Remove(path))
                {
                    _dirty = true;
                    ScheduleSave();
                }
            }
        }

        public void Flush()
        {
            // Write errors are swallowed, so the caller cannot tell whether the flush reached
            // disk.
            try { SaveIfDirty(); } catch { }
        }

        public void Dispose()
        {
            // The final save must come before the clear, because SaveIfDirty writes whatever the
            // map holds.
            try { SaveIfDirty(); } catch { }
            lock (_gate)
            {
                _map.Clear();
            }
            // The field is nulled before disposing, so ScheduleSave, which copies the field first,
            // stops arming the timer.
            var timer = _saveTimer;
            _saveTimer = null;
            if (timer != null)
            {
                try { timer.Dispose(); } catch { }
            }
        }

        private void ScheduleSave()
        {
            var timer = _saveTimer;
            if (timer != null)
            {
                // Change restarts the one-shot countdown on every call, which is what debounces
                // saves; the catch covers a timer disposed between the null check and this call.
                try { timer.Change(SaveDebounceMs, Timeout.Infinite); } catch { }
            }
        }

        // Snapshot under the lock, write outside it.
        private void SaveIfDirty()
        {
            // Unlocked early-out on the volatile flag; a change that races with this check arms
            // the timer through its own ScheduleSave.
            if (!_dirty) return;
            string[] keys;
            Entry[] entries;
            lock (_gate)
            {
                // Copying keys and entries under the lock lets lookups and marks continue while
                // the slower encrypted write runs.
                keys = new string[_map.Count];
                entries = new Entry[_map.Count];
                int index = 0;
                foreach (var kv in _map)
                {
                    keys[index] = kv.Key;
                    entries[index] = kv.Value;
                    index++;
                }
                // The flag is cleared before writing; if the write throws, the data is written
                // again only after a later change sets it.
                _dirty = false;
            }
            try
            {
                // Disposing the writer completes the ciphertext and renames the .tmp file onto
                // _path.
                using (var writer = CacheCrypto.OpenWriteStream(_path))
                {
                    writer.Write(HeaderTag);
                    writer.Write('\n');
                    for (int i = 0; i < keys.Length; i++)
                    {
                        var entry = entries[i];
                        // Line layout is path|size|mtime|vdbTag|lastHitTicks|threat, which Load
                        // parses from the right.
                        writer.Write(keys[i]);
                        writer.Write('|');
                        writer.Write(entry.Size);
                        writer.Write('|');
                        writer.Write(entry.Mtime);
                        writer.Write('|');
                        writer.Write(entry.VdbTag ?? "");
                        writer.Write('|');
                        writer.Write(entry.LastHitTicks);
                        writer.Write('|');
                        writer.Write(entry.Threat ?? "");
                        writer.Write('\n');
                    }
                }
            }
            catch { }
        }

        // Reads the current file, or promotes a legacy one (encrypted split
        // file or plain-text file) and deletes it afterwards. Lines are parsed
        // from the right so a path containing '|' still loads.
        private void Load()
        {
            try
            {
                StreamReader reader = null;
                bool fromLegacyText = false;
                bool fromLegacySplit = false;
                // Source order: the current file, then the encrypted split file when promotion is
                // on, then the plain-text file; once the current file exists, the older ones are
                // not read.
                if (File.Exists(_path))
                {
                    // OpenReadStream returns null for a missing or bad header, which ends Load
                    // with an empty map and leaves the file in place.
                    reader = CacheCrypto.OpenReadStream(_path);
                }
                else if (!string.IsNullOrEmpty(_legacySplitPath) && File.Exists(_legacySplitPath))
                {
                    reader = CacheCrypto.OpenReadStream(_legacySplitPath);
                    fromLegacySplit = true;
                }
                else if (File.Exists(_legacyPath))
                {
                    try
                    {
                        // The plain-text legacy file is read directly, without decryption.
                        reader = new StreamReader(_legacyPath, Encoding.UTF8, false, 4096);
                        fromLegacyText = true;
                    }
                    catch
                    {
                        reader = null;
                    }
                }
                if (reader == null) return;
                using (reader)
                {
                    var header = reader.ReadLine();
                    bool isV2 = header == HeaderTag;
                    bool isV1 = header == HeaderTagV1;
                    if (!isV2 && !isV1)
                    {
                        // An unrecognised header deletes a plain-text legacy file, but an
                        // encrypted file is kept.
                        if (fromLegacyText)
                        {
                            try { File.Delete(_legacyPath); } catch { }
                        }
                        return;
                    }
                    // v1 has no threat column; rewrite it in the current format.
                    if (isV1) _dirty = true;
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Blank lines, lines with too few separators and lines with a separator at
                        // index 0 are skipped rather than failing the load.
                        if (line.Length == 0) continue;
                        string threat = "";
                        int lastSep = line.LastIndexOf('|');
                        if (lastSep <= 0) continue;
                        if (isV2)
                        {
                            // For v2 the text after the last '|' is the threat and is cut off,
                            // leaving a line shaped like a v1 line.
                            threat = line.Substring(lastSep + 1);
                            line = line.Substring(0, lastSep);
                        }
                        int hitSep = line.LastIndexOf('|');
                        if (hitSep <= 0) continue;
                        int tagSep = line.LastIndexOf('|', hitSep - 1);
                        if (tagSep <= 0) continue;
                        int mtimeSep = line.LastIndexOf('|', tagSep - 1);
                        if (mtimeSep <= 0) continue;
                        // Trace: "C:\x|y.exe|2048|1700|db7|638000|" gives threat "", last hit
                        // 638000, tag db7, mtime 1700, size 2048 and path "C:\x|y.exe", because
                        // the path is everything before the fourth separator from the right.
                        int sizeSep = line.LastIndexOf('|', mtimeSep - 1);
                        if (sizeSep <= 0) continue;
                        string path = line.Substring(0, sizeSep);
                        // A non-numeric size or mtime drops the line, while a bad last-hit value
                        // falls back to now and so marks the entry as freshly used.
                        if (!long.TryParse(line.Substring(sizeSep + 1, mtimeSep - sizeSep - 1), out var size)) continue;
                        if (!long.TryParse(line.Substring(mtimeSep + 1, tagSep - mtimeSep - 1), out var mtime)) continue;
                        string vdbTag = line.Substring(tagSep + 1, hitSep - tagSep - 1);
                        if (!long.TryParse(line.Substring(hitSep + 1), out var lastHit))
                            lastHit = DateTime.UtcNow.Ticks;
                        // A repeated path, even in different letter case, keeps the later line.
                        _map[path] = new Entry
                        {
                            Size = size,
                            Mtime = mtime,
                            VdbTag = vdbTag,
                            LastHitTicks = lastHit,
                            Threat = threat
                        };
                    }
                }
                // Promoted legacy data is marked dirty and its source deleted, so the next save
                // writes it into the current encrypted file.
                if (fromLegacyText)
                {
                    _dirty = true;
                    try { File.Delete(_legacyPath); } catch { }
                }
                if (fromLegacySplit)
                {
                    _dirty = true;
                    try { File.Delete(_legacySplitPath); } catch { }
                }
            }
            catch
            {
                // Any failure, including a decryption error thrown partway through reading,
                // discards every entry read so far and starts with an empty cache.
                _map.Clear();
            }
            finally
            {
                try
                {
                    // Runs whether or not loading succeeded: a forced blocking full collection
                    // with one-time large-object-heap compaction, a wait for finalizers, then a
                    // second collection for objects freed by them.
                    System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                    GC.Collect(2, GCCollectionMode.Forced, true);
                    GC.WaitForPendingFinalizers();
                    GC.Collect(2, GCCollectionMode.Forced, true);
                }
                catch { }
            }
        }

        // Called under _gate. Finds an approximate last-hit cutoff with a
        // 1024-bucket histogram and removes the oldest entries until the map
        // is back down to PruneToOnOverflow.
        private void EvictLRU()
        {
            // With 500001 entries, toRemove is 100001, leaving 400000.
            int toRemove = _map.Count - PruneToOnOverflow;
            if (toRemove <= 0) return;
            long oldest = long.MaxValue;
            long newest = long.MinValue;
            foreach (var entry in _map.Values)
            {
                long ticks = entry.LastHitTicks;
                if (ticks < oldest) oldest = ticks;
                if (ticks > newest) newest = ticks;
            }
            long cutoff;
            // When every entry has the same last-hit time, the cutoff equals it and all entries
            // qualify, so the first toRemove in dictionary order are removed.
            if (newest <= oldest)
            {
                cutoff = newest;
            }
            else
            {
                var buckets = new int[1024];
                // Spreads the time range over 1024 buckets: with oldest 0 and newest 1023000
                // ticks, scale is 0.001, and an entry at 5000 ticks lands in bucket 5.
                double scale = 1023d / (newest - oldest);
                foreach (var entry in _map.Values)
                {
                    int bucket = (int)((entry.LastHitTicks - oldest) * scale);
                    // Clamping keeps floating-point rounding at either end of the range inside the
                    // array.
                    if (bucket < 0) bucket = 0;
                    else if (bucket >= 1024) bucket = 1023;
                    buckets[bucket]++;
                }
                int running = 0;
                int k = 0;
                // Stops at the first bucket k where the running total reaches toRemove.
                for (; k < 1024; k++)
                {
                    running += buckets[k];
                    if (running >= toRemove) break;
                }
                // The cutoff is the upper edge of bucket k; in the example above, k = 5 gives
                // oldest + 6000 ticks, so roughly toRemove or more entries fall at or below it.
                cutoff = oldest + (long)((k + 1) / scale);
            }
            var victims = new List<string>(toRemove);
            foreach (var kv in _map)
            {
                // Collection stops at toRemove, so within the cutoff bucket, which entries go
                // depends on dictionary order rather than exact age.
                if (kv.Value.LastHitTicks <= cutoff && victims.Count < toRemove) victims.Add(kv.Key);
            }
            // Keys are removed after the loop because a Dictionary cannot be changed while it is
            // being enumerated.
            foreach (var key in victims) _map.Remove(key);
        }

        /// <summary>
        /// Value type copied in and out of the map, which is why TryGetVerdict writes a refreshed
        /// entry back.
        /// </summary>
        public struct Entry
        {
            public long Size;
            public long Mtime;
            /// <summary>
            /// Stored and written as given; no lookup compares it.
            /// </summary>
            public string VdbTag;
            public long LastHitTicks;
            /// <summary>
            /// Empty means clean; any other text is the threat name reported for an infected
            /// verdict.
            /// </summary>
            public string Threat;
        }
    }



    // Encrypts per-machine state files. Layout is `[TQC1] || [1B version] ||

    // [16B IV] || [AES-256-CBC(payload, PKCS7)]`. The 32-byte key is derived

    // deterministically from stable machine identifiers (hostname, BIOS UUID,

    // MachineGuid, Windows user SID) via PBKDF2-SHA256 with a fixed compiled-in

    // salt and 10,000 iterations. No secret is persisted.

    public static class CacheCrypto

    {

        /// <summary>
        /// Written after the magic, and it must match exactly on read; any other version is
        /// rejected.
        /// </summary>
        public const byte SchemaVersion = 0x01;

        private const int IvSize = 16;

        private const int KeySize = 32;

        private const int Pbkdf2Iterations = 10_000;

        // Compiled-in. Files written under a different salt can no longer be

        // decrypted.

        private const string ProductSalt = "MisaTro.CacheCrypto.v1.2026";

        /// <summary>
        /// Four-byte marker that begins every encrypted file; with the version byte and 16-byte IV,
        /// the header is 21 bytes.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'T', (byte)'Q', (byte)'C', (byte)'1' };

        private static readonly object _keyLock = new object();

        /// <summary>
        /// Set once inside _keyLock and read without the lock afterwards; it lives for the whole
        /// process.
        /// </summary>
        private static byte[] _cachedKey;



        // Encrypt plaintext into self-describing ciphertext (magic|version|IV|CT).

        public static byte[] Encrypt(byte[] plaintext)

        {

            // Null is treated as empty; empty input still produces one full PKCS7 padding block.
            if (plaintext == null) plaintext = new byte[0];

            var key = GetKey();

            // A fresh random IV on every call, so encrypting the same text twice gives different
            // bytes.
            var iv = new byte[IvSize];

            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);

            using (var aes = Aes.Create())

            {

                aes.Key = key;

                aes.IV = iv;

                aes.Mode = CipherMode.CBC;

                aes.Padding = PaddingMode.PKCS7;

                using (var enc = aes.CreateEncryptor())

                using (var ms = new MemoryStream())

                {

                    // The header goes out in plaintext ahead of the CryptoStream, so readers can
                    // check it before decrypting.
                    ms.Write(Magic, 0, Magic.Length);

                    ms.WriteByte(SchemaVersion);

                    ms.Write(iv, 0, iv.Length);

                    using (var cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))

                    {

                        cs.Write(plaintext, 0, plaintext.Length);

                        // Size example: 10 bytes of plaintext pad to one 16-byte block, giving 4 +
                        // 1 + 16 + 16 = 37 bytes.
                        cs.FlushFinalBlock();

                    }

                    // Disposing the CryptoStream also closed ms, but ToArray still returns the
                    // contents of a closed MemoryStream.
                    return ms.ToArray();

                }

            }

        }



        // Decrypt. Returns false on any structural mismatch (wrong magic,

        // unknown version, truncated, or padding error) — caller falls back

        // to "start fresh, regenerate". Plaintext returned on success.

        public static bool TryDecrypt(byte[] fileBytes, out byte[] plaintext)

        {

            plaintext = null;

            // The minimum is the 21-byte header plus one 16-byte cipher block, 37 bytes in all.
            if (fileBytes == null || fileBytes.Length < Magic.Length + 1 + IvSize + IvSize) return false;

            for (int i = 0; i < Magic.Length; i++) if (fileBytes[i] != Magic[i]) return false;

            if (fileBytes[Magic.Length] != SchemaVersion) return false;

            // A file from another machine or account derives a different key here, which typically
            // surfaces as a padding error below and a false result.
            var key = GetKey();

            var iv = new byte[IvSize];

            Array.Copy(fileBytes, Magic.Length + 1, iv, 0, IvSize);

            int ctOffset = Magic.Length + 1 + IvSize;

            int ctLen = fileBytes.Length - ctOffset;

            try

            {

                using (var aes = Aes.Create())

                {

                    aes.Key = key;

                    aes.IV = iv;

                    aes.Mode = CipherMode.CBC;

                    aes.Padding = PaddingMode.PKCS7;

                    using (var dec = aes.CreateDecryptor())

                    using (var ms = new MemoryStream(fileBytes, ctOffset, ctLen, false))

                    using (var cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))

                    using (var outMs = new MemoryStream())

                    {

                        // Decrypts in 8 KB chunks into a growable buffer; an exception from the
                        // final block lands in the catch and returns false.
                        var buf = new byte[8192];

                        int read;

                        while ((read = cs.Read(buf, 0, buf.Length)) > 0) outMs.Write(buf, 0, read);

                        plaintext = outMs.ToArray();

                        return true;

                    }

                }

            }

            catch

            {

                plaintext = null;

                return false;

            }

        }



        // Read a file and decrypt it. Returns empty string on a missing file or

        // any decrypt failure — caller treats as "no cache yet".

        public static string ReadTextFile(string path)

        {

            try

            {

                // Every failure returns empty text, so a missing file and an unreadable one look
                // the same to the caller.
                if (!File.Exists(path)) return "";

                var bytes = File.ReadAllBytes(path);

                if (!TryDecrypt(bytes, out var plain) || plain == null) return "";

                return Encoding.UTF8.GetString(plain);

            }

            catch { return ""; }

        }



        // Encrypt text and atomically replace the file (writes to .tmp first,

        // then move; survives crash mid-write without leaving a half-file that

        // the next reader would treat as a magic mismatch).

        public static void WriteTextFile(string path, string text)

        {

            // Unlike the read side, exceptions here reach the caller.
            var bytes = Encrypt(Encoding.UTF8.GetBytes(text ?? ""));

            var tmp = path + ".tmp";

            File.WriteAllBytes(tmp, bytes);

            // Replace is used when the target exists and Move otherwise, since Move fails when the
            // destination already exists.
            if (File.Exists(path)) File.Replace(tmp, path, null);

            else File.Move(tmp, path);

        }



        // Lazy streaming read: returns a reader that decrypts on-the-fly,

        // chunk-by-chunk, never materialising the full plaintext in RAM.

        // Used by ScanCache.Load.

        //

        // Caller owns and disposes the returned stream — disposing the

        // StreamReader cascades through CryptoStream and FileStream so no

        // file handle leaks. Returns null on a missing file, magic/version

        // mismatch or any open failure.

        public static StreamReader OpenReadStream(string path)

        {

            FileStream fs = null;

            try

            {

                if (!File.Exists(path)) return null;

                // Check magic + IV synchronously by reading the 21-byte

                // header, so a bad-magic file is rejected without spinning

                // up a CryptoStream.

                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);

                // Loops because FileStream.Read may return fewer bytes than asked; reaching end of
                // file before 21 bytes means the file is truncated and null is returned.
                var header = new byte[Magic.Length + 1 + IvSize];

                int total = 0;

                while (total < header.Length)

                {

                    int n = fs.Read(header, total, header.Length - total);

                    if (n <= 0) { fs.Dispose(); return null; }

                    total += n;

                }

                for (int i = 0; i < Magic.Length; i++)

                    if (header[i] != Magic[i]) { fs.Dispose(); return null; }

                // Each early rejection disposes the FileStream directly, because no reader owns it
                // yet.
                if (header[Magic.Length] != SchemaVersion) { fs.Dispose(); return null; }

                var iv = new byte[IvSize];

                Array.Copy(header, Magic.Length + 1, iv, 0, IvSize);

                var aes = Aes.Create();

                aes.Key = GetKey();

                aes.IV = iv;

                aes.Mode = CipherMode.CBC;

                aes.Padding = PaddingMode.PKCS7;

                var dec = aes.CreateDecryptor();

                // Wrap inner stream in CryptoStream (decrypt) -> StreamReader.

                // detectEncodingFromByteOrderMarks=false because our writer

                // emits none.

                var cs = new CryptoStream(fs, dec, CryptoStreamMode.Read);

                // Ownership chain: closing the StreamReader closes the CryptoStream, which closes
                // the FileStream; a wrong key or corrupt body appears only as an exception while
                // reading.
                return new StreamReader(cs, Encoding.UTF8, false, 4096, false);

            }

            catch

            {

                try { fs?.Dispose(); } catch { }

                return null;

            }

        }



        // Lazy streaming write. Caller writes plaintext to the returned

        // writer; disposing it finalises the ciphertext. Atomic via writing

        // to .tmp and File.Replace at close — matches WriteTextFile so a

        // crash mid-write doesn't leave a half-file that fails magic check.

        public static StreamWriter OpenWriteStream(string path)

        {

            var tmp = path + ".tmp";

            FileStream fs = null;

            try

            {

                // FileMode.Create truncates any leftover .tmp file, FileShare.None keeps other
                // openers out during the write, and WriteThrough asks the system to write through
                // intermediate caches.
                fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough);

                // The raw file gets the same header layout as Encrypt, so TryDecrypt and
                // OpenReadStream accept either kind of file.
                fs.Write(Magic, 0, Magic.Length);

                fs.WriteByte(SchemaVersion);

                var iv = new byte[IvSize];

                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);

                fs.Write(iv, 0, iv.Length);

                var aes = Aes.Create();

                aes.Key = GetKey();

                aes.IV = iv;

                aes.Mode = CipherMode.CBC;

                aes.Padding = PaddingMode.PKCS7;

                var enc = aes.CreateEncryptor();

                var cs = new CryptoStream(fs, enc, CryptoStreamMode.Write);

                // Pass aes so the writer disposes it on close.

                return new FinalizingWriter(cs, aes, tmp, path);

            }

            catch

            {

                try { fs?.Dispose(); } catch { }

                // Best-effort cleanup of the .tmp on failure.

                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }

                // Rethrows after cleanup, so callers such as SaveIfDirty see the failure.
                throw;

            }

        }



        // Custom StreamWriter that finalises the .tmp -> final-path rename

        // when Dispose/Close is called. Disposing the inner stream cascades

        // FlushFinalBlock through the CryptoStream so partial ciphertext

        // blocks aren't lost.

        private sealed class FinalizingWriter : StreamWriter

        {

            private readonly Aes _aes;

            private readonly string _tmp;

            private readonly string _final;

            private bool _finalized;

            /// <summary>
            /// leaveOpen false means base.Dispose closes the CryptoStream, which writes the final
            /// padded block and closes the file.
            /// </summary>
            public FinalizingWriter(Stream inner, Aes aes, string tmp, string finalPath)

                : base(inner, Encoding.UTF8, 4096, false)

            {

                _aes = aes;

                _tmp = tmp;

                _final = finalPath;

            }

            protected override void Dispose(bool disposing)

            {

                // Base dispose must run first: the rename needs the file handle closed and the
                // last block written.
                base.Dispose(disposing);

                // _finalized limits the rename to one time even if Dispose is called again.
                if (disposing && !_finalized)

                {

                    _finalized = true;

                    try { _aes.Dispose(); } catch { }

                    try

                    {

                        // Same Replace-or-Move choice as WriteTextFile.
                        if (File.Exists(_final)) File.Replace(_tmp, _final, null);

                        else File.Move(_tmp, _final);

                    }

                    catch

                    {

                        // Replace failed (e.g. file locked): fall back to

                        // copy over the target and delete the .tmp.

                        try { File.Copy(_tmp, _final, true); File.Delete(_tmp); } catch { }

                    }

                }

            }

        }



        // ---------------------------------------------------------------------

        // Key derivation. Stable across reboots on the same machine because the

        // inputs (hostname, BIOS UUID, MachineGuid, user SID) are stable.

        // A file copied to another machine derives a different key and gets

        // TryDecrypt -> false.

        // ---------------------------------------------------------------------

        private static byte[] GetKey()

        {

            // Double-checked: the unlocked read serves every call after the first, and the second
            // check inside the lock keeps two threads from both deriving the key.
            if (_cachedKey != null) return _cachedKey;

            lock (_keyLock)

            {

                if (_cachedKey != null) return _cachedKey;

                // Read once per process; if any component reads differently in a later process,
                // files written earlier no longer decrypt and the cache starts empty.
                var fp = MachineFingerprint();

                var salt = Encoding.UTF8.GetBytes(ProductSalt);

                // PBKDF2 with SHA-256, 10000 iterations and the fixed salt stretches the
                // fingerprint into 32 bytes for AES-256.
                using (var kdf = new Rfc2898DeriveBytes(fp, salt, Pbkdf2Iterations, HashAlgorithmName.SHA256))

                {

                    _cachedKey = kdf.GetBytes(KeySize);

                }

                return _cachedKey;

            }

        }



        // Concatenation of stable per-machine identifiers. Each component is

        // independently sourced — losing one (e.g. WMI unavailable) leaves

        // the others in place.

        private static string MachineFingerprint()

        {

            var sb = new StringBuilder(256);

            // Parts are joined with '|' in a fixed order; a part that cannot be read contributes
            // an empty string ("?" for a null host name) but keeps its slot, as in host|uuid||sid.
            sb.Append(Environment.MachineName ?? "?");

            sb.Append('|');

            sb.Append(TryReadUuid());

            sb.Append('|');

            sb.Append(TryReadMachineGuid());

            sb.Append('|');

            // Because the account SID is part of the input, processes running under different
            // Windows accounts derive different keys.
            sb.Append(TryReadUserSid());

            return sb.ToString();

        }



        private static string TryReadUuid()

        {

            try

            {

                // The first non-empty UUID from the WMI query is used; any failure yields empty.
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))

                {

                    foreach (ManagementObject mo in searcher.Get())

                    {

                        var u = mo["UUID"] as string;

                        if (!string.IsNullOrEmpty(u)) return u;

                    }

                }

            }

            catch { }

            return "";

        }



        private static string TryReadMachineGuid()

        {

            try

            {

                // Opens the 64-bit registry view explicitly, whatever the bitness of the process.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))

                using (var sub = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))

                {

                    // A missing key or a non-string value gives empty.
                    return (sub?.GetValue("MachineGuid") as string) ?? "";

                }

            }

            catch { return ""; }

        }



        private static string TryReadUserSid()

        {

            try

            {

                // Uses the SID of the current Windows identity; any failure gives empty.
                var id = WindowsIdentity.GetCurrent();

                return id?.User?.Value ?? "";

            }

            catch { return ""; }

        }

    }

}
