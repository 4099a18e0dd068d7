using System;
using System.Collections.Generic;
using System.IO;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Malice scorer for parsed shortcuts (.lnk). Adds points for each trait of a USB-worm or
    /// dropper shortcut and names the family of the strongest trait.
    ///   score &lt; 25  benign, ignored
    ///   25 .. 49    suspect, left for a person (alert only)
    ///   50 and up   hostile, quarantined automatically (IsAutoQuarantine)
    /// </summary>
    public static class LnkScorer
    {
        public const int AutoQuarantineScore = 50;

        public sealed class Result
        {
            public int Score;
            public string Family = "LNK.Suspicious";
            public readonly List<string> Reasons = new List<string>();
            public bool IsAutoQuarantine { get { return Score >= AutoQuarantineScore; } }
        }

        // Hosts that run code given on their command line.
        private static readonly HashSet<string> ScriptHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "cmd.exe", "powershell.exe", "powershell_ise.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe",
            "rundll32.exe", "regsvr32.exe", "certutil.exe", "bitsadmin.exe", "hh.exe", "msiexec.exe", "forfiles.exe",
        };

        private static readonly HashSet<string> RunnableExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".scr", ".com", ".pif", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta", ".ps1", ".dll", ".cpl",
        };

        // Icons a decoy borrows so the shortcut looks like a folder or a document.
        private static readonly string[] DecoyIconSources = { "shell32.dll", "imageres.dll", ".pdf", ".doc", ".docx", ".jpg", ".png", ".xls", ".xlsx" };

        // A shortcut is a few KB; far more than that carries an appended payload.
        private const long OversizedLnkBytes = 64 * 1024;

        public static Result Score(LnkInfo info, string fileName, bool siblingFolderHidden, long fileLength)
        {
            var r = new Result();
            if (info == null) return r;
            string target = info.TargetPath ?? info.EnvironmentTarget ?? info.RelativePath ?? "";
            string args = info.Arguments ?? "";
            string targetLeaf = "";
            // Windows paths are split on either separator, so a link made on Windows reads the same here.
            string t = target.Trim().Trim('"').TrimEnd('\\', '/');
            int cut = Math.Max(t.LastIndexOf('\\'), t.LastIndexOf('/'));
            targetLeaf = cut >= 0 ? t.Substring(cut + 1) : t;
            string targetExt = "";
            try { targetExt = Path.GetExtension(targetLeaf); } catch { }
            string argsLower = args.ToLowerInvariant();
            bool viaHost = ScriptHosts.Contains(targetLeaf);

            if (viaHost)
                Add(r, 30, "runs through " + targetLeaf.ToLowerInvariant(), "Trojan.LNK.ScriptLauncher");
            else if (RunnableExts.Contains(targetExt))
                Add(r, 10, "targets a program (" + targetLeaf + ")", null);

            if (argsLower.Contains("http://") || argsLower.Contains("https://") || argsLower.Contains("ftp://"))
                Add(r, 25, "downloads from the internet", "Trojan.LNK.Downloader");
            string encReason;
            if (BadAutostartSweeper.IsMaliciousNonFileCommand(info.EffectiveCommand() ?? "", out encReason))
                Add(r, 25, encReason, "Trojan.LNK.Downloader");

            // The worm's two-step: start the payload, then open the real folder so nothing seems amiss.
            if (argsLower.Contains("start") && argsLower.Contains("explorer"))
                Add(r, 20, "starts a program and then opens a folder", "Worm.LNK.AutoRun");
            if (viaHost)
                foreach (string ext in RunnableExts)
                    if (argsLower.Contains(ext + " ") || argsLower.EndsWith(ext, StringComparison.Ordinal))
                    { Add(r, 10, "passes a program to the host (" + ext + ")", null); break; }

            if (siblingFolderHidden)
                Add(r, 30, "named after a hidden folder beside it", "Worm.LNK.FolderDecoy");

            string icon = (info.IconLocation ?? "").ToLowerInvariant();
            if ((viaHost || RunnableExts.Contains(targetExt)) && icon.Length > 0)
                foreach (string src in DecoyIconSources)
                    if (icon.EndsWith(src, StringComparison.Ordinal)) { Add(r, 15, "program disguised with a folder/document icon", null); break; }

            if (info.ShowCommand == 7 && (viaHost || RunnableExts.Contains(targetExt)))
                Add(r, 10, "runs minimized", null);

            if ((info.TargetAttributes & (uint)(FileAttributes.Hidden | FileAttributes.System)) != 0)
                Add(r, 15, "target was hidden/system", null);

            string stem = "";
            try { stem = Path.GetFileNameWithoutExtension(fileName ?? ""); } catch { }
            string inner = "";
            try { inner = Path.GetExtension(stem); } catch { }
            if (inner.Length > 1 && inner.Length <= 5 && !RunnableExts.Contains(inner))
                Add(r, 15, "double extension (" + inner + ".lnk)", null);

            if (fileLength > OversizedLnkBytes)
                Add(r, 20, "oversized shortcut (" + (fileLength / 1024) + " KB, embedded payload)", "Trojan.LNK.Dropper");

            if (r.Score > 100) r.Score = 100;
            return r;
        }

        private static void Add(Result r, int points, string reason, string family)
        {
            // The family of the strongest named trait wins; ties keep the first.
            if (family != null && (r.Family == "LNK.Suspicious" || points > FamilyPoints(r)))
            {
                r.Family = family;
                r.Reasons.Insert(0, reason);
                r.Score += points;
                return;
            }
            r.Score += points;
            r.Reasons.Add(reason);
        }

        private static int FamilyPoints(Result r)
        {
            switch (r.Family)
            {
                case "Trojan.LNK.ScriptLauncher": return 30;
                case "Worm.LNK.FolderDecoy": return 30;
                case "Trojan.LNK.Downloader": return 25;
                case "Worm.LNK.AutoRun": return 20;
                case "Trojan.LNK.Dropper": return 20;
                default: return 0;
            }
        }
    }
}
