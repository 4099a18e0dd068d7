using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BrateLin.Service;
using BrateLin.Service.BackupMigrate;
using Xunit;

namespace BrateLin.Tests
{
    public sealed class VaultTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "bl-vault-" + Guid.NewGuid().ToString("N"));
        private readonly string _src;

        public VaultTests()
        {
            _src = Path.Combine(_root, "src");
            Directory.CreateDirectory(Path.Combine(_src, "sub"));
            Directory.CreateDirectory(Path.Combine(_src, "skip"));
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch { }
        }

        private string Src(string rel) => Path.Combine(_src, rel);

        private VaultEngine Open(bool encrypt, string keyDir = null)
        {
            var e = new VaultEngine(null) { KeyDir = keyDir ?? Path.Combine(_root, "keys") };
            e.SetUserConfig(1L << 30, encrypt, new List<string> { "Documents" }, new List<string> { "Financial:qbw" },
                            new List<string> { _src }, new List<string> { Src("skip") }, 1 << 20);
            e.Initialize(Path.Combine(_root, "store"), enableVss: false);
            return e;
        }

        private static VaultEngine.RunResult Run(VaultEngine e) => e.RunBackup(CancellationToken.None, null);

        [Fact]
        public void BackupCopiesCategoryFiles_AndAChangeAddsAVersion()
        {
            File.WriteAllText(Src("report.docx"), "first draft");
            File.WriteAllText(Src(Path.Combine("sub", "books.qbw")), "ledger");
            File.WriteAllText(Src("tool.bin"), "not a category file");
            File.WriteAllText(Src("notes.docx.locked"), "ransomware output");
            File.WriteAllText(Src(Path.Combine("skip", "excluded.docx")), "excluded folder");

            var e = Open(false);
            var r1 = Run(e);
            Assert.Single(e.Index.Versions(Src("report.docx")));
            Assert.Single(e.Index.Versions(Src(Path.Combine("sub", "books.qbw"))));
            Assert.Empty(e.Index.Versions(Src("tool.bin")));
            Assert.Empty(e.Index.Versions(Src("notes.docx.locked")));
            Assert.Empty(e.Index.Versions(Src(Path.Combine("skip", "excluded.docx"))));
            Assert.Contains(r1.Added, a => a.Path == Src("report.docx"));

            File.WriteAllText(Src("report.docx"), "second draft, longer");
            var e2 = Open(false);                       // a fresh open reads the saved index
            var r2 = Run(e2);
            Assert.Equal(1, r2.NewVersions);
            Assert.True(r2.Unchanged >= 1);
            Assert.Equal(2, e2.Index.Versions(Src("report.docx")).Count);
            Assert.Single(e2.Index.Versions(Src(Path.Combine("sub", "books.qbw"))));
        }

        [Fact]
        public void RestoreBringsBackAnOlderVersion_AndRefusesDamagedData()
        {
            string doc = Src("report.docx");
            File.WriteAllText(doc, "version one");
            var e = Open(false);
            Run(e);
            File.WriteAllText(doc, "version two, changed");
            Run(e);
            var vers = e.Index.Versions(doc);
            Assert.Equal(2, vers.Count);

            var rs = new VaultRestore(e, null);
            var back = rs.Restore(doc, vers[1].Hash, null);
            Assert.True(back.Ok, back.Error);
            Assert.Equal("version one", File.ReadAllText(doc));

            string dest = Path.Combine(_root, "restored");
            Assert.True(rs.Restore(doc, "", dest).Ok);
            Assert.Equal("version two, changed", File.ReadAllText(Path.Combine(dest, "report.docx")));

            // A blob whose bytes no longer match its hash is refused and the live file is left alone.
            string blob = Path.Combine(_root, "store", "vault", "blobs", vers[0].Hash);
            using (var fs = File.Create(blob))
            using (var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Compress))
            {
                var junk = System.Text.Encoding.UTF8.GetBytes("tampered");
                gz.Write(junk, 0, junk.Length);
            }
            var bad = rs.Restore(doc, vers[0].Hash, null);
            Assert.False(bad.Ok);
            Assert.Equal("version one", File.ReadAllText(doc));
        }

        [Fact]
        public void EncryptedVaultRoundTrips_AndStaysLockedWithoutItsKey()
        {
            string doc = Src("secret.docx");
            File.WriteAllText(doc, "account numbers 1234");
            var e = Open(true);
            Run(e);
            Assert.True(e.Crypto.Enabled);
            string blobDir = Path.Combine(_root, "store", "vault", "blobs");
            string blob = Assert.Single(Directory.GetFiles(blobDir));
            Assert.EndsWith(".enc", blob);
            Assert.Equal("TQVE", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(blob), 0, 4));

            File.WriteAllText(doc, "overwritten by an attack");
            var reader = Open(false);                   // encryption now off: old backups still open
            Assert.False(reader.EncryptedButLocked);
            Assert.True(new VaultRestore(reader, null).Restore(doc, "", null).Ok);
            Assert.Equal("account numbers 1234", File.ReadAllText(doc));

            File.Delete(Path.Combine(_root, "store", "vault", "vault-key.json"));
            var locked = Open(false, Path.Combine(_root, "other-keys"));
            Assert.True(locked.EncryptedButLocked);
            Assert.False(new VaultRestore(locked, null).Restore(doc, "", null).Ok);
        }

        [Fact]
        public void ProfileBackupPackageIsWrittenAndReadBack()
        {
            File.WriteAllText(Src("letter.docx"), "dear reader");
            File.WriteAllText(Src(Path.Combine("sub", "photo.jpg")), "pixels");
            // A user's own .enc and .meta files are data like any other in a plain package.
            File.WriteAllText(Src("keys.enc"), "key list");
            File.WriteAllText(Src("notes.meta"), "own notes");
            string dest = Path.Combine(_root, "pkgs");
            string job = "{\"name\":\"Test pkg\",\"dest\":" + Json(dest) + ",\"encrypt\":false,"
                       + "\"accounts\":[],\"additional\":[" + Json(_src) + "]}";
            var seen = new List<BackupPackage.Progress>();
            // The run is recorded in the data folder's backup history: put back afterwards.
            using (new MainUiTests.Keep(Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "bmig-history.jsonl")))
                BackupPackage.Write(job, p => seen.Add(p), null);
            var last = seen[seen.Count - 1];
            Assert.True(last.Done);
            Assert.Null(last.Error);
            string pkg = Path.Combine(dest, "Test pkg");

            string manifest = BackupPackage.ReadManifestJson(pkg);
            Assert.Contains("\"add_0\"", manifest);
            Assert.StartsWith("{\"error\"", BackupPackage.ReadManifestJson(_root));

            string outDir = Path.Combine(_root, "out");
            string req = "{\"package\":" + Json(pkg) + ",\"items\":[{\"acct\":\"_additional\",\"folder\":\"add_0\",\"dest\":" + Json(outDir) + "}]}";
            seen.Clear();
            BackupPackage.Restore(req, p => seen.Add(p), null);
            Assert.Null(seen[seen.Count - 1].Error);
            Assert.Equal("dear reader", File.ReadAllText(Path.Combine(outDir, "letter.docx")));
            Assert.Equal("pixels", File.ReadAllText(Path.Combine(outDir, "sub", "photo.jpg")));
            Assert.Equal("key list", File.ReadAllText(Path.Combine(outDir, "keys.enc")));
            Assert.Equal("own notes", File.ReadAllText(Path.Combine(outDir, "notes.meta")));
        }

        private static string Json(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
