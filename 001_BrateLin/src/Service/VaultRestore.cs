using System;
using System.IO;
using System.Security.Cryptography;

namespace BrateLin.Service
{
    /// <summary>
    /// Writes one stored version back out: to its original path, or into a chosen folder under
    /// its own name. The copy is written beside the target first, checked against the version's
    /// SHA-256, and only then put in place, so a failed restore never damages the live file.
    /// </summary>
    public sealed class VaultRestore
    {
        private readonly VaultEngine _engine;
        private readonly Action<string> _log;

        public VaultRestore(VaultEngine engine, Action<string> log)
        {
            _engine = engine;
            _log = log ?? (_ => { });
        }

        public sealed class Result
        {
            public bool Ok;
            public string Error;
            public string TargetPath;
        }

        /// <summary>
        /// Restore the version of path whose hash matches (the latest one when hash is empty).
        /// destDir null = the original location.
        /// </summary>
        public Result Restore(string path, string hash, string destDir)
        {
            var res = new Result();
            try
            {
                if (_engine == null || _engine.Index == null) { res.Error = "vault not open"; return res; }
                var versions = _engine.Index.Versions(path);
                if (versions.Count == 0) { res.Error = "not in the vault"; return res; }
                VaultIndex.Version v = null;
                if (string.IsNullOrEmpty(hash)) v = versions[0];
                else
                    foreach (var x in versions)
                        if (string.Equals(x.Hash, hash, StringComparison.OrdinalIgnoreCase)) { v = x; break; }
                if (v == null) { res.Error = "that version is no longer in the vault"; return res; }

                string target = string.IsNullOrEmpty(destDir) ? v.Path : Path.Combine(destDir, Path.GetFileName(v.Path));
                res.TargetPath = target;
                string dir = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                string tmp = target + ".tqrestore.tmp";
                string got;
                try
                {
                    using (var src = _engine.OpenBlob(v.Hash))
                    {
                        if (src == null) { res.Error = "backup data missing from the vault"; return res; }
                        using (var sha = SHA256.Create())
                        {
                            using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                            {
                                var buf = new byte[81920];
                                int n;
                                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                                {
                                    sha.TransformBlock(buf, 0, n, null, 0);
                                    dst.Write(buf, 0, n);
                                }
                            }
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            got = VaultEngine.Hex(sha.Hash);
                        }
                    }
                    if (!string.Equals(got, v.Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        res.Error = "backup data failed its integrity check";
                        return res;
                    }
                    if (File.Exists(target))
                    {
                        File.SetAttributes(target, FileAttributes.Normal);
                        File.Delete(target);
                    }
                    File.Move(tmp, target);
                }
                finally
                {
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
                try { if (v.MtimeUtc > DateTime.MinValue) File.SetLastWriteTimeUtc(target, v.MtimeUtc); } catch { }

                res.Ok = true;
                _log("[vault] restored " + v.Path + " (snap " + v.SnapUtc + ") -> " + target);
            }
            catch (Exception ex)
            {
                res.Ok = false;
                res.Error = ex.Message;
                _log("[vault] restore of " + path + " failed: " + ex.Message);
            }
            return res;
        }
    }
}
