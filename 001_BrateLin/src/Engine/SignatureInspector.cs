/*
 * Reads the signer certificate embedded in a file and checks its Authenticode signature, returning
 * a SignerInfo with publisher, thumbprint and signed and valid flags. Inspect caches results keyed
 * by path, size and last-write time, so a changed file is inspected again. InspectCore extracts
 * the certificate and then calls VerifyTrust, which runs WinVerifyTrust with revocation off and
 * cache-only URL retrieval. IsRevoked is a separate, slower online chain build whose definite
 * answers are cached per thumbprint.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BrateLin.Engine
{
    public static class SignatureInspector
    {
        /// <summary>
        /// Same native layout as the catalog variant, but the union pointer is named and used for
        /// WINTRUST_FILE_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_CHOICE_FILE = 1, WTD_STATEACTION_IGNORE = 0;
        private const uint WTD_SAFER_FLAG = 0x00000100;
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;

        /// <summary>
        /// Entries are never removed, so the cache grows with each distinct path, size and mtime
        /// key seen during the process lifetime.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SignerInfo> _cache =
            new ConcurrentDictionary<string, SignerInfo>(StringComparer.OrdinalIgnoreCase);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>Extract signer info for a file (cached by path+size+mtime). Fast, no revocation fetch.</summary>
        public static SignerInfo Inspect(string exePath)
        {
            // A missing file yields a default-constructed SignerInfo, which is not cached.
            if (string.IsNullOrEmpty(exePath) || !System.IO.File.Exists(exePath)) return new SignerInfo();
            string key = exePath;
            try
            {
                var fi = new System.IO.FileInfo(exePath);
                // The key has the form path|length|ticks, so editing or replacing the file
                // produces a new key; if FileInfo throws, the bare path is the key.
                key = exePath + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            }
            catch { }
            SignerInfo cached;
            // Two threads missing at the same time may both run InspectCore; the last write wins.
            if (_cache.TryGetValue(key, out cached)) return cached;
            var info = InspectCore(exePath);
            _cache[key] = info;
            return info;
        }

        private static SignerInfo InspectCore(string exePath)
        {
            string publisher = "";
            string thumb = "";
            bool signed = false;
            try
            {
                // CreateFromSignedFile throws for a file with no embedded signature, leaving
                // signed false; the certificate is disposed once its fields are read.
                using (var c2 = new X509Certificate2(X509Certificate.CreateFromSignedFile(exePath)))
                {
                    signed = true;
                    thumb = c2.Thumbprint ?? "";
                    publisher = ExtractOrg(c2.Subject);
                    // Falls back to the subject's simple name when the subject has no O=
                    // component.
                    if (publisher.Length == 0) publisher = c2.GetNameInfo(X509NameType.SimpleName, false);
                }
            }
            catch { }

            // The Authenticode check runs only when a certificate was found, so IsValid implies
            // IsSigned.
            bool valid = signed && VerifyTrust(exePath);
            return new SignerInfo { Publisher = publisher, Thumbprint = thumb, IsSigned = signed, IsValid = valid };
        }

        /// <summary>
        /// Splits the subject on commas and returns the first O= value with surrounding quotes
        /// removed; for example, "CN=App, O=Example Ltd, C=US" gives "Example Ltd".
        /// </summary>
        private static string ExtractOrg(string subject)
        {
            if (string.IsNullOrEmpty(subject)) return "";
            foreach (var part in subject.Split(','))
            {
                var p = part.Trim();
                if (p.StartsWith("O=", StringComparison.OrdinalIgnoreCase)) return p.Substring(2).Trim().Trim('"');
            }
            return "";
        }

        /// <summary>
        /// Keyed by thumbprint alone, so a cached verdict applies to every file signed with that
        /// certificate.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _revoked = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Slow path: fetch CRL/OCSP for the chain to detect a revoked signer cert (compromised keys).</summary>
        public static bool IsRevoked(string exePath, string thumbprint)
        {
            try
            {
                if (string.IsNullOrEmpty(thumbprint) || string.IsNullOrEmpty(exePath)) return false;
                bool hit;
                if (_revoked.TryGetValue(thumbprint, out hit)) return hit;
                bool revoked = false;
                bool unknown = false;
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(exePath)))
                using (var chain = new X509Chain())
                {
                    // Online checks across the whole chain, with each URL fetch limited to 8
                    // seconds; Build's return value is ignored because only the status flags are
                    // examined.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(8);
                    chain.Build(cert);
                    foreach (var st in chain.ChainStatus)
                    {
                        // A revoked status anywhere ends the scan at once; unknown or offline
                        // status is only remembered and matters only when no revocation is found.
                        if ((st.Status & X509ChainStatusFlags.Revoked) != 0) { revoked = true; break; }
                        if ((st.Status & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) != 0) unknown = true;
                    }
                }
                // Only answers from a completed chain build with a known revocation status are
                // cached; an exception or unknown status returns false without caching, so the
                // next call tries again.
                if (!revoked && unknown) return false;
                _revoked[thumbprint] = revoked;
                return revoked;
            }
            catch { return false; }
        }

        /// <summary>
        /// Passes the file by path with no handle, so WinVerifyTrust opens it itself; a zero result
        /// means the embedded signature and its chain are trusted.
        /// </summary>
        private static bool VerifyTrust(string path)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = path,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfoPtr,
                    dwStateAction = WTD_STATEACTION_IGNORE,
                    dwProvFlags = WTD_SAFER_FLAG | WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                // No network I/O for the Authenticode chain: URL retrieval is cache-only.
                // Revocation is the separate, explicit slow path: IsRevoked().
                int res = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                return res == 0;
            }
            catch { return false; }
            finally { Marshal.FreeHGlobal(fileInfoPtr); }
        }
    }
}
