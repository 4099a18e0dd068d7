using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// On-demand heal for USB / external-drive integrity.
    ///
    /// Makes sure the data on a removable drive is <b>visible and trustworthy</b>, and
    /// fails closed on the worm's execution path (LNK shortcuts and launcher decoys).
    ///
    /// Provides: vaccinate; unhide hidden folders and data files; remove decoy
    /// shortcuts / launchers whose name shadows a real folder; analyse shortcuts.
    /// </summary>
    public static class UsbProtection
    {
        /// <summary>
        /// Pass B in UnhideAndRepair matches "-writetest-" to skip these probe files, so the two
        /// must stay consistent.
        /// </summary>
        private const string WriteTestPrefix = ".eagent-writetest-";

        /// <summary>
        /// Used both for root-launcher detection and for deleting launchers that shadow a folder
        /// name.
        /// </summary>
        private static readonly HashSet<string> LauncherExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".scr", ".com", ".bat", ".cmd", ".vbs", ".js", ".jse", ".wsf", ".hta", ".ps1", ".msi"
        };

        /// <summary>
        /// Data-file extensions the unhide pass may reveal. Deliberately excludes every
        /// launcher / worm / script / document-macro type, so unhiding «paper.pdf.exe»
        /// or «invoice.doc.js» is impossible by construction.
        /// </summary>
        private static readonly HashSet<string> UserDataUnhideExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // archives
            ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".cab", ".iso",
            // office / docs
            ".docx", ".doc", ".xlsx", ".xls", ".pptx", ".ppt", ".pdf", ".txt", ".rtf", ".odt", ".ods", ".odp",
            // media
            ".mp3", ".mp4", ".avi", ".mkv", ".mov", ".wav", ".flac", ".m4a",
            // images
            ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic",
            // misc data
            ".db", ".sqlite", ".csv", ".tsv", ".xml", ".json", ".log",
        };

        public struct Finding
        {
            public string Kind;        // "vaccine" | "unhide" | "lnk"
            public string Path;
            public string Detail;
            /// <summary>
            /// True only when the service already changed the drive or file itself. False means a
            /// person has to decide.
            /// </summary>
            public bool AutoAction;    // already taken by the service
        }

        /// <summary>True for any removable drive letter (type Removable).</summary>
        public static bool IsRemovable(string root)
        {
            if (string.IsNullOrEmpty(root)) return false;
            try
            {
                var full = Path.GetFullPath(root);
                // Keeps the first three characters, e.g. "E:\Docs\a.txt" becomes "E:\". Any
                // exception makes the method return false.
                var driveRoot = full.Length >= 2 ? full.Substring(0, 3) : full;
                var di = new DriveInfo(driveRoot);
                return di.DriveType == DriveType.Removable;
            }
            catch { return false; }
        }

        /// <summary>
        /// True when a removable drive is a UEFI-boot multi-boot helper (UEFI:NTFS sub-partition,
        /// Multiboot stick, etc.). These are tiny by design and autorun / hidden-file behaviours
        /// are normal for OS install media.
        /// </summary>
        public static bool IsUefiHelperPartition(string root)
        {
            if (string.IsNullOrEmpty(root)) return false;
            try
            {
                var full = Path.GetFullPath(root);
                var driveRoot = full.Length >= 2 ? full.Substring(0, 3) : full;
                var drive = new DriveInfo(driveRoot);
                // A multi-boot helper sub-partition is small (<= 10 MB) — a real
                // user data stick is never that small.
                if (drive.TotalSize > 10L * 1024L * 1024L) return false;
                // The label is trimmed and uppercased, so "vtoyefi " still matches "VTOYEFI".
                var label = (drive.VolumeLabel ?? "").Trim().ToUpperInvariant();
                switch (label)
                {
                    case "UEFI_NTFS":  // UEFI:NTFS sub-partition
                    case "MULTIBOOT":
                    case "ISOHYBRID":
                    case "RUFUS_UEFI":
                    case "VTOYEFI":
                    case "GRUB4DOS":
                    case "SYSLINUX":
                        return true;
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// True when the root directory of a drive cannot be WRITTEN.
        /// IsRemovable keys on the drive TYPE, which says nothing about a locked flash slot.
        /// The probe creates a small hidden test file at the root and deletes it again.
        /// </summary>
        public static bool IsWriteProtected(string root)
        {
            if (string.IsNullOrEmpty(root)) return false;
            string probe = null;
            try
            {
                // The probe name gets an 8-hex-digit random suffix, and FileMode.CreateNew refuses
                // to open an existing file, so the probe can never overwrite or truncate a file
                // already on the drive.
                probe = Path.Combine(root, WriteTestPrefix + Guid.NewGuid().ToString("N").Substring(0, 8));
                using (var fs = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    fs.WriteByte(0);
                }
                try { File.SetAttributes(probe, FileAttributes.Hidden); } catch { }
                return false;
            }
            catch (UnauthorizedAccessException) { return true; }
            catch (IOException ex)
            {
                // ERROR_WRITE_PROTECT 19 / ERROR_ACCESS_DENIED 5 / ERROR_SHARING_VIOLATION 32.
                int hr = Marshal.GetHRForException(ex) & 0xFFFF;
                // Only these three codes count as write-protected. Any other IOException, such as
                // a full disk, returns false.
                return hr == 19 || hr == 5 || hr == 32;
            }
            catch { return false; }
            finally
            {
                if (probe != null)
                {
                    // The finally block also runs after "return false", so every probe that was
                    // created is removed again. Attributes are reset to Normal first so a ReadOnly
                    // bit cannot make File.Delete refuse the file.
                    try { if (File.Exists(probe)) { File.SetAttributes(probe, FileAttributes.Normal); File.Delete(probe); } }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Erases the autorun.inf vaccine folder and the WORLD deny ACEs on it.
        /// No-op if no vaccine folder exists. Returns true when the folder is gone after
        /// the attempt.
        /// </summary>
        public static bool RemoveVaccine(string driveRoot)
        {
            try
            {
                string folder = Path.Combine(driveRoot, "autorun.inf");
                if (!Directory.Exists(folder)) return true; // already gone
                // Clear read-only / hidden / system so Directory.Delete is not blocked at the file-attribute layer.
                try { File.SetAttributes(folder, FileAttributes.Normal); } catch { }
                // Best-effort: clear the explicit WORLD deny ACEs installed during vaccination.
                // If the drive doesn't support ACLs (FAT32) this is a no-op.
                try
                {
                    var di = new DirectoryInfo(folder);
                    var sec = di.GetAccessControl();
                    // Turning inheritance protection off lets inherited ACEs apply again once the
                    // explicit WORLD deny ACEs are removed below. preserveInheritance is ignored
                    // when isProtected is false.
                    sec.SetAccessRuleProtection(isProtected: false, preserveInheritance: false);
                    var worldSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    // Only explicit rules are examined, because inherited ACEs cannot be removed
                    // here.
                    foreach (FileSystemAccessRule rule in sec.GetAccessRules(includeExplicit: true, includeInherited: false, targetType: typeof(SecurityIdentifier)))
                    {
                        if (rule.IdentityReference.Equals(worldSid) && rule.AccessControlType == AccessControlType.Deny)
                            sec.RemoveAccessRule(rule);
                    }
                    di.SetAccessControl(sec);
                }
                catch { }
                try { File.SetAttributes(folder, FileAttributes.Normal); } catch { }
                // The delete is recursive, so anything a worm managed to place inside the folder
                // goes too. Any failure lands in the outer catch and returns false.
                Directory.Delete(folder, recursive: true);
                return !Directory.Exists(folder);
            }
            catch { return false; }
        }

        /// <summary>True when the autorun.inf vaccine folder is present (cheap existence check — does not recurse).</summary>
        public static bool IsVaccinated(string driveRoot)
        {
            try
            {
                if (string.IsNullOrEmpty(driveRoot)) return false;
                string folder = Path.Combine(driveRoot, "autorun.inf");
                return Directory.Exists(folder);
            }
            catch { return false; }
        }

        /// <summary>Extracts the drive root like "E:\" from a drive-letter path.</summary>
        public static string DriveRoot(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length < 3) return null;
            // Drive-letter path: X:\...
            if (path[1] == ':' && path[2] == '\\') return path.Substring(0, 3);
            return null;
        }

        /// <summary>
        /// Apply the vaccine: an autorun.inf DIRECTORY at the drive root with the
        /// ReadOnly+Hidden+System+Directory bit pattern and a hardening WORLD deny ACE.
        /// A worm cannot write its own autorun.inf file while the folder occupies that name.
        /// A file already at that path is deleted first. On non-NTFS removable media
        /// (exFAT, FAT32) the ACL step fails and is swallowed — the folder and its
        /// attributes still block the file.
        /// </summary>
        public static Finding? ApplyVaccine(string driveRoot)
        {
            try
            {
                string folder = Path.Combine(driveRoot, "autorun.inf");
                // File.Exists is false for a directory, so this branch only sees a real
                // autorun.inf file and never an existing vaccine folder.
                if (File.Exists(folder))
                {
                    // A file at the autorun.inf path is the worm's trigger — strip it.
                    try { File.SetAttributes(folder, FileAttributes.Normal); } catch { }
                    try { File.Delete(folder); }
                    catch
                    {
                        // Returns early and does not create the folder, because the name is still
                        // taken by the file.
                        return new Finding
                        {
                            Kind = "vaccine", Path = folder,
                            Detail = "Suspicious autorun.inf file found but could not be removed (drive read-only?)",
                            AutoAction = false,
                        };
                    }
                }

                if (Directory.Exists(folder))
                {
                    // Ensure attributes are correct (idempotent)
                    try
                    {
                        // Rewrites the attribute pattern on an existing folder, so repeated calls
                        // are harmless and report nothing (null).
                        File.SetAttributes(folder,
                            FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory);
                    }
                    catch { }
                    return null; // already vaccinated
                }

                Directory.CreateDirectory(folder);
                try
                {
                    File.SetAttributes(folder,
                        FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Directory);
                }
                catch { }

                bool aclHardened = false;
                // aclHardened stays false when HardenFolderAcl throws, and that value only changes
                // the wording of the finding.
                try { HardenFolderAcl(folder); aclHardened = true; }
                catch { /* removable-media filesystem doesn't support NTFS ACLs (exFAT/FAT32) */ }

                string detail = aclHardened
                    ? "Vaccinated: autorun-worm infection blocked (folder + ACL-locked)."
                    : "Vaccinated: autorun-worm infection blocked (FAT/exFAT — folder+attrs only, no ACL lock).";
                return new Finding { Kind = "vaccine", Path = folder, Detail = detail, AutoAction = true };
            }
            catch (Exception vex)
            {
                return new Finding
                {
                    Kind = "vaccine", Path = driveRoot,
                    Detail = "Vaccine failed: " + vex.Message,
                    AutoAction = false,
                };
            }
        }

        /// <summary>
        /// Adds an explicit deny ACE for the WORLD SID on the vaccine folder covering
        /// write-data, append-data, write-attributes, write-extended-attributes,
        /// delete-children and delete. Deny ACEs take priority over allow ACEs, so the
        /// folder cannot simply be removed or filled without first changing the ACL.
        /// </summary>
        private static void HardenFolderAcl(string folder)
        {
            var di = new DirectoryInfo(folder);
            var sec = di.GetAccessControl();
            var world = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // ContainerInherit | ObjectInherit carry the deny down to any child folders and files.
            // Because it denies Delete, RemoveVaccine has to strip these ACEs before it can delete
            // the folder.
            sec.AddAccessRule(new FileSystemAccessRule(
                world,
                FileSystemRights.WriteData |
                FileSystemRights.AppendData |
                FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.DeleteSubdirectoriesAndFiles |
                FileSystemRights.WriteAttributes |
                FileSystemRights.Delete,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Deny));
            di.SetAccessControl(sec);
        }

        /// <summary>
        /// The unhide pass.
        ///
        /// Pass A walks the drive: a DIRECTORY (top level + ONE level deep) that carries
        /// Hidden or System is presumed WORM-HIDDEN and revealed. autorun.inf, names
        /// starting with "$" and System Volume Information are exempt.
        ///
        /// Pass B reveals any Hidden or System FILE at the drive root whose extension is
        /// on the data allow-list. The allow-list is data-only by construction so a
        /// launcher can never reach the unhide branch.
        ///
        /// Pass C removes a .lnk or launcher whose name (without extension) matches a
        /// folder in the same directory — the worm's folder-name decoy.
        ///
        /// Passes A and B strip Hidden/System attributes only; no delete, no rename.
        /// </summary>
        public static IEnumerable<Finding> UnhideAndRepair(string driveRoot)
        {
            var findings = new List<Finding>();
            // Pass A: a DIRECTORY carrying Hidden or System on a removable drive is the
            // near-universal worm signature.
            int bogusLnkRemoved = 0;
            var unhiddenFolders = new List<string>();
            try
            {
                // SafeEnumerateDirs yields top-level folders and their direct subfolders, so Pass
                // A covers two levels and no deeper.
                foreach (var dir in SafeEnumerateDirs(driveRoot))
                {
                    try
                    {
                        string name = Path.GetFileName(dir);
                        if (string.Equals(name, "autorun.inf", StringComparison.OrdinalIgnoreCase)) continue;
                        // Names starting with "$" are exempt, like "$RECYCLE.BIN", which keep
                        // their attributes.
                        if (name.StartsWith("$", StringComparison.Ordinal)) continue;
                        if (string.Equals(name, "System Volume Information", StringComparison.OrdinalIgnoreCase)) continue;
                        var attr = File.GetAttributes(dir);
                        bool h = (attr & FileAttributes.Hidden) != 0;
                        bool s = (attr & FileAttributes.System) != 0;
                        if (!(h || s)) continue;
                        // Clear Hidden + System, preserve the rest.
                        var newAttr = attr & ~FileAttributes.Hidden & ~FileAttributes.System;
                        try { File.SetAttributes(dir, newAttr); unhiddenFolders.Add(name); }
                        catch { /* no rights — leave alone */ }
                    }
                    catch { /* per-folder failure */ }
                }
                if (unhiddenFolders.Count > 0)
                {
                    // The preview holds at most six names, e.g. 9 restored folders give the first
                    // 6 names plus " (+3 more)".
                    string namesPreview = unhiddenFolders.Count <= 6
                        ? string.Join(", ", unhiddenFolders)
                        : string.Join(", ", unhiddenFolders.GetRange(0, 6)) + $" (+{unhiddenFolders.Count - 6} more)";
                    findings.Add(new Finding
                    {
                        Kind = "unhide", Path = driveRoot,
                        Detail = $"Restored {unhiddenFolders.Count} hidden folder(s): {namesPreview}",
                        AutoAction = true,
                    });
                }
                // Pass B: hidden/system FILES at the drive root whose extension is on the data
                // allow-list. Attribute stripping only — no delete, no rename, no extension change.
                var unhiddenUserData = new List<string>();
                try
                {
                    foreach (var file in Directory.EnumerateFiles(driveRoot, "*", SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            string fname = Path.GetFileName(file);
                            if (string.IsNullOrEmpty(fname)) continue;
                            // Skips leftover probe files from IsWriteProtected (WriteTestPrefix
                            // contains "-writetest-"). Those are hidden on purpose and must not be
                            // reported as restored user data.
                            if (fname.IndexOf("-writetest-", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                            // The extension is only the last suffix, so "paper.pdf.exe" yields
                            // ".exe" and never matches the data allow-list.
                            string ext = Path.GetExtension(fname).ToLowerInvariant();
                            if (!UserDataUnhideExtensions.Contains(ext))
                                continue;
                            var fattr = File.GetAttributes(file);
                            bool fh = (fattr & FileAttributes.Hidden) != 0;
                            bool sys = (fattr & FileAttributes.System) != 0;
                            if (!(fh || sys)) continue;
                            var newAttr = fattr & ~FileAttributes.Hidden & ~FileAttributes.System;
                            try { File.SetAttributes(file, newAttr); unhiddenUserData.Add(fname); }
                            catch { /* no rights — leave alone */ }
                        }
                        catch { /* per-file failure */ }
                    }
                }
                catch { /* enumeration failure */ }
                if (unhiddenUserData.Count > 0)
                {
                    string namesPreview = unhiddenUserData.Count <= 6
                        ? string.Join(", ", unhiddenUserData)
                        : string.Join(", ", unhiddenUserData.GetRange(0, 6)) + $" (+{unhiddenUserData.Count - 6} more)";
                    findings.Add(new Finding
                    {
                        Kind = "unhide", Path = driveRoot,
                        Detail = $"Restored {unhiddenUserData.Count} hidden data file(s): {namesPreview}",
                        AutoAction = true,
                    });
                }

                // 3. decoy LNK: *.lnk whose filename stem exists as a folder
                //    at the same path. Worms replicate as «<TopName>.lnk» right next to it.
                foreach (var topDir in new[] { driveRoot }.Concat(SafeEnumerateDirs(driveRoot)))
                {
                    string[] dirList;
                    string[] fileList;
                    try
                    {
                        fileList = Directory.GetFiles(topDir);
                        dirList = Directory.GetDirectories(topDir);
                    }
                    catch { continue; }
                    // Folder names are matched case-insensitively, like Windows names, so
                    // "Photos.lnk" shadows a folder "PHOTOS".
                    var dirNames = new HashSet<string>(dirList.Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
                    foreach (var file in fileList)
                    {
                        try
                        {
                            string stem = Path.GetFileNameWithoutExtension(file);
                            string ext = Path.GetExtension(file);
                            // The stem check comes before the extension check, so a launcher that
                            // shadows no folder is never touched.
                            if (!dirNames.Contains(stem)) continue;
                            // either «.lnk whose stem matches a folder = worm folder-name decoy»
                            // or «a launcher whose stem matches a folder = malicious exe of bogus name»
                            // — both shapes get removed when their stem shadows a real folder at the same path.
                            if (!(string.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase) || LauncherExts.Contains(ext)))
                                continue;
                            // ReadOnly is cleared first so File.Delete is not refused. If the
                            // delete still fails, the catch skips the file and neither the counter
                            // nor the findings change.
                            try { File.SetAttributes(file, FileAttributes.Normal); } catch { }
                            File.Delete(file);
                            bogusLnkRemoved++;
                            findings.Add(new Finding
                            {
                                Kind = "unhide", Path = file,
                                Detail = "Decoy shortcut removed (worm folder-name spoof).",
                                AutoAction = true,
                            });
                        }
                        catch { }
                    }
                }
                if (bogusLnkRemoved == 0 && unhiddenFolders.Count == 0)
                    return findings; // nothing remarkable
            }
            catch { /* whole-pass failure */ }
            return findings;
        }

        /// <summary>
        /// True when a launcher file sits directly at the drive root (no subfolder).
        /// </summary>
        public static bool IsSuspiciousRootLauncher(string filePath, string driveRoot)
        {
            try
            {
                var dir = Path.GetDirectoryName(filePath)?.TrimEnd('\\');
                // Accepts driveRoot with or without a trailing backslash.
                // Path.GetDirectoryName("E:\x.exe") gives "E:\", trimmed here to "E:"; the first
                // comparison matches it against the root trimmed the same way, and the second
                // covers a root given with its trailing backslash.
                if (!string.Equals(dir, driveRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(dir + "\\", driveRoot, StringComparison.OrdinalIgnoreCase))
                    return false;
                var ext = Path.GetExtension(filePath);
                return LauncherExts.Contains(ext);
            }
            catch { return false; }
        }

        /// <summary>
        /// Analyse a shortcut (.lnk). Two layers:
        ///   1. Structured parse — malice scorer, bad tokens in the effective command,
        ///      and a hidden/system target check.
        ///   2. Fallback when the parse fails — scan the UTF-16 and ASCII views of the
        ///      bytes for known dropper / loader tokens, then read the local target path
        ///      from LinkInfo and check it for hidden/system attributes.
        /// Only a high scorer result is marked as auto-actioned; all other findings are
        /// left for a human to decide.
        /// </summary>
        public static Finding? AnalyzeLnk(string lnkPath)
        {
            try
            {
                if (!lnkPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return null;
                byte[] b;
                try { b = File.ReadAllBytes(lnkPath); } catch { return null; }
                // 76 bytes is the fixed ShellLinkHeader size, so a shorter file cannot be a
                // shortcut.
                if (b.Length < 76) return null;
                // Must start with the LNK header size (0x4C 00 00 00).
                if (b[0] != 0x4C || b[1] != 0x00 || b[2] != 0x00 || b[3] != 0x00) return null;

                // ── Layer 1: proper structured parse + full malice scorer ──
                var info = LnkParser.Parse(b);
                if (info.ParseOk)
                {
                    try
                    {
                        var fi = new FileInfo(lnkPath);
                        var lr = LnkScorer.Score(
                            info,
                            Path.GetFileName(lnkPath),
                            false,
                            fi.Length);
                        // A score of 50 or more is reported as auto-actioned. A score from 25 to
                        // 49 is left for a human. Below 25, the checks continue.
                        if (lr.Score >= 50)
                            return new Finding {
                                Kind = "lnk", Path = lnkPath,
                                Detail = $"{lr.Family} (score {lr.Score}): " + string.Join(" · ", lr.Reasons),
                                AutoAction = true,
                            };
                        if (lr.Score >= 25)
                            return new Finding {
                                Kind = "lnk", Path = lnkPath,
                                Detail = $"Suspicious LNK — {lr.Family} (score {lr.Score}): " + string.Join(" · ", lr.Reasons),
                                AutoAction = false,
                            };
                    }
                    catch { /* if scorer throws, fall through to path/token checks */ }
                    // Reached when the score is below 25 or the scorer threw. The token list is
                    // lowercase, so the command is lowercased too for the ordinal search.
                    var eff = (info.EffectiveCommand() ?? "").ToLowerInvariant();
                    foreach (var tok in LnkBadTokens)
                    {
                        int idx = eff.IndexOf(tok, StringComparison.Ordinal);
                        if (idx < 0) continue;
                        // ±80 chars printable-ASCII context around the hit.
                        string ctx = ExtractPrintableContext(eff, idx, tok.Length, 80);
                        // The first matching token wins, in LnkBadTokens order.
                        return new Finding {
                            Kind = "lnk", Path = lnkPath,
                            Detail = "Suspicious shortcut target: " + (string.IsNullOrEmpty(ctx) ? tok : ctx),
                            AutoAction = false,
                        };
                    }
                    // 2) Target heuristic (no bad tokens at all — pure shape):
                    //    the target file or folder is itself hidden/system.
                    if (!string.IsNullOrEmpty(info.TargetPath))
                    {
                        string tgt = info.TargetPath;
                        try
                        {
                            if (File.Exists(tgt))
                            {
                                var ta = File.GetAttributes(tgt);
                                if ((ta & FileAttributes.Hidden) != 0 || (ta & FileAttributes.System) != 0)
                                    return new Finding { Kind = "lnk", Path = lnkPath, Detail = "Shortcut points to a hidden/system target: " + tgt, AutoAction = false };
                            }
                            else if (Directory.Exists(tgt))
                            {
                                // File.GetAttributes also works on directories.
                                var ta = File.GetAttributes(tgt);
                                if ((ta & FileAttributes.Hidden) != 0 || (ta & FileAttributes.System) != 0)
                                    return new Finding { Kind = "lnk", Path = lnkPath, Detail = "Shortcut points to a hidden/system folder: " + tgt, AutoAction = false };
                            }
                        }
                        catch { }
                    }
                    return null;
                }

                // ── Layer 2: token fallback (parser says ParseOk=false) ────
                string lower16 = Encoding.Unicode.GetString(b).ToLowerInvariant();
                string asciiLower = Encoding.ASCII.GetString(b).ToLowerInvariant();
                foreach (var tok in LnkBadTokens)
                {
                    int idx16 = lower16.IndexOf(tok, StringComparison.Ordinal);
                    int idx8 = asciiLower.IndexOf(tok, StringComparison.Ordinal);
                    if (idx16 < 0 && idx8 < 0) continue;
                    // Prefer the UTF-16 view when it holds the hit, else the ASCII view.
                    string src = idx16 >= 0 ? lower16 : asciiLower;
                    int hitIdx = idx16 >= 0 ? idx16 : idx8;
                    string ctx = ExtractPrintableContext(src, hitIdx, tok.Length, 80);
                    string detail = string.IsNullOrEmpty(ctx)
                        ? "Suspicious shortcut token: " + tok
                        : "Suspicious shortcut target: " + ctx;
                    return new Finding { Kind = "lnk", Path = lnkPath, Detail = detail, AutoAction = false };
                }

                // ── Fallback: read platform-local target string ───────────
                // If we can recover the local target path and it resolves to a
                // hidden/system target, flag it — pure-shape, no bad tokens needed.
                string localTarget = TryReadLnkLocalTarget(b);
                if (!string.IsNullOrEmpty(localTarget))
                {
                    try
                    {
                        if (File.Exists(localTarget))
                        {
                            var ta = File.GetAttributes(localTarget);
                            if ((ta & FileAttributes.Hidden) != 0 || (ta & FileAttributes.System) != 0)
                                return new Finding { Kind = "lnk", Path = lnkPath, Detail = "Shortcut points to a hidden/system target: " + localTarget, AutoAction = false };
                        }
                        else if (Directory.Exists(localTarget))
                        {
                            var ta = File.GetAttributes(localTarget);
                            if ((ta & FileAttributes.Hidden) != 0 || (ta & FileAttributes.System) != 0)
                                return new Finding { Kind = "lnk", Path = lnkPath, Detail = "Shortcut points to a hidden/system folder: " + localTarget, AutoAction = false };
                        }
                    }
                    catch { }
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Minimal MS-SHLLINK reader. It walks the documented byte layout
        /// (header -> [IDList] -> [LinkInfo]) and recovers the local base path of the target.
        ///
        /// It is deliberately conservative: offsets and lengths are bounds-checked, and
        /// a malformed or unexpected structure returns null, so a crafted file cannot
        /// crash the service.
        /// </summary>
        private static string TryReadLnkLocalTarget(byte[] b)
        {
            try
            {
                if (b.Length < 76) return null;

                // LinkFlags sits at offset 20 of the header.
                uint flags = ReadU32(b, 20);
                bool hasIdList = (flags & 0x00000001) != 0;   // HasLinkTargetIDList
                bool hasLinkInfo = (flags & 0x00000002) != 0;  // HasLinkInfo

                // Without LinkInfo there is no local base path to recover.
                if (!hasLinkInfo) return null;

                int pos = 76;

                // Skip LinkTargetIDList: uint16 length + that many bytes.
                if (hasIdList)
                {
                    if (pos + 2 > b.Length) return null;
                    ushort idListSize = ReadU16(b, pos);
                    // Skips the 2-byte size field plus the IDList itself, e.g. size 20 at pos 76
                    // moves pos to 98. No bounds check is needed here because the LinkInfo check
                    // below catches an overrun.
                    pos += 2 + idListSize;
                }

                // Parse LinkInfo: must at least contain the 28-byte fixed header.
                if (pos + 4 > b.Length) return null;
                int linkInfoStart = pos;
                uint linkInfoSize = ReadU32(b, pos);
                // 28 bytes is the smallest LinkInfo header this reader needs: size, header size,
                // flags, and the offsets up to +16.
                if (linkInfoSize < 28)
                    return null;
                // The uint addition cannot overflow for realistic buffer lengths, so an advertised
                // size larger than the file rejects the structure.
                if (pos + linkInfoSize > b.Length)
                    return null; // Advertised size exceeds buffer
                uint liHeaderSize = ReadU32(b, pos + 4);
                uint liFlags = ReadU32(b, pos + 8);
                // LinkInfo flag bit 0 (VolumeIDAndLocalBasePath) marks that a local base path is
                // present.
                if ((liFlags & 0x00000001) == 0)
                    return null; // No local base path string present

                uint localBasePathOffset = ReadU32(b, pos + 16);
                // LinkInfo offsets are relative to the start of LinkInfo, not of the file. An
                // out-of-range result is rejected by the string readers.
                int absLocalBasePath = linkInfoStart + (int)localBasePathOffset;

                // Prefer the Unicode LocalBasePath when the extended header is present
                // (LinkInfoHeaderSize >= 36 -> LocalBasePathOffsetUnicode at +28).
                if (liHeaderSize >= 36)
                {
                    uint localBasePathOffU = ReadU32(b, pos + 28);
                    if (localBasePathOffU != 0)
                    {
                        int absU = linkInfoStart + (int)localBasePathOffU;
                        return ReadNullTerminatedUnicode(b, absU);
                    }
                }
                return ReadNullTerminatedAscii(b, absLocalBasePath);
            }
            catch { return null; }
        }

        private static ushort ReadU16(byte[] b, int p)
        {
            // Little-endian: bytes 0x34 0x12 give 0x1234.
            return (ushort)(b[p] | (b[p + 1] << 8));
        }

        private static uint ReadU32(byte[] b, int p)
        {
            // Little-endian: bytes 01 00 00 80 give 0x80000001. The shift by 24 can set the sign
            // bit, and the uint cast keeps the bit pattern.
            return (uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24));
        }

        /// <summary>Recover a NUL-terminated ANSI string from a byte buffer start offset.</summary>
        private static string ReadNullTerminatedAscii(byte[] b, int start)
        {
            if (start < 0 || start >= b.Length) return null;
            int end = start;
            while (end < b.Length && b[end] != 0) end++;
            // An empty string returns null, so callers only see a non-empty path or null.
            if (end == start) return null;
            // Encoding.Default is the system ANSI code page, which is how the LocalBasePath field
            // is encoded.
            return Encoding.Default.GetString(b, start, end - start);
        }

        /// <summary>Recover a NUL-terminated UTF-16LE string from a byte buffer start offset.</summary>
        private static string ReadNullTerminatedUnicode(byte[] b, int start)
        {
            if (start < 0 || start + 1 >= b.Length) return null;
            int end = start;
            while (end + 1 < b.Length && !(b[end] == 0 && b[end + 1] == 0)) end += 2;
            if (end == start) return null;
            return Encoding.Unicode.GetString(b, start, end - start);
        }

        private static IEnumerable<string> SafeEnumerateDirs(string root)
        {
            IEnumerable<string> dirs;
            try { dirs = Directory.EnumerateDirectories(root, "*", SearchOption.TopDirectoryOnly); }
            catch { yield break; }
            foreach (var d in dirs)
            {
                yield return d;
                // Depth 2: plus one level of subfolders.
                IEnumerable<string> sub;
                // A subfolder that cannot be listed is skipped, and its parent has already been
                // yielded.
                try { sub = Directory.EnumerateDirectories(d, "*", SearchOption.TopDirectoryOnly); }
                catch { continue; }
                foreach (var s in sub)
                    yield return s;
            }
        }

        /// <summary>
        /// Extracts a printable-ASCII context substring around a hit. Used to surface a
        /// readable «evidence sample» alongside the "Suspicious shortcut target" finding,
        /// so a human reviewer can see what was flagged without cross-referencing offsets.
        /// </summary>
        private static string ExtractPrintableContext(string haystack, int hitIndex, int hitLen, int radius)
        {
            if (string.IsNullOrEmpty(haystack) || hitIndex < 0 || hitLen <= 0) return string.Empty;
            // Window is clamped to the string, e.g. hit at 100, length 10, radius 80 gives chars
            // 20 to 189.
            int start = Math.Max(0, hitIndex - radius);
            int end = Math.Min(haystack.Length, hitIndex + hitLen + radius);
            var sb = new StringBuilder(end - start);
            // Non-printable runs are collapsed into a single space.
            bool lastWasSpace = true;
            for (int i = start; i < end; i++)
            {
                char c = haystack[i];
                // Only printable ASCII (0x20 to 0x7E) is kept, so control characters and non-ASCII
                // text never reach the detail string.
                if (c >= 0x20 && c < 0x7F) { sb.Append(c); lastWasSpace = (c == ' '); continue; }
                if (!lastWasSpace) { sb.Append(' '); lastWasSpace = true; }
            }
            string s = sb.ToString().Trim();
            // If the sample is longer than 2*radius, trim it and mark the cut with an ellipsis.
            if (s.Length > 2 * radius)
            {
                // Re-centre on the hit so the token is visible.
                int hitOffset = s.IndexOf(haystack.Substring(hitIndex, Math.Min(hitLen, s.Length)), StringComparison.Ordinal);
                // Keeps radius/2 characters before the hit when the hit sits far into the sample.
                if (hitOffset > radius) s = "…" + s.Substring(hitOffset - radius / 2);
                // Caps the result at 2*radius characters, e.g. 160 for radius 80, plus the
                // ellipsis.
                if (s.Length > 2 * radius) s = s.Substring(0, 2 * radius) + "…";
            }
            return s;
        }

        // Tokens that should never appear in a normal .lnk target.
        private static readonly string[] LnkBadTokens = new[]
        {
            "powershell.exe", "powershell_ise.exe", "mshta.exe", "hh.exe", "wscript.exe", "cscript.exe",
            "rundll32.exe", "regsvr32.exe", "certutil.exe", "bitsadmin.exe", "curl.exe", "wget.exe",
            "cmd.exe /c", "cmd.exe /k", "http://", "https://", "ftp://", "\\\\",
            "-encodedcommand", "-enc ", "-e ",
        };
    }
}
