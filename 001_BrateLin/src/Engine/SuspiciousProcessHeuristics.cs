using System;
using System.IO;

namespace BrateLin.Engine
{
    /// <summary>
    /// Alert-only heuristics on a running program's image path: disguises (right-to-left
    /// override, document-looking double extension, Windows process name out of place) and
    /// launch places no installed program uses (Recycle Bin, Public profile, Windows\Temp, the
    /// ProgramData root). Returns the reason, or null when nothing stands out. Never kills.
    /// </summary>
    public static class SuspiciousProcessHeuristics
    {
        private static readonly string[] DocExts =
        {
            ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".jpg", ".jpeg",
            ".png", ".gif", ".mp3", ".mp4", ".avi", ".zip", ".rar", ".htm", ".html",
        };
        private static readonly string[] ExecExts = { ".exe", ".scr", ".com", ".pif", ".bat", ".cmd" };

        public static string Analyze(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                if (OwnFileGuard.IsOwn(path) || ProtectionPolicy.IsSystemCritical(path)) return null;
                string p = path.Replace('/', '\\');
                string name = Path.GetFileName(p) ?? "";
                string lname = name.ToLowerInvariant();

                // Disguises are suspicious wherever the file sits.
                if (name.IndexOf('\u202E') >= 0) return "right-to-left override in file name (disguised extension)";
                foreach (string x in ExecExts)
                {
                    if (!lname.EndsWith(x, StringComparison.Ordinal)) continue;
                    string stem = lname.Substring(0, lname.Length - x.Length).TrimEnd(' ', '.');
                    foreach (string d in DocExts)
                        if (stem.EndsWith(d, StringComparison.Ordinal)) return "double extension (" + d + x + ") — program posing as a document";
                }
                if (MalwareRemovalBurst.IsSystemNameImpersonator(p)) return "Windows process name outside the Windows folder";

                // Launch places: only unsigned programs are flagged there.
                string lp = p.ToLowerInvariant();
                string where = null;
                if (lp.Contains("\\$recycle.bin\\") || lp.Contains("\\recycler\\")) where = "the Recycle Bin";
                else if (lp.Contains("\\users\\public\\")) where = "the Public profile";
                else if (lp.Contains("\\windows\\temp\\")) where = "Windows\\Temp";
                else if (lp.Contains("\\programdata\\") && lp.IndexOf('\\', lp.IndexOf("\\programdata\\", StringComparison.Ordinal) + 13) < 0)
                    where = "the ProgramData root";
                if (where == null) return null;
                bool signed = false;
                try { signed = CatalogTrust.IsTrustedSigned(path); } catch { }
                return signed ? null : "unsigned program running from " + where;
            }
            catch { return null; }
        }
    }
}
