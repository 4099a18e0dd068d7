// SurfGuardDns - local database encryption.
// Blob layout: 16-byte random IV, then AES-256-CBC (PKCS7) ciphertext, then
// a 32-byte HMAC-SHA256 over IV + ciphertext. The encrypted block-list pack
// (DomainMatcher) and the legacy --enc-tqdb whole-file helper both use it.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrateLin.WebProtect
{
    public static class TqdnsLocalDb
    {
        // "TQDB" + format version 1, written before the blob by EncryptFile.
        private static readonly byte[] FileMagic = { (byte)'T', (byte)'Q', (byte)'D', (byte)'B', 1 };

        private static readonly byte[] EncKey = Derive("SurfGuardDns.localdb.enc");
        private static readonly byte[] MacKey = Derive("SurfGuardDns.localdb.mac");

        /// <summary>(legacy) Encrypts the whole of inPath into outPath.</summary>
        public static void EncryptFile(string inPath, string outPath)
        {
            byte[] blob = Encrypt(File.ReadAllBytes(inPath));
            using (var fs = File.Create(outPath))
            {
                fs.Write(FileMagic, 0, FileMagic.Length);
                fs.Write(blob, 0, blob.Length);
            }
        }

        internal static byte[] Encrypt(byte[] plain)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = EncKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.GenerateIV();
                byte[] ct;
                using (var enc = aes.CreateEncryptor()) ct = enc.TransformFinalBlock(plain, 0, plain.Length);
                byte[] outp = new byte[16 + ct.Length + 32];
                Buffer.BlockCopy(aes.IV, 0, outp, 0, 16);
                Buffer.BlockCopy(ct, 0, outp, 16, ct.Length);
                byte[] mac;
                using (var h = new HMACSHA256(MacKey)) mac = h.ComputeHash(outp, 0, 16 + ct.Length);
                Buffer.BlockCopy(mac, 0, outp, 16 + ct.Length, 32);
                return outp;
            }
        }

        internal static byte[] Decrypt(byte[] blob)
        {
            if (blob.Length < 16 + 16 + 32) throw new InvalidDataException("encrypted data too short");
            int ctLen = blob.Length - 16 - 32;
            byte[] mac;
            using (var h = new HMACSHA256(MacKey)) mac = h.ComputeHash(blob, 0, 16 + ctLen);
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= mac[i] ^ blob[16 + ctLen + i];
            if (diff != 0) throw new InvalidDataException("encrypted data is corrupt or was altered");
            using (var aes = Aes.Create())
            {
                aes.Key = EncKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] iv = new byte[16];
                Buffer.BlockCopy(blob, 0, iv, 0, 16);
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor()) return dec.TransformFinalBlock(blob, 16, ctLen);
            }
        }

        private static byte[] Derive(string label)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(label));
        }
    }
}
