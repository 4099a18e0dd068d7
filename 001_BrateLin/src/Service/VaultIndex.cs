using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BrateLin.Service
{
    /// <summary>
    /// In-memory list of stored file versions, persisted as one JSON-like object per line in
    /// index.jsonl. Every public member takes _lock, so callers may use it from several threads.
    /// </summary>
    public sealed class VaultIndex
    {
        private readonly string _indexPath;
        private readonly List<Version> _versions = new List<Version>();
        private readonly object _lock = new object();
        private long _seq;

        public VaultIndex(string vaultDir)
        {
            _indexPath = Path.Combine(vaultDir, "index.jsonl");
        }

        public int Count { get { lock (_lock) { return _versions.Count; } } }

        public List<Version> All()
        {
            // Returns a copy so callers can iterate while other threads add or remove entries.
            lock (_lock) { return new List<Version>(_versions); }
        }

        /// <summary>
        /// Path match ignores case; returns null when the path has no versions. Highest Seq wins,
        /// not list order.
        /// </summary>
        public Version Latest(string path)
        {
            lock (_lock)
            {
                Version best = null;
                foreach (var v in _versions)
                    if (string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase))
                        if (best == null || v.Seq > best.Seq) best = v;
                return best;
            }
        }

        public List<Version> Versions(string path)
        {
            lock (_lock)
            {
                return _versions.Where(v => string.Equals(v.Path, path, StringComparison.OrdinalIgnoreCase))
                                .OrderByDescending(v => v.Seq)
                                .ToList();
            }
        }

        public List<string> Paths()
        {
            lock (_lock) { return _versions.Select(v => v.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); }
        }

        // Record one new version and assign it the next Seq.
        public void Add(Version v)
        {
            lock (_lock) { v.Seq = ++_seq; _versions.Add(v); }
        }

        public void Remove(Version v)
        {
            lock (_lock) { _versions.Remove(v); }
        }

        public bool IsHashReferenced(string hash)
        {
            lock (_lock)
            {
                foreach (var v in _versions)
                    if (string.Equals(v.Hash, hash, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        /// <summary>
        /// Counts each hash once, taking the CompressedBytes of its first entry; versions sharing a
        /// blob add no bytes. Example: three versions with hashes A, A, B of 10, 10 and 5 bytes
        /// give 15.
        /// </summary>
        public long DistinctBlobBytes()
        {
            lock (_lock)
            {
                var seen = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                foreach (var v in _versions)
                    if (v.Hash != null && !seen.ContainsKey(v.Hash)) seen[v.Hash] = v.CompressedBytes;
                long t = 0;
                foreach (var kv in seen) t += kv.Value;
                return t;
            }
        }

        /// <summary>
        /// Replaces the whole list. On a read error, entries parsed so far stay and _seq stays 0,
        /// so later Adds can reuse Seq numbers already present.
        /// </summary>
        public void Load(Action<string> log = null)
        {
            lock (_lock)
            {
                _versions.Clear();
                _seq = 0;
                if (!File.Exists(_indexPath)) return;
                try
                {
                    long maxSeq = 0;
                    foreach (var raw in File.ReadAllLines(_indexPath))
                    {
                        var line = raw;
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        var v = Parse(line);
                        if (v != null)
                        {
                            // Lines without a positive q get a Seq one above the highest seen so
                            // far. Example: q values 5, missing, 3 become 5, 6, 3, and _seq ends
                            // at 6.
                            if (v.Seq <= 0) v.Seq = ++maxSeq; else maxSeq = Math.Max(maxSeq, v.Seq);
                            _versions.Add(v);
                        }
                    }
                    _seq = maxSeq;
                }
                catch (Exception ex) { if (log != null) log("[vault] index load failed: " + ex.Message); }
            }
        }

        public void Save(Action<string> log = null)
        {
            lock (_lock)
            {
                try
                {
                    var dir = Path.GetDirectoryName(_indexPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // Writes to a side file first so an exception while writing leaves the
                    // previous index intact.
                    var tmp = _indexPath + ".tmp";
                    using (var w = new StreamWriter(tmp, false, new UTF8Encoding(false)))
                    {
                        foreach (var v in _versions)
                        {
                            w.WriteLine("{\"p\":\"" + Esc(v.Path) + "\",\"q\":" + v.Seq +
                                        ",\"snap\":" + v.SnapUtc + ",\"s\":" + v.OriginalBytes + ",\"c\":" + v.CompressedBytes +
                                        ",\"m\":\"" + v.MtimeUtc.ToString("o") + "\",\"h\":\"" + Esc(v.Hash) + "\"}");
                        }
                    }
                    // File.Move on .NET Framework fails when the target exists, so the old index
                    // is deleted first; between the two calls only the .tmp file holds the data.
                    if (File.Exists(_indexPath)) File.Delete(_indexPath);
                    File.Move(tmp, _indexPath);
                }
                catch (Exception ex) { if (log != null) log("[vault] index save failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Returns null when p or h is missing or empty; a line that fails to parse is skipped, not
        /// fatal.
        /// </summary>
        private static Version Parse(string line)
        {
            try
            {
                var v = new Version
                {
                    Path = Field(line, "p"), Hash = Field(line, "h")
                };
                long tmp;
                if (long.TryParse(Field(line, "q"), out tmp)) v.Seq = tmp;
                if (long.TryParse(Field(line, "snap"), out tmp)) v.SnapUtc = tmp;
                if (long.TryParse(Field(line, "s"), out tmp)) v.OriginalBytes = tmp;
                if (long.TryParse(Field(line, "c"), out tmp)) v.CompressedBytes = tmp;
                DateTime dt;
                if (DateTime.TryParse(Field(line, "m"), null, System.Globalization.DateTimeStyles.RoundtripKind, out dt)) v.MtimeUtc = dt;
                if (string.IsNullOrEmpty(v.Path) || string.IsNullOrEmpty(v.Hash)) return null;
                return v;
            }
            catch { return null; }
        }

        private static string Esc(string s) { return s == null ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\""); }

        /// <summary>
        /// Minimal reader for the format Save writes, not general JSON. Finds the first "key": by
        /// plain text search and returns "" when absent. A quoted value ends at an unescaped quote,
        /// with backslash taking the next char literally; a bare value ends at a comma or brace.
        /// </summary>
        private static string Field(string line, string key)
        {
            var m = "\"" + key + "\":";
            int i = line.IndexOf(m, StringComparison.Ordinal);
            if (i < 0) return "";
            i += m.Length;
            while (i < line.Length && (line[i] == ' ' || line[i] == '"')) i++;
            // A value counts as quoted when the skip loop stopped just after a quote character.
            bool quoted = i > 0 && line[i - 1] == '"';
            var sb = new StringBuilder();
            while (i < line.Length)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '\\' && i + 1 < line.Length) { sb.Append(line[i + 1]); i += 2; continue; }
                    if (c == '"') break;
                    sb.Append(c); i++; continue;
                }
                if (c == ',' || c == '}') break;
                sb.Append(c); i++;
            }
            return sb.ToString();
        }

        public sealed class Version
        {
            public string Path;
            public long Seq;
            public long SnapUtc;
            public long OriginalBytes;
            public long CompressedBytes;
            public DateTime MtimeUtc;
            public string Hash;
        }
    }
}
