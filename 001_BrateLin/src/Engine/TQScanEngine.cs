using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrateLin.Engine
{
    /// <summary>
    /// The signature scanner. It loads the signature database <c>tiq.db</c> from the engine
    /// folder and matches files and buffers against it.
    ///
    /// The database is plain text, one signature per line:
    /// <c>name|category|kind|value</c>, where kind is <c>text</c> (the bytes of the UTF-8 text
    /// anywhere in the content), <c>hex</c> (a byte pattern anywhere in the content) or
    /// <c>md5</c>/<c>sha1</c>/<c>sha256</c> (the hash of the whole content). Blank lines and
    /// lines starting with '#' are skipped; so is a line that does not parse.
    ///
    /// The updater stages a new database as <c>tiq.db.new</c>; it becomes live on the next
    /// load (engine start or <see cref="Reload"/>). The scan configuration JSON the callers
    /// pass steers unpackers and emulators that this engine does not have, so it does not
    /// change a verdict here.
    /// </summary>
    public sealed class TQScanEngine
    {
        private const string DbFileName = "tiq.db";

        private const int ChunkSize = 1024 * 1024;

        private sealed class Signature
        {
            public string Name;
            public string Category;
            public string Kind;
            public byte[] Bytes;     // pattern, or the hash for the hash kinds
        }

        // One loaded database; never changed after load, so a scan can hold it while a reload
        // swaps in the next one.
        private sealed class SignatureSet
        {
            public readonly List<Signature> Patterns = new List<Signature>();
            public readonly Dictionary<string, Signature> Hashes = new Dictionary<string, Signature>(StringComparer.OrdinalIgnoreCase);
            public bool HasMd5, HasSha1, HasSha256;
            public int MaxPattern;
            public int Count { get { return Patterns.Count + Hashes.Count; } }
        }

        private readonly object _loadLock = new object();
        private volatile SignatureSet _set;

        private string EngineDir { get; set; }
        public string DbPath { get { return Path.Combine(EngineDir, DbFileName); } }
        public int SignatureCount { get { SignatureSet s = _set; return s != null ? s.Count : 0; } }
        /// <summary>Why the last load did not take, or null after a good load.</summary>
        public string LastError { get; private set; }

        public TQScanEngine(string engineDir)
        {
            EngineDir = string.IsNullOrEmpty(engineDir) ? Path.Combine(BrateLinSettings.DataDir, "engine") : engineDir;
            Reload();
        }

        /// <summary>
        /// Promotes a staged <c>tiq.db.new</c>, then loads the database. The engine folder is
        /// seeded from the database shipped beside the engine when it has none. A database
        /// that cannot be read or holds no signature is refused and the loaded one stays.
        /// </summary>
        public bool Reload()
        {
            lock (_loadLock)
            {
                try { Directory.CreateDirectory(EngineDir); } catch { }
                string staged = DbPath + ".new";
                try
                {
                    if (File.Exists(staged))
                    {
                        if (File.Exists(DbPath)) File.Delete(DbPath);
                        File.Move(staged, DbPath);
                        try { File.Delete(Path.Combine(EngineDir, "vdb-pending.md5")); } catch { }
                    }
                }
                catch (Exception ex) { LastError = "staged database not promoted: " + ex.Message; }

                string path = DbPath;
                if (!File.Exists(path))
                {
                    string shipped = ShippedDbPath();
                    if (shipped == null) { LastError = "no signature database at " + path; return false; }
                    try { File.Copy(shipped, path, false); } catch { path = shipped; }
                }

                SignatureSet next;
                try { next = Parse(File.ReadAllLines(path, Encoding.UTF8)); }
                catch (Exception ex) { LastError = "signature database unreadable: " + ex.Message; return false; }
                if (next.Count == 0) { LastError = "signature database holds no signature: " + path; return false; }
                _set = next;
                LastError = null;
                // The database info the main window's dashboard reads (its signature count).
                try { File.WriteAllText(Path.Combine(EngineDir, "vdb-info.json"), "{\"numSigs\":" + next.Count + "}"); } catch { }
                return true;
            }
        }

        public ScanResult ScanFile(string path) { return ScanFile(path, null); }

        public ScanResult ScanFile(string path, string scanConfig)
        {
            SignatureSet set = _set;
            if (set == null) return Report(path, ScanVerdict.Fatal, null, null, LastError ?? "no signature database loaded");
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    return ScanStream(set, fs, path);
            }
            catch (Exception ex) { return Report(path, ScanVerdict.Error, null, null, ex.Message); }
        }

        /// <summary>Scans content held in memory; <paramref name="name"/> is what the result
        /// reports as the scanned object.</summary>
        public ScanResult ScanBuffer(byte[] data, string scanConfig, string name)
        {
            SignatureSet set = _set;
            if (set == null) return Report(name, ScanVerdict.Fatal, null, null, LastError ?? "no signature database loaded");
            if (data == null) return Report(name, ScanVerdict.Error, null, null, "no content");
            using (var ms = new MemoryStream(data, false))
                return ScanStream(set, ms, name);
        }

        // Reads the content once in chunks; a chunk keeps the tail of the one before it, so a
        // pattern that straddles two reads is still found.
        private static ScanResult ScanStream(SignatureSet set, Stream s, string name)
        {
            HashAlgorithm md5 = set.HasMd5 ? MD5.Create() : null;
            HashAlgorithm sha1 = set.HasSha1 ? SHA1.Create() : null;
            HashAlgorithm sha256 = set.HasSha256 ? SHA256.Create() : null;
            try
            {
                int keep = Math.Max(0, set.MaxPattern - 1);
                byte[] buf = new byte[ChunkSize + keep];
                int have = 0;
                bool first = true;
                int n;
                while ((n = s.Read(buf, have, ChunkSize)) > 0)
                {
                    if (md5 != null) md5.TransformBlock(buf, have, n, null, 0);
                    if (sha1 != null) sha1.TransformBlock(buf, have, n, null, 0);
                    if (sha256 != null) sha256.TransformBlock(buf, have, n, null, 0);
                    int len = have + n;
                    Signature hit = FindPattern(set, buf, len, first ? 0 : have);
                    if (hit != null) return Report(name, ScanVerdict.Infected, hit, hit.Kind, null);
                    first = false;
                    have = Math.Min(keep, len);
                    Buffer.BlockCopy(buf, len - have, buf, 0, have);
                }
                foreach (var h in new[] { new KeyValuePair<string, HashAlgorithm>("md5", md5),
                                          new KeyValuePair<string, HashAlgorithm>("sha1", sha1),
                                          new KeyValuePair<string, HashAlgorithm>("sha256", sha256) })
                {
                    if (h.Value == null) continue;
                    h.Value.TransformFinalBlock(new byte[0], 0, 0);
                    Signature sig;
                    if (set.Hashes.TryGetValue(h.Key + ":" + Quarantine.Hex(h.Value.Hash), out sig))
                        return Report(name, ScanVerdict.Infected, sig, sig.Kind, null);
                }
                return Report(name, ScanVerdict.Clean, null, null, null);
            }
            finally
            {
                if (md5 != null) md5.Dispose();
                if (sha1 != null) sha1.Dispose();
                if (sha256 != null) sha256.Dispose();
            }
        }

        // A match must end past 'fresh', the start of the bytes not searched in an earlier pass.
        private static Signature FindPattern(SignatureSet set, byte[] buf, int len, int fresh)
        {
            foreach (Signature sig in set.Patterns)
            {
                byte[] p = sig.Bytes;
                int from = Math.Max(0, fresh - p.Length + 1);
                for (int i = Array.IndexOf(buf, p[0], from, Math.Max(0, len - from)); i >= 0 && i + p.Length <= len;
                     i = (i + 1 < len) ? Array.IndexOf(buf, p[0], i + 1, len - i - 1) : -1)
                {
                    int k = 1;
                    while (k < p.Length && buf[i + k] == p[k]) k++;
                    if (k == p.Length) return sig;
                }
            }
            return null;
        }

        private static SignatureSet Parse(string[] lines)
        {
            var set = new SignatureSet();
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd('\r', '\n');
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                string[] f = line.Split(new[] { '|' }, 4);
                if (f.Length != 4 || f[0].Trim().Length == 0) continue;
                var sig = new Signature { Name = f[0].Trim(), Category = f[1].Trim(), Kind = f[2].Trim().ToLowerInvariant() };
                switch (sig.Kind)
                {
                    case "text":
                        if (f[3].Length == 0) continue;
                        sig.Bytes = Encoding.UTF8.GetBytes(f[3]);
                        break;
                    case "hex":
                        sig.Bytes = FromHex(f[3]);
                        if (sig.Bytes == null || sig.Bytes.Length == 0) continue;
                        break;
                    case "md5": case "sha1": case "sha256":
                        sig.Bytes = FromHex(f[3]);
                        int want = sig.Kind == "md5" ? 16 : sig.Kind == "sha1" ? 20 : 32;
                        if (sig.Bytes == null || sig.Bytes.Length != want) continue;
                        string key = sig.Kind + ":" + Quarantine.Hex(sig.Bytes);
                        if (!set.Hashes.ContainsKey(key)) set.Hashes.Add(key, sig);
                        if (sig.Kind == "md5") set.HasMd5 = true;
                        else if (sig.Kind == "sha1") set.HasSha1 = true;
                        else set.HasSha256 = true;
                        continue;
                    default:
                        continue;
                }
                set.Patterns.Add(sig);
                if (sig.Bytes.Length > set.MaxPattern) set.MaxPattern = sig.Bytes.Length;
            }
            return set;
        }

        // The database shipped with the program, beside the engine assembly (its original
        // folder, not a shadow copy) or in the program's folder.
        private static string ShippedDbPath()
        {
            var dirs = new List<string>();
            try { dirs.Add(Path.GetDirectoryName(new Uri(typeof(TQScanEngine).Assembly.CodeBase).LocalPath)); } catch { }
            try { dirs.Add(AppDomain.CurrentDomain.BaseDirectory); } catch { }
            foreach (string dir in dirs)
            {
                string p = Path.Combine(dir ?? "", DbFileName);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        private static ScanResult Report(string name, ScanVerdict verdict, Signature sig, string kind, string error)
        {
            var sb = new StringBuilder("{");
            sb.Append("\"object\":").Append(Quarantine.J(name)).Append(',');
            sb.Append("\"verdict\":").Append(Quarantine.J(verdict.ToString().ToLowerInvariant()));
            if (sig != null)
            {
                sb.Append(",\"malware\":").Append(Quarantine.J(sig.Name));
                sb.Append(",\"category\":").Append(Quarantine.J(sig.Category));
                sb.Append(",\"signature\":").Append(Quarantine.J(kind));
            }
            if (error != null) sb.Append(",\"error\":").Append(Quarantine.J(error));
            sb.Append('}');
            return new ScanResult(name, verdict, sig != null ? sig.Name : null, sb.ToString(),
                                  sig != null && sig.Category.Length > 0 ? sig.Category : null);
        }

        private static byte[] FromHex(string s)
        {
            var clean = new StringBuilder();
            foreach (char c in s) if (!char.IsWhiteSpace(c)) clean.Append(c);
            if (clean.Length % 2 != 0) return null;
            var b = new byte[clean.Length / 2];
            for (int i = 0; i < b.Length; i++)
                if (!byte.TryParse(clean.ToString(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b[i])) return null;
            return b;
        }
    }
}
