/*
 * Decides whether a file is trusted-signed. It first asks SignatureInspector for a valid embedded
 * signature that names a publisher, and otherwise looks the file's hash up in the installed system
 * catalogs and verifies the matching catalog with WinVerifyTrust. IsCatalogSigned opens the file,
 * acquires a catalog admin context, computes the hash in two calls (size, then data), finds a
 * catalog that lists the hash and reads that catalog's path. WinVerifyTrustCatalog then packs the
 * path, a hex member tag and the hash into WINTRUST_CATALOG_INFO for verification. Native handles
 * and buffers are released in finally blocks, and any failure or exception yields false.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BrateLin.Engine
{
    /// <summary>
    /// SignatureInspector (WinVerifyTrust, WTD_CHOICE_FILE) only validates embedded
    /// signatures, so it reports files signed through a system catalog (.cat) as unsigned.
    /// This adds a catalog-signature probe: the file hash is looked up in the installed
    /// catalogs and the matching catalog member is verified with WinVerifyTrust.
    /// Returns false on any exception.
    /// </summary>
    public static class CatalogTrust
    {
        /// <summary>
        /// Policy GUID for the generic Authenticode verify action; it is copied into a local before
        /// each WinVerifyTrust call because the API takes it by ref.
        /// </summary>
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// CreateFile reports failure with -1 rather than zero, so IsCatalogSigned tests for both
        /// this value and zero.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Managed mirror of the native WINTRUST_DATA; field order and types must match the native
        /// layout exactly, since cbStruct is taken from Marshal.SizeOf of this struct.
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
            public IntPtr pUnion;                       // holds WINTRUST_CATALOG_INFO* here
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Receives the catalog path from CryptCATCatalogInfoFromContext; the 260-character inline
        /// buffer matches MAX_PATH, and cbStruct must be filled in before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CATALOG_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
        }

        /// <summary>
        /// Catalog member description that WinVerifyTrust reaches through WINTRUST_DATA.pUnion; its
        /// string fields become native wide-string pointers when StructureToPtr copies it to
        /// unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_CATALOG_INFO
        {
            public uint cbStruct;
            public uint dwCatalogVersion;               // must be 0
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszCatalogFilePath;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberTag;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberFilePath;
            public IntPtr hMemberFile;
            /// <summary>
            /// Points at the unmanaged hash buffer owned by IsCatalogSigned, which must stay
            /// allocated until WinVerifyTrust has returned.
            /// </summary>
            public IntPtr pbCalculatedFileHash;
            public uint cbCalculatedFileHash;
            public IntPtr pcCatalogContext;
            public IntPtr hCatAdmin;
        }

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminAcquireContext(ref IntPtr phCatAdmin, IntPtr pgSubsystem, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle(IntPtr hFile, ref int pcbHash, IntPtr pbHash, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, IntPtr pbHash, int cbHash, uint dwFlags, IntPtr phPrevCatInfo);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CATALOG_INFO psCatInfo, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Values follow the wintrust.h definitions: no UI, no revocation check, catalog union
        /// choice, and no verification state kept between calls.
        /// </summary>
        private const uint WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_CHOICE_CATALOG = 2, WTD_STATEACTION_IGNORE = 0;
        /// <summary>
        /// Provider flags combined in WinVerifyTrustCatalog; cache-only URL retrieval keeps the
        /// check from fetching anything over the network.
        /// </summary>
        private const uint WTD_SAFER_FLAG = 0x00000100;
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;
        private const uint GENERIC_READ = 0x80000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint OPEN_EXISTING = 3;

        /// <summary>
        /// Fast path first: a valid embedded signature that names a publisher returns true at once,
        /// and only otherwise does the slower catalog lookup decide. A null or empty path is false
        /// without touching the disk.
        /// </summary>
        public static bool IsTrustedSigned(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                SignerInfo emb = SignatureInspector.Inspect(path);
                if (emb != null && emb.IsValid && !string.IsNullOrEmpty(emb.Publisher)) return true;
                return IsCatalogSigned(path);
            }
            catch { return false; }
        }

        /// <summary>
        /// True only when the file's hash is listed in an installed catalog and WinVerifyTrust
        /// accepts that catalog for this member. Every early return leaves whatever was acquired so
        /// far for the finally block to release.
        /// </summary>
        public static bool IsCatalogSigned(string path)
        {
            IntPtr handle = IntPtr.Zero;
            IntPtr catAdmin = IntPtr.Zero;
            IntPtr catInfoHandle = IntPtr.Zero;
            IntPtr hash = IntPtr.Zero;
            try
            {
                // Open a plain read-only file handle.
                handle = CreateFile(path, GENERIC_READ, FILE_SHARE_READ, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                if (handle == INVALID_HANDLE_VALUE || handle == IntPtr.Zero) return false;

                // NULL subsystem selects the default catalog subsystem.
                if (!CryptCATAdminAcquireContext(ref catAdmin, IntPtr.Zero, 0)) return false;

                // Two-call pattern: the first call, with a null buffer, only reports the needed
                // size in hashLen, so its return value is ignored. A zero or negative size means
                // no hash can be computed and ends the check.
                int hashLen = 0;
                CryptCATAdminCalcHashFromFileHandle(handle, ref hashLen, IntPtr.Zero, 0); // size pass
                if (hashLen <= 0) return false;
                hash = Marshal.AllocHGlobal(hashLen);

                // The second call fills the buffer; hashLen is passed by ref again and may be
                // updated to the actual length, which all later steps use.
                if (!CryptCATAdminCalcHashFromFileHandle(handle, ref hashLen, hash, 0)) return false;

                // No previous-context handle is passed, so this yields the first installed catalog
                // that lists the hash; zero means no catalog covers the file.
                catInfoHandle = CryptCATAdminEnumCatalogFromHash(catAdmin, hash, hashLen, 0, IntPtr.Zero);
                if (catInfoHandle == IntPtr.Zero) return false;

                // cbStruct must hold the structure size before the call, or the API rejects the
                // request.
                CATALOG_INFO info = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(CATALOG_INFO)) };
                if (!CryptCATCatalogInfoFromContext(catInfoHandle, ref info, 0)) return false;

                // The member tag is the hash in uppercase hex, two characters per byte; for
                // example, bytes 0x0A 0xFF become "0AFF".
                string memberTag = BytesToHex(hash, hashLen);
                return WinVerifyTrustCatalog(info.wszCatalogFile, path, memberTag, hash, hashLen);
            }
            catch { return false; }
            finally
            {
                // Release order matters: the catalog context is released while catAdmin is still
                // alive, then the admin context, the hash buffer and the file handle. Each step
                // has its own try so one failure does not skip the rest.
                try { if (catInfoHandle != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(catAdmin, catInfoHandle, 0); } catch { }
                try { if (catAdmin != IntPtr.Zero) CryptCATAdminReleaseContext(catAdmin, 0); } catch { }
                try { if (hash != IntPtr.Zero) Marshal.FreeHGlobal(hash); } catch { }
                try { if (handle != IntPtr.Zero && handle != INVALID_HANDLE_VALUE) CloseHandle(handle); } catch { }
            }
        }

        /// <summary>
        /// Copies len bytes out of unmanaged memory and formats each as two uppercase hex digits;
        /// len must not exceed the buffer's allocated size.
        /// </summary>
        private static string BytesToHex(IntPtr p, int len)
        {
            byte[] b = new byte[len];
            Marshal.Copy(p, b, 0, len);
            var sb = new System.Text.StringBuilder(len * 2);
            for (int i = 0; i < len; i++) sb.Append(b[i].ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Builds WINTRUST_CATALOG_INFO in unmanaged memory, points WINTRUST_DATA at it with the
        /// catalog union choice, and returns true only for a zero (success) result from
        /// WinVerifyTrust.
        /// </summary>
        private static bool WinVerifyTrustCatalog(string catalogFile, string memberFile, string memberTag, IntPtr pHash, int hashLen)
        {
            WINTRUST_CATALOG_INFO ci = new WINTRUST_CATALOG_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO)),
                dwCatalogVersion = 0,
                pcwszCatalogFilePath = catalogFile,
                pcwszMemberTag = memberTag,
                pcwszMemberFilePath = memberFile,
                hMemberFile = IntPtr.Zero,
                pbCalculatedFileHash = pHash,
                cbCalculatedFileHash = (uint)hashLen,
                pcCatalogContext = IntPtr.Zero,
                hCatAdmin = IntPtr.Zero
            };
            // An unmanaged copy is needed because WINTRUST_DATA holds only a pointer to the union
            // member; it is freed in finally once WinVerifyTrust has returned.
            IntPtr catInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO)));
            try
            {
                // fDeleteOld is false because the freshly allocated buffer holds no earlier
                // structure to clean up.
                Marshal.StructureToPtr(ci, catInfoPtr, false);
                WINTRUST_DATA data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_CATALOG,
                    pUnion = catInfoPtr,
                    dwStateAction = WTD_STATEACTION_IGNORE,
                    dwProvFlags = WTD_SAFER_FLAG | WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                // Zero means the catalog signature is trusted for this member; any nonzero status
                // code maps to false.
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            catch { return false; }
            finally { Marshal.FreeHGlobal(catInfoPtr); }
        }
    }
}
