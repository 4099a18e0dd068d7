using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// At-rest encryption for Ransom Vault blobs and Backup &amp; Migrate packages.
    ///
    /// One random AES-256 data key per machine. It is kept wrapped (never in plain text):
    /// in the key dir (vault-key.dat, wrapped with a key derived from this machine's
    /// fingerprint) and beside every store it protects (vault-key.json, wrapped both with the
    /// machine key and, when a licence is activated, with a key derived from that licence). So a
    /// store opens on the PC that wrote it, or on another PC activated with the same licence.
    ///
    /// Stream format: "TQVE" magic, 16-byte IV, then AES-256-CBC (PKCS7) ciphertext.
    /// </summary>
    public sealed class VaultCrypto
    {
        private const string KeyDirFile = "vault-key.dat";
        private const string StoreFile = "vault-key.json";
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("TQVE");
        private const int KdfIterations = 20000;

        private readonly byte[] _key;

        private VaultCrypto(byte[] key)
        {
            _key = key;
        }

        /// <summary>True when a data key is loaded.</summary>
        public bool Enabled => _key != null && _key.Length == 32;

        /// <summary>
        /// The key for storeDir: the store's own key when it has one (it must unlock here, else
        /// this throws rather than mixing two keys in one store), otherwise this machine's key
        /// (created on first use) written beside the store.
        /// </summary>
        public static VaultCrypto LoadOrCreate(string keyDir, string storeDir, Action<string> log)
        {
            string storeKey = Path.Combine(storeDir, StoreFile);
            if (File.Exists(storeKey))
            {
                var k = UnwrapStoreFile(storeKey, log);
                if (k == null)
                    throw new InvalidOperationException("the encryption key of " + storeDir + " can't be unlocked on this PC");
                return new VaultCrypto(k);
            }

            byte[] key = LoadMachineKey(keyDir, log);
            if (key == null)
            {
                key = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
                Directory.CreateDirectory(keyDir);
                File.WriteAllText(Path.Combine(keyDir, KeyDirFile), Wrap(key, MachineSecret()));
                if (log != null) log("[vault-crypto] new data key created in " + keyDir);
            }
            Directory.CreateDirectory(storeDir);
            WriteStoreFile(storeKey, key);
            return new VaultCrypto(key);
        }

        /// <summary>
        /// The key of an existing encrypted store (its vault-key.json, else this machine's key);
        /// null when none can be unlocked here. Never creates a key.
        /// </summary>
        public static VaultCrypto LoadExistingOnly(string keyDir, string storeDir, Action<string> log)
        {
            try
            {
                string storeKey = Path.Combine(storeDir ?? "", StoreFile);
                byte[] key = File.Exists(storeKey) ? UnwrapStoreFile(storeKey, log) : LoadMachineKey(keyDir, log);
                if (key == null)
                {
                    if (log != null) log("[vault-crypto] no key unlocks " + storeDir);
                    return null;
                }
                return new VaultCrypto(key);
            }
            catch (Exception ex) { if (log != null) log("[vault-crypto] key load failed: " + ex.Message); return null; }
        }

        /// <summary>A write stream that encrypts into output (left open on dispose).</summary>
        public Stream CreateEncryptor(Stream output)
        {
            if (!Enabled) throw new InvalidOperationException("no vault key loaded");
            var aes = NewAes();
            aes.GenerateIV();
            output.Write(Magic, 0, Magic.Length);
            output.Write(aes.IV, 0, aes.IV.Length);
            return new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write, true);
        }

        /// <summary>A read stream yielding the plain bytes of an encrypted input.</summary>
        public Stream CreateDecryptor(Stream input)
        {
            if (!Enabled) throw new InvalidOperationException("no vault key loaded");
            var head = new byte[Magic.Length + 16];
            int got = 0;
            while (got < head.Length)
            {
                int n = input.Read(head, got, head.Length - got);
                if (n <= 0) break;
                got += n;
            }
            if (got < head.Length || head[0] != Magic[0] || head[1] != Magic[1] || head[2] != Magic[2] || head[3] != Magic[3])
                throw new InvalidDataException("not a vault-encrypted stream");
            var iv = new byte[16];
            Buffer.BlockCopy(head, Magic.Length, iv, 0, 16);
            var aes = NewAes();
            aes.IV = iv;
            return new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read, true);
        }

        private Aes NewAes()
        {
            var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = _key;
            return aes;
        }

        // ---- key wrapping ----

        private static byte[] LoadMachineKey(string keyDir, Action<string> log)
        {
            try
            {
                string p = Path.Combine(keyDir ?? "", KeyDirFile);
                if (!File.Exists(p)) return null;
                var k = Unwrap(File.ReadAllText(p).Trim(), MachineSecret());
                if (k == null && log != null) log("[vault-crypto] " + p + " does not unlock on this machine");
                return k;
            }
            catch { return null; }
        }

        private static void WriteStoreFile(string path, byte[] key)
        {
            string lic = LicenceSecret();
            string json = "{\"v\":1,\"kcv\":\"" + CheckValue(key) + "\",\"mach\":\"" + Wrap(key, MachineSecret()) + "\""
                + ",\"lic\":\"" + (lic != null ? Wrap(key, lic) : "") + "\"}";
            File.WriteAllText(path, json);
        }

        private static byte[] UnwrapStoreFile(string path, Action<string> log)
        {
            try
            {
                string t = File.ReadAllText(path);
                string kcv = Field(t, "kcv");
                byte[] k = null;
                string lic = LicenceSecret();
                if (lic != null) k = Unwrap(Field(t, "lic"), lic);
                if (k == null) k = Unwrap(Field(t, "mach"), MachineSecret());
                if (k != null && kcv.Length > 0 && !string.Equals(kcv, CheckValue(k), StringComparison.OrdinalIgnoreCase)) k = null;
                return k;
            }
            catch (Exception ex) { if (log != null) log("[vault-crypto] " + path + " unreadable: " + ex.Message); return null; }
        }

        // base64(salt[16] | iv[16] | AES-CBC(KEK, key)), KEK = PBKDF2(secret, salt).
        private static string Wrap(byte[] key, string secret)
        {
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            using (var aes = Aes.Create())
            {
                aes.Key = Kek(secret, salt);
                aes.GenerateIV();
                byte[] ct;
                using (var enc = aes.CreateEncryptor()) ct = enc.TransformFinalBlock(key, 0, key.Length);
                var all = new byte[32 + ct.Length];
                Buffer.BlockCopy(salt, 0, all, 0, 16);
                Buffer.BlockCopy(aes.IV, 0, all, 16, 16);
                Buffer.BlockCopy(ct, 0, all, 32, ct.Length);
                return Convert.ToBase64String(all);
            }
        }

        private static byte[] Unwrap(string b64, string secret)
        {
            if (string.IsNullOrEmpty(b64) || secret == null) return null;
            try
            {
                var all = Convert.FromBase64String(b64);
                if (all.Length < 48) return null;
                var salt = new byte[16]; var iv = new byte[16];
                Buffer.BlockCopy(all, 0, salt, 0, 16);
                Buffer.BlockCopy(all, 16, iv, 0, 16);
                using (var aes = Aes.Create())
                {
                    aes.Key = Kek(secret, salt);
                    aes.IV = iv;
                    byte[] k;
                    using (var dec = aes.CreateDecryptor()) k = dec.TransformFinalBlock(all, 32, all.Length - 32);
                    return k.Length == 32 ? k : null;
                }
            }
            catch { return null; }   // wrong secret: padding error
        }

        private static byte[] Kek(string secret, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(secret), salt, KdfIterations))
                return kdf.GetBytes(32);
        }

        private static string CheckValue(byte[] key)
        {
            using (var h = new HMACSHA256(key))
                return BitConverter.ToString(h.ComputeHash(Encoding.ASCII.GetBytes("tq-vault-kcv")), 0, 8).Replace("-", "").ToLowerInvariant();
        }

        private static string MachineSecret()
        {
            string fp = null;
            try { fp = LicenseManager.MachineFingerprint(); } catch { }
            if (string.IsNullOrEmpty(fp)) { try { fp = Environment.MachineName; } catch { fp = "PC"; } }
            return "machine|" + fp;
        }

        // The activated Endpoint Agent licence, or null when none is set.
        private static string LicenceSecret()
        {
            try
            {
                string l = (BrateLinSettings.Load().EdrLicense ?? "").Trim();
                return string.IsNullOrEmpty(l) ? null : "licence|" + l.ToUpperInvariant();
            }
            catch { return null; }
        }

        private static string Field(string json, string key)
        {
            string pat = "\"" + key + "\":\"";
            int i = json.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return "";
            i += pat.Length;
            int j = json.IndexOf('"', i);
            return j < 0 ? "" : json.Substring(i, j - i);
        }
    }
}
