using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;

namespace BrateLin.Engine
{
    /// <summary>
    /// Short-circuit for Windows system binaries so they do not pay a repeated
    /// Authenticode verification. A file is trusted only if:
    ///   1. It lives under a known-good Windows system root.
    ///   2. It carries a valid Authenticode signature from a Microsoft publisher.
    /// The first time through per (path, size, mtime) the signature is verified;
    /// after that the cached answer is used for the lifetime of that tuple.
    /// This gate does NOT skip any scanning layer.
    /// </summary>
    public static class TrustedSystemPathGate
    {
        // Bounded cache keyed by absolute path, invalidated when size or mtime change.
        private const int MaxEntries = 10000;
        /// <summary>
        /// Keyed by path; size and mtime are stored in the entry and compared on each lookup.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Entry> _cache =
            new ConcurrentDictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        private struct Entry
        {
            public long Size;
            public long Mtime;
            public bool Trusted;
        }

        private static readonly string[] TrustedRoots = BuildTrustedRoots();

        private static readonly string[] TrustedPublishers = new string[]
        {
            "microsoft corporation",
            "microsoft windows",
            "microsoft windows publisher",
            "windows publisher",
        };

        private static string[] BuildTrustedRoots()
        {
            try
            {
                // The trailing backslash stops a prefix match on sibling folders such as
                // C:\WindowsOld.
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\";
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                return new[]
                {
                    win,
                    Path.Combine(pf, "WindowsApps") + "\\",
                    Path.Combine(pf, "Windows Defender") + "\\",
                    Path.Combine(pf, "WindowsPowerShell") + "\\",
                    Path.Combine(pf86, "Windows Defender") + "\\",
                    Path.Combine(pf86, "WindowsPowerShell") + "\\",
                };
            }
            catch { return new string[0]; }
        }

        public static long Hits => System.Threading.Interlocked.Read(ref _hits);
        public static long Misses => System.Threading.Interlocked.Read(ref _misses);
        public static long Verified => System.Threading.Interlocked.Read(ref _verified);
        private static long _hits, _misses, _verified;

        /// <summary>True if the file is under a known Microsoft trusted path AND
        /// carries a Microsoft-issued Authenticode signature. Cache-aware:
        /// re-verifies only on (path, size, mtime) change.</summary>
        public static bool IsTrusted(string path, long size, long mtime)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // The root check runs first so files outside the roots never touch the cache or the
            // signature check.
            if (!IsUnderTrustedRoot(path)) return false;

            Entry e;
            // A cached answer counts only when size and mtime both still match the caller's
            // values.
            if (_cache.TryGetValue(path, out e) && e.Size == size && e.Mtime == mtime)
            {
                System.Threading.Interlocked.Increment(ref _hits);
                return e.Trusted;
            }
            System.Threading.Interlocked.Increment(ref _misses);

            bool trusted = VerifyMicrosoftSigned(path);
            System.Threading.Interlocked.Increment(ref _verified);

            // Evict-on-overflow. This file-trust cache is bounded at MaxEntries (10k);
            // on exceeding it, the next write clears the whole dictionary so a burst of
            // unique paths starts a fresh generation rather than growing without bound.
            _cache[path] = new Entry { Size = size, Mtime = mtime, Trusted = trusted };
            // Clearing after the insert also drops the entry just written; the next lookup for
            // that path verifies again.
            if (_cache.Count > MaxEntries) _cache.Clear();
            return trusted;
        }

        private static bool IsUnderTrustedRoot(string path)
        {
            for (int i = 0; i < TrustedRoots.Length; i++)
            {
                if (path.StartsWith(TrustedRoots[i], StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool VerifyMicrosoftSigned(string path)
        {
            try
            {
                SignerInfo si = SignatureInspector.Inspect(path);
                if (si == null || !si.IsSigned || !si.IsValid) return false;
                // Publisher matching is by case-insensitive substring, so "Microsoft Corporation"
                // and "Microsoft Windows Publisher" both pass.
                string pub = (si.Publisher ?? "").ToLowerInvariant();
                for (int i = 0; i < TrustedPublishers.Length; i++)
                {
                    if (pub.Contains(TrustedPublishers[i])) return true;
                }
                return false;
            }
            catch { return false; }
        }
    }
}
