// SurfGuardDns - domain matcher.
// Holds the blocked domains of every loaded category plus the global
// allowlist. A name is blocked when it, or any parent domain of it, is
// listed in a category and neither it nor a parent is on the allowlist.
// The same lists can be shipped as one encrypted pack (--pack).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BrateLin.WebProtect
{
    public sealed class DomainMatcher
    {
        // "TQPK" + format version 1, then the TqdnsLocalDb cipher blob.
        private static readonly byte[] PackMagic = { (byte)'T', (byte)'Q', (byte)'P', (byte)'K', 1 };

        // domain -> category. The first category that lists a domain keeps it.
        private readonly Dictionary<string, string> _domains = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _allow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Category name -> number of list entries loaded for it.</summary>
        public Dictionary<string, int> Counts { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Unique blocked domains over all categories.</summary>
        public int TotalCount { get { lock (_domains) return _domains.Count; } }

        public int AllowCount { get { lock (_allow) return _allow.Count; } }

        /// <summary>
        /// Loads one category list. A missing file records nothing, so the category stays out of
        /// Counts.
        /// </summary>
        public void LoadCategory(string name, string path)
        {
            if (!File.Exists(path)) return;
            AddCategory(name, ReadList(path));
        }

        /// <summary>Loads the global allowlist. A missing file leaves it empty.</summary>
        public void LoadAllowlist(string path)
        {
            if (!File.Exists(path)) return;
            lock (_allow)
            {
                foreach (string d in ReadList(path)) _allow.Add(d);
            }
        }

        /// <summary>
        /// True when host (or a parent domain) is blocked and not allowlisted; category names the
        /// list that holds it.
        /// </summary>
        public bool IsBlocked(string host, out string category)
        {
            category = null;
            string h = Normalize(host);
            if (h.Length == 0) return false;
            lock (_allow)
            {
                for (string d = h; d != null; d = Parent(d))
                    if (_allow.Contains(d)) return false;
            }
            lock (_domains)
            {
                for (string d = h; d != null; d = Parent(d))
                    if (_domains.TryGetValue(d, out category)) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads DIR/&lt;cat&gt;.txt for every category and writes them, encrypted, to outPath.
        /// Every list must exist: a pack is a lossless copy of the text lists.
        /// </summary>
        public static void BuildEncryptedPack(string dir, string[] cats, string outPath)
        {
            byte[] plain;
            using (var ms = new MemoryStream())
            {
                using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                using (var w = new BinaryWriter(gz, Encoding.UTF8))
                {
                    w.Write(cats.Length);
                    foreach (string c in cats)
                    {
                        string path = Path.Combine(dir, c + ".txt");
                        if (!File.Exists(path)) throw new FileNotFoundException("list not found: " + path, path);
                        List<string> list = ReadList(path);
                        w.Write(c);
                        w.Write(list.Count);
                        foreach (string d in list) w.Write(d);
                    }
                }
                plain = ms.ToArray();
            }
            byte[] blob = TqdnsLocalDb.Encrypt(plain);
            using (var fs = File.Create(outPath))
            {
                fs.Write(PackMagic, 0, PackMagic.Length);
                fs.Write(blob, 0, blob.Length);
            }
        }

        /// <summary>
        /// Decrypts a pack written by BuildEncryptedPack into this matcher. Returns the category
        /// names it held.
        /// </summary>
        public List<string> LoadEncryptedPack(string path)
        {
            byte[] all = File.ReadAllBytes(path);
            if (all.Length < PackMagic.Length) throw new InvalidDataException("not a pack: " + path);
            for (int i = 0; i < PackMagic.Length; i++)
                if (all[i] != PackMagic[i]) throw new InvalidDataException("not a pack: " + path);
            byte[] blob = new byte[all.Length - PackMagic.Length];
            Buffer.BlockCopy(all, PackMagic.Length, blob, 0, blob.Length);
            byte[] plain = TqdnsLocalDb.Decrypt(blob);

            var cats = new List<string>();
            using (var ms = new MemoryStream(plain))
            using (var gz = new GZipStream(ms, CompressionMode.Decompress))
            using (var r = new BinaryReader(gz, Encoding.UTF8))
            {
                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    string name = r.ReadString();
                    int count = r.ReadInt32();
                    var list = new List<string>(count);
                    for (int k = 0; k < count; k++) list.Add(r.ReadString());
                    AddCategory(name, list);
                    cats.Add(name);
                }
            }
            return cats;
        }

        private void AddCategory(string name, List<string> list)
        {
            int added = 0;
            lock (_domains)
            {
                foreach (string d in list)
                {
                    if (!_domains.ContainsKey(d)) _domains[d] = name;
                    added++;
                }
                int prev; Counts.TryGetValue(name, out prev);
                Counts[name] = prev + added;
            }
        }

        /// <summary>
        /// One domain a line. Blank lines and '#' comments are skipped; a hosts-file line
        /// ("0.0.0.0 ads.example") gives its last field. Duplicates within one file are dropped.
        /// </summary>
        private static List<string> ReadList(string path)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string ln = raw;
                int hash = ln.IndexOf('#');
                if (hash >= 0) ln = ln.Substring(0, hash);
                ln = ln.Trim();
                if (ln.Length == 0) continue;
                string[] parts = ln.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string d = Normalize(parts[parts.Length - 1]);
                if (d.Length == 0) continue;
                if (seen.Add(d)) list.Add(d);
            }
            return list;
        }

        private static string Normalize(string host)
        {
            if (host == null) return "";
            return host.Trim().TrimEnd('.').ToLowerInvariant();
        }

        private static string Parent(string d)
        {
            int dot = d.IndexOf('.');
            return dot < 0 ? null : d.Substring(dot + 1);
        }
    }
}
