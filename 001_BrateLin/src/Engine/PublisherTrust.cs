/*
 * Holds the trusted-publisher names: a bundled default set loaded lazily from an embedded
 * resource, plus admin sets that disable names or add new ones. IsTrusted and Count call
 * EnsureLoaded, which loads the bundled list once under a lock, while SetOverrides replaces the
 * two override sets whole. A disabled name is never trusted, even when it also appears in the
 * added set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BrateLin.Engine
{
    /// <summary>
    /// Trusted-publisher list: a bundled set (encrypted or plain-text embedded resource)
    /// plus admin overrides that disable bundled entries or add new ones.
    /// </summary>
    public sealed class PublisherTrust
    {
        private readonly HashSet<string> _default = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _disabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();
        /// <summary>
        /// Set only after LoadBundled returns; a failed load still counts as loaded, so it is not
        /// retried.
        /// </summary>
        private bool _loaded;

        /// <summary>Obfuscated AES-256 key material (placeholder) protecting the publisher list at rest.</summary>
        private static readonly byte[] PublisherKeyObf = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                                           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Double-checked: the first test skips the lock on every call after loading, and the
        /// second stops a thread that waited on the lock from loading the list a second time.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_loaded) return;
            lock (_lock)
            {
                if (_loaded) return;
                LoadBundled();
                _loaded = true;
            }
        }

        public void SetOverrides(IEnumerable<string> disabled, IEnumerable<string> added)
        {
            // Null arguments become empty sets; new sets replace the old ones rather than being
            // changed in place.
            _disabled = new HashSet<string>(disabled ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _added = new HashSet<string>(added ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }

        public bool IsTrusted(string publisher)
        {
            if (string.IsNullOrWhiteSpace(publisher)) return false;
            EnsureLoaded();
            // Trimmed before lookup because bundled lines are trimmed when loaded; every set
            // compares names ignoring case.
            publisher = publisher.Trim();
            if (_disabled.Contains(publisher)) return false;
            return _default.Contains(publisher) || _added.Contains(publisher);
        }

        /// <summary>
        /// Counts distinct names: added entries already in the bundled set are not counted twice,
        /// and disabled names are not subtracted.
        /// </summary>
        public int Count { get { EnsureLoaded(); return _default.Count + _added.Count(a => !_default.Contains(a)); } }

        private void LoadBundled()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var names = asm.GetManifestResourceNames();
                // An encrypted .bin resource takes precedence; the plain-text list is read only
                // when no .bin resource exists.
                string binName = names.FirstOrDefault(n => n.EndsWith("trusted-publishers.bin", StringComparison.OrdinalIgnoreCase));
                if (binName != null) { LoadEncrypted(asm, binName); return; }
                string txtName = names.FirstOrDefault(n => n.EndsWith("trusted-publishers.txt", StringComparison.OrdinalIgnoreCase));
                if (txtName == null) return;
                using (var st = asm.GetManifestResourceStream(txtName))
                using (var sr = new StreamReader(st))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null) { line = line.Trim(); if (line.Length > 0) _default.Add(line); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Resource layout: the first 16 bytes are the CBC IV and the rest is the AES-256
        /// ciphertext of newline-separated names; anything shorter than 17 bytes is ignored.
        /// Exceptions such as a padding error propagate to LoadBundled, which swallows them, and
        /// because decryption finishes before any line is added, a failed decrypt leaves the
        /// bundled set empty.
        /// </summary>
        private void LoadEncrypted(Assembly asm, string resName)
        {
            using (var st = asm.GetManifestResourceStream(resName))
            {
                if (st == null) return;
                byte[] all;
                using (var ms = new MemoryStream()) { st.CopyTo(ms); all = ms.ToArray(); }
                if (all.Length < 17) return;
                var iv = new byte[16]; Array.Copy(all, 0, iv, 0, 16);
                using (var aes = System.Security.Cryptography.Aes.Create())
                {
                    aes.KeySize = 256; aes.Mode = System.Security.Cryptography.CipherMode.CBC; aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    aes.Key = Obfusc.Reveal(PublisherKeyObf); aes.IV = iv;
                    using (var dec = aes.CreateDecryptor())
                    {
                        byte[] plain = dec.TransformFinalBlock(all, 16, all.Length - 16);
                        using (var sr = new StreamReader(new MemoryStream(plain)))
                        {
                            string line;
                            while ((line = sr.ReadLine()) != null) { line = line.Trim(); if (line.Length > 0) _default.Add(line); }
                        }
                    }
                }
            }
        }
    }
}
