using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrateLin.Engine
{
    /// <summary>
    /// Authors block/allow text lists the native web-protect companion consumes through the SAME
    /// deny pipeline as the existing lists. Both live in C:\ProgramData\EAgent\WebProtect\blocklists.
    /// </summary>
    public static class AppServiceControl
    {
        /// <summary>
        /// Base folder shared with the native companion; list files and reload.flag live under it.
        /// </summary>
        public static string WpDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent", "WebProtect");
        }

        /// <summary>Lowercase, strip scheme/path/port/www. to match companion semantics.</summary>
        public static string NormHost(string h)
        {
            h = (h ?? "").Trim().ToLowerInvariant();
            if (h.Length == 0) return "";
            if (h.StartsWith("http://")) h = h.Substring(7);
            else if (h.StartsWith("https://")) h = h.Substring(8);
            int slash = h.IndexOf('/'); if (slash >= 0) h = h.Substring(0, slash);
            // Cutting at the first colon also truncates IPv6 literals.
            int col = h.IndexOf(':'); if (col >= 0) h = h.Substring(0, col);
            if (h.StartsWith("www.")) h = h.Substring(4);
            return h.Trim();
        }

        public static bool HasLocalBlocks(BrateLinSettings s)
        {
            return (s.AppServiceLocalBlockServices != null && s.AppServiceLocalBlockServices.Count > 0)
                || (s.AppServiceLocalBlockDomains != null && s.AppServiceLocalBlockDomains.Count > 0);
        }

        /// <summary>The feature only takes effect when the family's master toggle is on AND there is
        /// something to enforce (managed policy or local blocks). Kill switch off ⇒ false ⇒ empty lists.</summary>
        public static bool IsActive(BrateLinSettings s)
        {
            // The local master toggle gates everything; with it off, both lists are written empty.
            return s.AppServiceLocalEnabled && (s.AppServicePolicyEnabled || HasLocalBlocks(s));
        }

        /// <summary>Convenience: load settings and author. Never throws.</summary>
        public static void Apply() { try { Apply(BrateLinSettings.Load()); } catch { } }

        /// <summary>Author      WebProtect\blocklists\app-service.txt (effective blocks, minus allows)
        /// and         WebProtect\blocklists\app-service-allow.txt (effective allows),
        /// authoritative so disabling the feature fully clears it. Atomic writes + reload.flag
        /// so the companion hot-reloads.</summary>
        public static void Apply(BrateLinSettings s)
        {
            try
            {
                string dir = WpDir();
                string bdir = Path.Combine(dir, "blocklists");
                Directory.CreateDirectory(bdir);

                var blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var allows = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // When inactive the sets stay empty and both files are still rewritten, which
                // clears earlier blocks.
                if (IsActive(s))
                {
                    var blockServices = new List<string>();
                    if (s.AppServicePolicyServices != null) blockServices.AddRange(s.AppServicePolicyServices);
                    if (s.AppServiceLocalBlockServices != null) blockServices.AddRange(s.AppServiceLocalBlockServices);

                    foreach (string dom in AppServiceCatalog.ExpandDomains(blockServices))
                    {
                        string h = NormHost(dom);
                        if (h.Length > 0) blocks.Add(h);
                    }
                    if (s.AppServiceLocalBlockDomains != null)
                        foreach (string d in s.AppServiceLocalBlockDomains) { string h = NormHost(d); if (h.Length > 0) blocks.Add(h); }

                    foreach (string dom in AppServiceCatalog.ExpandDomains(s.AppServiceLocalAllowServices))
                    {
                        string h = NormHost(dom);
                        if (h.Length > 0) allows.Add(h);
                    }
                    if (s.AppServiceLocalAllowDomains != null)
                        foreach (string d in s.AppServiceLocalAllowDomains) { string h = NormHost(d); if (h.Length > 0) allows.Add(h); }

                    // Allows win: any host in both sets is dropped from the block list and kept in
                    // the allow list.
                    blocks.ExceptWith(allows);
                }

                var bl = blocks.ToList();
                // Sorting makes the file content deterministic for the same settings.
                bl.Sort(StringComparer.OrdinalIgnoreCase);
                var al = allows.ToList();
                al.Sort(StringComparer.OrdinalIgnoreCase);
                WriteListAtomic(Path.Combine(bdir, "app-service.txt"), bl);
                WriteListAtomic(Path.Combine(bdir, "app-service-allow.txt"), al);

                // Signal the native companion (written last so the lists are complete when it reloads).
                try { File.WriteAllText(Path.Combine(dir, "reload.flag"), DateTime.UtcNow.ToString("o")); } catch { }
            }
            catch { /* never fatal */ }
        }

        /// <summary>Atomically author a list: write a unique sibling temp file then SWAP it in
        /// with File.Replace (File.Move when the target doesn't exist yet). Falls back to a
        /// direct write when that fails.</summary>
        private static void WriteListAtomic(string path, List<string> lines)
        {
            try
            {
                // A unique temp name per call keeps concurrent Apply calls from writing into each
                // other's temp file.
                string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tmp, lines.Count == 0 ? "" : string.Join("\n", lines) + "\n");
                // File.Replace needs an existing target, hence Move for the first write.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch
            {
                // Best-effort fallback for a locked target: direct author.
                try { File.WriteAllText(path, lines.Count == 0 ? "" : string.Join("\n", lines) + "\n"); } catch { }
            }
        }
    }
}
