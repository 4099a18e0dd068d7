/*
 * Decides whether a scan finding should be dropped because the scanned file is vouched for, either
 * by its signer certificate thumbprint or by its SHA-256 hash. Configure builds fresh whitelist
 * sets and swaps them into volatile fields whole; ShouldSuppress reads each set reference once
 * into a local, so it always sees one complete set. Thumbprints are matched against a built-in
 * partner set (only while publisher trust is enabled) and against the admin thumbprint whitelist,
 * and a match counts only if the certificate is not revoked. The hash whitelist is the fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace BrateLin.Engine
{
    public sealed class PublisherGuard
    {
        private volatile bool _enabled;
        private const bool SuppressionDisabled = true;
        private volatile HashSet<string> _wlHashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private volatile HashSet<string> _wlThumbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly PublisherTrust _trust = new PublisherTrust();

        private static readonly HashSet<string> PartnerThumbprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "44CD213B37B56EB28F5A1A26356DEC91BF434890", "597B363E372D6892284EA969FE0875598D2D7318",
            "D1DB751A1647AFC2659CDDE8800D37EBF72E77B1", "B23AE18E6912850910C3549BAD9153E0B64DD828",
            "10CA9B881126E0850CD2ED97F664C36534C80DB9", "BAC2B5E5E860515AC8C946D8A7E480E517F33240",
        };

        /// <summary>
        /// A null settings object disables partner matching and leaves both whitelists empty.
        /// Thumbprints lose their spaces, so a pasted "AB CD" matches "ABCD"; hashes are only
        /// trimmed.
        /// </summary>
        public void Configure(BrateLinSettings s)
        {
            _enabled = s != null && s.TrustPublishers;
            if (s != null) _trust.SetOverrides(s.DisabledPublishers, s.AddedPublishers);
            var hs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (s != null)
            {
                if (s.WhitelistSha256 != null) foreach (var h in s.WhitelistSha256) if (!string.IsNullOrEmpty(h)) hs.Add(h.Trim());
                if (s.WhitelistThumbprints != null) foreach (var t in s.WhitelistThumbprints) if (!string.IsNullOrEmpty(t)) ts.Add(t.Trim().Replace(" ", ""));
            }
            _wlHashes = hs; _wlThumbs = ts;
        }

        /// <summary>True only if the finding should be dropped before verdicting.</summary>
        public bool ShouldSuppress(ScanResult r, out string publisher)
        {
            publisher = null;
            if (r == null) return false;
            try
            {
                var sig = SignatureInspector.Inspect(r.FilePath);
                if (sig != null && sig.IsValid && !string.IsNullOrEmpty(sig.Thumbprint))
                {
                    bool partner = _enabled && PartnerThumbprints.Contains(sig.Thumbprint);
                    var ws = _wlThumbs; bool admin = ws != null && ws.Contains(sig.Thumbprint);
                    // IsRevoked is reached only after a thumbprint match, so the slow online
                    // revocation check runs just for files that would otherwise be suppressed.
                    if ((partner || admin)
                        && !SignatureInspector.IsRevoked(r.FilePath, sig.Thumbprint))
                    { publisher = sig.Publisher + (partner ? " (partner)" : " (admin-whitelist)"); return true; }
                }
            }
            catch { }
            try
            {
                // Hashing is skipped entirely when the hash whitelist is empty, since reading the
                // whole file is the costly step; the set ignores case, so uppercase entries still
                // match the lowercase hash.
                var ws = _wlHashes;
                if (ws != null && ws.Count > 0)
                {
                    string h = Sha256(r.FilePath);
                    if (!string.IsNullOrEmpty(h) && ws.Contains(h))
                    { publisher = "admin-whitelist (hash)"; return true; }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns lowercase hex with no separators, or an empty string for a missing file, a file
        /// over 512 MiB (536,870,912 bytes) or any read error. ShouldSuppress never matches an
        /// empty result because it checks for it first.
        /// </summary>
        private static string Sha256(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                var fi = new FileInfo(path);
                if (fi.Length > (long)512 * 1024 * 1024) return "";
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
            }
            catch { return ""; }
        }

        private static bool IsGrey(string category)
        {
            if (string.IsNullOrEmpty(category)) return false;
            string c = category.ToLowerInvariant();
            return c.Contains("adware") || c.Contains("pua") || c.Contains("suspicious") || c.Contains("riskware");
        }
    }
}
