using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;

namespace BrateLin.Service
{
    /// <summary>
    /// The Ransom Vault store: versioned copies of the protected files under
    /// &lt;parent&gt;\vault —
    ///   blobs\&lt;sha256&gt;      gzip of one file version (content-addressed, shared by equal versions)
    ///   blobs\&lt;sha256&gt;.enc  the same, encrypted with VaultCrypto
    ///   index.jsonl          the version list (VaultIndex)
    ///   vault-config.json    whether the store holds encrypted backups
    ///   vault-key.json       the wrapped data key (encrypted stores only)
    ///
    /// A run walks the user profiles' library folders and the custom folders, keeps the files
    /// of the enabled categories (plus custom extensions), and adds a version for every file
    /// whose content changed since its latest version. Past the quota the oldest superseded
    /// versions are dropped; a file's latest version is never dropped.
    /// </summary>
    public sealed class VaultEngine
    {
        private readonly Action<string> _log;
        private string _vaultDir;
        private string _blobDir;
        private bool _readOnly;
        private bool _vss;

        /// <summary>Names of the profile folders a run walks (below each user profile).</summary>
        private static readonly string[] LibraryFolders = { "Desktop", "Documents", "Downloads", "Pictures", "Music", "Videos", "OneDrive" };
        private static readonly string[] DefaultCategories = { "Financial", "Documents", "Email", "Artwork" };
        private const int AddedListCap = 200;      // Added keeps the first N; the rest show as a count
        private const int SaveEvery = 500;         // index checkpoint during long runs

        public VaultEngine(Action<string> log)
        {
            _log = log ?? (_ => { });
            Config = new VaultConfig();
        }

        /// <summary>Where the machine's wrapped vault key lives (the data dir).</summary>
        public string KeyDir { get; set; }
        /// <summary>Read locked files from a VSS snapshot.</summary>
        public bool UseVss { get; set; }
        /// <summary>Also collect every added file in RunResult.AddedFull (no cap).</summary>
        public bool CaptureFullList { get; set; }
        public VaultConfig Config { get; private set; }
        public VaultIndex Index { get; private set; }
        public VaultCrypto Crypto { get; private set; }
        /// <summary>The store holds encrypted backups and no key unlocks them on this PC.</summary>
        public bool EncryptedButLocked { get; private set; }

        public sealed class VaultConfig
        {
            public long QuotaBytes = 20L * 1024 * 1024 * 1024;
            public bool Encrypt;
            public List<string> Categories;        // null = the defaults
            public List<string> CustomExtensions;  // "ext" or "Category:ext"
            public List<string> CustomPaths;
            public List<string> ExcludePaths;
            public long MaxFileBytes = 1024L * 1024 * 1024;
        }

        public sealed class RunResult
        {
            public int Scanned;
            public int NewVersions;
            public int Unchanged;
            public List<AddedFile> Added = new List<AddedFile>();
            public List<AddedFile> AddedFull;

            public sealed class AddedFile
            {
                public string Path;
                public long Bytes;
            }
        }

        public void SetUserConfig(long quotaBytes, bool encrypt, List<string> categories, List<string> customExtensions,
                                  List<string> customPaths, List<string> excludePaths, long maxFileBytes)
        {
            Config = new VaultConfig
            {
                QuotaBytes = quotaBytes > 0 ? quotaBytes : Config.QuotaBytes,
                Encrypt = encrypt,
                Categories = categories,
                CustomExtensions = customExtensions,
                CustomPaths = customPaths,
                ExcludePaths = excludePaths,
                MaxFileBytes = maxFileBytes > 0 ? maxFileBytes : Config.MaxFileBytes
            };
        }

        /// <summary>Another machine's store: opened for reading and restoring only.</summary>
        public void MarkExternalReadOnly()
        {
            _readOnly = true;
        }

        /// <summary>Open (creating when writable) the store under parent\vault and load its index and key.</summary>
        public void Initialize(string parent, bool enableVss = true)
        {
            _vaultDir = Path.Combine(parent, "vault");
            _blobDir = Path.Combine(_vaultDir, "blobs");
            if (!_readOnly) Directory.CreateDirectory(_blobDir);
            _vss = enableVss && UseVss;

            Index = new VaultIndex(_vaultDir);
            Index.Load(_log);

            bool storeEncrypted = ConfigSaysEncrypted() || HasEncryptedBlobs();
            string keyDir = string.IsNullOrEmpty(KeyDir) ? parent : KeyDir;
            if (Config.Encrypt && !_readOnly)
                Crypto = VaultCrypto.LoadOrCreate(keyDir, _vaultDir, _log);
            else if (storeEncrypted)
                Crypto = VaultCrypto.LoadExistingOnly(keyDir, _vaultDir, _log);
            EncryptedButLocked = storeEncrypted && (Crypto == null || !Crypto.Enabled);

            if (!_readOnly)
            {
                try
                {
                    File.WriteAllText(Path.Combine(_vaultDir, "vault-config.json"),
                        "{\"version\": 1, \"encrypt\": " + (Config.Encrypt || storeEncrypted ? "true" : "false")
                        + ", \"machine\": \"" + VaultLocationResolver.MachineId() + "\"}");
                }
                catch (Exception ex) { _log("[vault] config write failed: " + ex.Message); }
            }
        }

        /// <summary>One backup pass. onProgress(scanned, new, unchanged) is called now and then.</summary>
        public RunResult RunBackup(CancellationToken ct, Action<int, int, int> onProgress)
        {
            if (Index == null) throw new InvalidOperationException("vault not initialized");
            if (_readOnly) throw new InvalidOperationException("another machine's vault is read-only");

            var r = new RunResult();
            if (CaptureFullList) r.AddedFull = new List<RunResult.AddedFile>();
            bool encrypt = Config.Encrypt && Crypto != null && Crypto.Enabled;
            bool everything;
            var exts = ExtensionSet(out everything);
            var excludes = new List<string>();
            if (Config.ExcludePaths != null) foreach (var e in Config.ExcludePaths) excludes.Add(DirPrefix(e));
            excludes.Add(DirPrefix(_vaultDir));

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var vss = new Dictionary<string, VaultVssSession>(StringComparer.OrdinalIgnoreCase);
            int failed = 0, sinceSave = 0, lastTick = Environment.TickCount;
            try
            {
                foreach (var root in ScanRoots())
                {
                    foreach (var f in Walk(root, excludes))
                    {
                        ct.ThrowIfCancellationRequested();
                        if (!seen.Add(f)) continue;
                        string ext = (Path.GetExtension(f) ?? "").TrimStart('.');
                        if (!everything && !exts.Contains(ext)) continue;
                        if (VaultCategories.LooksEncrypted(f)) continue;   // an attack's output is no backup
                        FileInfo fi;
                        try { fi = new FileInfo(f); if ((fi.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue; }
                        catch { continue; }
                        if (fi.Length > Config.MaxFileBytes) continue;

                        r.Scanned++;
                        try
                        {
                            if (BackupFile(f, fi, encrypt, vss, r)) sinceSave++;
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            if (failed <= 20) _log("[vault] skip " + f + ": " + ex.Message);
                        }

                        if (sinceSave >= SaveEvery) { Index.Save(_log); sinceSave = 0; }
                        int now = Environment.TickCount;
                        if (now - lastTick >= 1000 || now < lastTick)
                        {
                            lastTick = now;
                            if (onProgress != null) { try { onProgress(r.Scanned, r.NewVersions, r.Unchanged); } catch { } }
                            VaultVhdxManager.Touch();   // a long run keeps a mounted vault disk from idling out
                        }
                    }
                }
            }
            finally
            {
                foreach (var s in vss.Values) { try { s?.Dispose(); } catch { } }
                EnforceQuota();
                Index.Save(_log);
            }
            if (onProgress != null) { try { onProgress(r.Scanned, r.NewVersions, r.Unchanged); } catch { } }
            if (failed > 0) _log("[vault] " + failed + " file(s) could not be read this run");
            return r;
        }

        /// <summary>Stores one file when its content differs from its latest version; true when the index changed.</summary>
        private bool BackupFile(string path, FileInfo fi, bool encrypt, Dictionary<string, VaultVssSession> vss, RunResult r)
        {
            var latest = Index.Latest(path);
            if (latest != null && latest.OriginalBytes == fi.Length && latest.MtimeUtc == fi.LastWriteTimeUtc)
            {
                r.Unchanged++;
                return false;
            }

            string tmp = Path.Combine(_vaultDir, "incoming-" + Guid.NewGuid().ToString("N") + ".tmp");
            string hash;
            long bytes;
            try
            {
                using (var src = OpenSource(path, vss))
                using (var sha = SHA256.Create())
                {
                    using (var outFs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        Stream enc = encrypt ? Crypto.CreateEncryptor(outFs) : null;
                        using (var gz = new GZipStream(enc ?? outFs, CompressionMode.Compress, true))
                            bytes = CopyHashing(src, gz, sha);
                        if (enc != null) enc.Dispose();
                    }
                    hash = Hex(sha.Hash);
                }

                if (latest != null && string.Equals(latest.Hash, hash, StringComparison.OrdinalIgnoreCase))
                {
                    // Touched but not changed: remember the new time so the next run skips the hash.
                    latest.MtimeUtc = fi.LastWriteTimeUtc;
                    r.Unchanged++;
                    return true;
                }

                string blob = Path.Combine(_blobDir, hash + (encrypt ? ".enc" : ""));
                if (!File.Exists(blob)) File.Move(tmp, blob);
                Index.Add(new VaultIndex.Version
                {
                    Path = path,
                    SnapUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    OriginalBytes = bytes,
                    CompressedBytes = new FileInfo(blob).Length,
                    MtimeUtc = fi.LastWriteTimeUtc,
                    Hash = hash
                });
            }
            finally
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }

            r.NewVersions++;
            var added = new RunResult.AddedFile { Path = path, Bytes = bytes };
            if (r.Added.Count < AddedListCap) r.Added.Add(added);
            if (r.AddedFull != null) r.AddedFull.Add(added);
            return true;
        }

        /// <summary>The plain bytes of a stored version (null when its blob is gone).</summary>
        internal Stream OpenBlob(string hash)
        {
            string plain = Path.Combine(_blobDir, hash);
            if (File.Exists(plain))
                return new GZipStream(new FileStream(plain, FileMode.Open, FileAccess.Read, FileShare.Read), CompressionMode.Decompress);
            string enc = plain + ".enc";
            if (!File.Exists(enc)) return null;
            if (Crypto == null || !Crypto.Enabled)
                throw new InvalidOperationException("This backup is encrypted and can't be unlocked on this PC");
            var fs = new FileStream(enc, FileMode.Open, FileAccess.Read, FileShare.Read);
            try { return new GZipStream(new OwningStream(Crypto.CreateDecryptor(fs), fs), CompressionMode.Decompress); }
            catch { fs.Dispose(); throw; }
        }

        /// <summary>Remove every version and blob. Returns the versions removed.</summary>
        public int ClearAll(out int blobs)
        {
            if (_readOnly) throw new InvalidOperationException("another machine's vault is read-only");
            int removed = 0;
            foreach (var v in Index.All()) { Index.Remove(v); removed++; }
            Index.Save(_log);
            blobs = 0;
            if (Directory.Exists(_blobDir))
                foreach (var f in Directory.GetFiles(_blobDir))
                    try { File.Delete(f); blobs++; } catch { }
            return removed;
        }

        /// <summary>
        /// Remove the versions of files that were already ransomware-encrypted when backed up
        /// (VaultCategories.LooksEncrypted) and the blobs only they used. Returns the versions removed.
        /// </summary>
        public int PurgeEncrypted(out int blobs)
        {
            blobs = 0;
            if (_readOnly) throw new InvalidOperationException("another machine's vault is read-only");
            int removed = 0;
            foreach (var v in Index.All())
            {
                if (!VaultCategories.LooksEncrypted(v.Path)) continue;
                Index.Remove(v);
                removed++;
                if (DeleteBlobIfUnused(v.Hash)) blobs++;
            }
            if (removed > 0) Index.Save(_log);
            return removed;
        }

        // ---- internals ----

        /// <summary>Oldest superseded versions go first until the store fits the quota.</summary>
        private void EnforceQuota()
        {
            long quota = Config.QuotaBytes;
            if (quota <= 0 || Index.DistinctBlobBytes() <= quota) return;
            var all = Index.All();
            all.Sort((a, b) => a.Seq.CompareTo(b.Seq));
            int dropped = 0;
            foreach (var v in all)
            {
                if (Index.DistinctBlobBytes() <= quota) break;
                var latest = Index.Latest(v.Path);
                if (latest == null || latest.Seq == v.Seq) continue;   // never drop the current copy
                Index.Remove(v);
                DeleteBlobIfUnused(v.Hash);
                dropped++;
            }
            if (dropped > 0) _log("[vault] quota " + quota + " bytes: dropped " + dropped + " old version(s)");
        }

        private bool DeleteBlobIfUnused(string hash)
        {
            if (string.IsNullOrEmpty(hash) || Index.IsHashReferenced(hash)) return false;
            bool any = false;
            foreach (var p in new[] { Path.Combine(_blobDir, hash), Path.Combine(_blobDir, hash + ".enc") })
                try { if (File.Exists(p)) { File.Delete(p); any = true; } } catch { }
            return any;
        }

        private bool ConfigSaysEncrypted()
        {
            try
            {
                string cfg = Path.Combine(_vaultDir, "vault-config.json");
                if (!File.Exists(cfg)) return false;
                string t = File.ReadAllText(cfg).Replace(" ", "");
                return t.IndexOf("\"encrypt\":true", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        private bool HasEncryptedBlobs()
        {
            try { return Directory.Exists(_blobDir) && Directory.GetFiles(_blobDir, "*.enc").Length > 0; }
            catch { return false; }
        }

        /// <summary>Extensions (no dot) of the enabled categories plus the custom ones.</summary>
        private HashSet<string> ExtensionSet(out bool everything)
        {
            everything = false;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var enabled = new HashSet<string>(Config.Categories ?? new List<string>(DefaultCategories), StringComparer.OrdinalIgnoreCase);
            foreach (var c in VaultCategories.All)
            {
                if (!enabled.Contains(c.Name)) continue;
                foreach (var e in c.Extensions)
                {
                    if (e == "*") everything = true;
                    else set.Add(e);
                }
            }
            if (Config.CustomExtensions != null)
                foreach (var token in Config.CustomExtensions)
                {
                    string t = (token ?? "").Trim();
                    int ci = t.LastIndexOf(':');
                    if (ci >= 0) t = t.Substring(ci + 1);
                    t = t.Trim().TrimStart('*').TrimStart('.');
                    if (t.Length > 0) set.Add(t);
                }
            return set;
        }

        private List<string> ScanRoots()
        {
            var roots = new List<string>();
            try
            {
                foreach (var prof in UserProfiles.Roots())
                    foreach (var lib in LibraryFolders)
                    {
                        string p = Path.Combine(prof, lib);
                        if (Directory.Exists(p)) roots.Add(p);
                    }
            }
            catch (Exception ex) { _log("[vault] profile lookup failed: " + ex.Message); }
            if (Config.CustomPaths != null)
                foreach (var c in Config.CustomPaths)
                {
                    string p = (c ?? "").Trim().Trim('"');
                    if (p.Length > 0 && Directory.Exists(p)) roots.Add(p);
                }
            return roots;
        }

        /// <summary>Depth-first walk; skips excluded, hidden, system and reparse-point folders.</summary>
        private static IEnumerable<string> Walk(string root, List<string> excludes)
        {
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string d = stack.Pop();
                if (IsExcluded(d, excludes)) continue;
                string[] files = null, subs = null;
                try { files = Directory.GetFiles(d); } catch { }
                try { subs = Directory.GetDirectories(d); } catch { }
                if (files != null)
                    foreach (var f in files)
                        if (!IsExcluded(f, excludes)) yield return f;
                if (subs == null) continue;
                foreach (var s in subs)
                {
                    try
                    {
                        var a = File.GetAttributes(s);
                        if ((a & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                        if (string.Equals(Path.GetFileName(s), "AppData", StringComparison.OrdinalIgnoreCase)) continue;
                    }
                    catch { continue; }
                    stack.Push(s);
                }
            }
        }

        private static bool IsExcluded(string path, List<string> excludes)
        {
            string p = DirPrefix(path);
            foreach (var e in excludes)
                if (e.Length > 1 && p.StartsWith(e, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string DirPrefix(string p)
        {
            p = (p ?? "").Trim().Trim('"');
            if (p.Length == 0) return "";
            char sep = p.IndexOf('\\') >= 0 ? '\\' : Path.DirectorySeparatorChar;
            return p.TrimEnd('\\', '/') + sep;
        }

        /// <summary>Open for reading; a file held exclusively is read from a VSS snapshot of its volume.</summary>
        private Stream OpenSource(string path, Dictionary<string, VaultVssSession> vss)
        {
            try { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
            catch (IOException) { if (!_vss) throw; }
            catch (UnauthorizedAccessException) { if (!_vss) throw; }

            string vol = Path.GetPathRoot(path);
            VaultVssSession s;
            if (!vss.TryGetValue(vol, out s)) { s = VaultVssSession.Create(vol, _log); vss[vol] = s; }
            string snap = s?.MapPath(path);
            if (snap == null) throw new IOException("file is locked and no snapshot is available");
            return new FileStream(snap, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        private static long CopyHashing(Stream src, Stream dst, HashAlgorithm sha)
        {
            var buf = new byte[81920];
            long total = 0;
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                sha.TransformBlock(buf, 0, n, null, 0);
                dst.Write(buf, 0, n);
                total += n;
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return total;
        }

        internal static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A read stream that also closes the file beneath a decryptor.</summary>
        private sealed class OwningStream : Stream
        {
            private readonly Stream _inner;
            private readonly Stream _owned;
            public OwningStream(Stream inner, Stream owned) { _inner = inner; _owned = owned; }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            protected override void Dispose(bool disposing)
            {
                if (disposing) { try { _inner.Dispose(); } catch { } _owned.Dispose(); }
                base.Dispose(disposing);
            }
        }
    }
}
