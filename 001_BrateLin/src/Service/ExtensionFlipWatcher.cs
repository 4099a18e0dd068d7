/*
 * Checks created or renamed files for a known ransomware marker extension at the end of the new
 * path and raises Flipped with the paths, the matched extension and a writer guess. Evaluate
 * returns early when stopped, for an empty path or when nothing matches. Emit then skips exempt
 * backup paths and repeats for the same path within 5 s, looks up the writer through the injected
 * delegate and raises the event. Start and Stop only toggle the stopped flag, and Stop also clears
 * the dedupe map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BrateLin.Service
{
    public sealed class ExtensionFlipWatcher : IDisposable
    {
        private readonly Action<string> _log;
        /// <summary>
        /// _lookupWriter may be null, which leaves WriterPid at 0 and WriterImage null.
        /// </summary>
        private readonly Func<string, EtwFileWriteWatcher.WriterInfo> _lookupWriter;

        /// <summary>
        /// The event is raised synchronously on the thread that called Evaluate. A handler
        /// exception is caught and logged instead of propagating.
        /// </summary>
        public event Action<Flip> Flipped;

        // Map lower-case common ransomware marker extensions -> family label.
        internal static readonly Dictionary<string, string> BadExtensions =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {".wcry",         "WantToCry"},
                {".wncry",        "WannaCry"},
                {".wncryt",       "WannaCry"},
                {".wannacry",     "WannaCry"},
                {".want_to_cry",  "WantToCry"},
                {".locked",       "Generic.Locked"},
                {".encrypted",    "Generic.Encrypted"},
                {".enc",          "Generic.Enc"},
                {".crypt",        "Generic.Crypt"},
                {".crypted",      "Generic.Crypt"},
                {".crypto",       "Generic.Crypt"},
                {".cryp1",        "Generic.Crypt"},
                {".lockbit",      "LockBit"},
                {".lockbit3",     "LockBit3"},
                {".conti",        "Conti"},
                {".ryk",          "Ryuk"},
                {".ryuk",         "Ryuk"},
                {".revil",        "REvil"},
                {".sodinokibi",   "Sodinokibi"},
                {".rza",          "RZA"},
                {".djvu",         "STOP.Djvu"},
                {".stop",         "STOP"},
                {".makop",        "Makop"},
                {".mkp",          "Makop"},
                {".dharma",       "Dharma"},
                {".phobos",       "Phobos"},
                {".globeimposter","GlobeImposter"},
                {".pay2decrypt",  "Pay2Decrypt"},
                {".pay",          "Pay"},
                {".decrypt",      "Decrypt"},
                {".readme",       "ReadmeTrail"},
                {".pleaseread",   "ReadmeTrail"},
                {".ransom",       "Ransom"},
                {".r5a",          "R5A"},
                {".zzz",          "Generic.zzz"},
                {".xxx",          "Generic.xxx"},
                {".ccc",          "Generic.ccc"},
                {".aaa",          "Generic.aaa"},
            };

        /// <summary>
        /// Holds the last emit time per new path, compared case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _dedupe =
            new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public ExtensionFlipWatcher(Action<string> log,
                                    Func<string, EtwFileWriteWatcher.WriterInfo> lookupWriter)
        {
            _log = log ?? delegate (string _) { };
            _lookupWriter = lookupWriter;
        }

        public void Start()
        {
            _stopped = false;
            _log("[ransom-guard] ext-flip detector ready (" + BadExtensions.Count + " ransom extensions in ruleset)");
        }

        /// <summary>
        /// _stopped starts false, so Evaluate already works before Start is called.
        /// </summary>
        private volatile bool _stopped;

        public void Stop()
        {
            _stopped = true;
            _dedupe.Clear();
        }

        public void Dispose()
        {
            Stop();
        }

        // Evaluate ONE file-transition event. We dedupe per new-path for 5s.
        public void Evaluate(string oldPath, string newPath, bool isRename)
        {
            if (_stopped) return;
            if (string.IsNullOrEmpty(newPath)) return;

            string badExt;
            string family = MatchRansomExtension(newPath, out badExt);
            if (family == null) return;

            // For a creation the old path is dropped, so Flip.OldPath is null.
            Emit(isRename ? oldPath : null, newPath,
                 badExt, family, isRename ? "renamed" : "created");
        }

        private void Emit(string oldPath, string newPath,
                          string badExt, string family, string kind)
        {
            // Exempt legit vendor backup stores.
            if (BrateLin.Engine.RansomBackupExempt.IsExempt(newPath)) return;
            DateTime now = DateTime.UtcNow;
            DateTime last;
            if (_dedupe.TryGetValue(newPath, out last))
            {
                // A path emitted less than 5 s ago is suppressed, and the timestamp updates only
                // on emit. Events at 0 s and 3 s give one Flip; events at 0 s, 3 s and 6 s give
                // two.
                if ((now - last).TotalSeconds < 5) return;
            }
            _dedupe[newPath] = now;
            // The whole map is cleared past 4096 paths instead of evicting old entries one by one,
            // so a recently seen path can emit again right after a clear.
            if (_dedupe.Count > 4096) _dedupe.Clear();

            EtwFileWriteWatcher.WriterInfo wi = null;
            // A throwing lookup is treated like a missing writer.
            try { wi = _lookupWriter?.Invoke(newPath); }
            catch { /* swallow */ }

            var f = new Flip
            {
                OldPath = oldPath,
                NewPath = newPath,
                BadExtension = badExt,
                WriterPid = wi != null ? wi.Pid : 0,
                WriterImage = wi != null ? wi.ImagePath : null,
                WhenUtc = now,
            };

            try
            {
                _log("[ransom-guard] EXT-FLIP " + kind + " family=" + family +
                     " ext=" + badExt + " path=" + newPath +
                     " writer=" + (f.WriterImage ?? "?") + " pid=" + f.WriterPid);
                Flipped?.Invoke(f);
            }
            catch (Exception ex)
            {
                _log("[ransom-guard] flip handler threw: " + ex.Message);
            }
        }

        /// <summary>
        /// Lowercases the whole path and returns the family of the first table entry, in
        /// enumeration order, whose key the path ends with, setting matched to that key. Keys
        /// include their dot, so a.docx.lockbit3 matches .lockbit3 and not .lockbit, while
        /// a.pay.txt matches nothing.
        /// </summary>
        private static string MatchRansomExtension(string path, out string matched)
        {
            matched = null;
            if (string.IsNullOrEmpty(path)) return null;
            string ext = path.ToLowerInvariant();
            foreach (var kv in BadExtensions)
            {
                if (ext.EndsWith(kv.Key, StringComparison.OrdinalIgnoreCase))
                {
                    matched = kv.Key;
                    return kv.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// WriterPid is 0 and WriterImage null when no writer was known.
        /// </summary>
        public sealed class Flip
        {
            public string OldPath;
            public string NewPath;
            public string BadExtension;
            public int WriterPid;
            public string WriterImage;
            public DateTime WhenUtc;
        }
    }
}
