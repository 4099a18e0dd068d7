using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace BrateLin.Service
{
    // After a block: removes the ransom notes the attack dropped and counts the files that are
    // still encrypted, across the user folders and the data roots.
    public static class RansomCleanup
    {
        private const int MaxFiles = 50_000;                 // walk budget per call
        private const int MaxEntropySamples = 5_000;
        private const long MaxNoteBytes = 64 * 1024;
        private static readonly TimeSpan NoteAge = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan EncryptedAge = TimeSpan.FromHours(1);

        // Ransom-note names: instructions to decrypt / recover / pay.
        private static readonly Regex NoteName = new Regex(
            @"(decrypt|ransom|recover|restore|unlock|encrypted|read_?me|read-me|how[_\- ]?to|instruction|!!!)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly HashSet<string> NoteExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".html", ".htm", ".hta", ".url", ".rtf",
        };

        // Deletes recent small files with a ransom-note name. A note counts only when the same
        // name was dropped in at least 3 folders (attacks leave one in every folder they hit),
        // so a single user file called readme.txt is never touched.
        public static int RemoveNotes(Action<string> log)
        {
            log = log ?? (_ => { });
            var now = DateTime.UtcNow;
            var byName = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in Walk())
            {
                try
                {
                    string name = Path.GetFileName(f);
                    if (!NoteExt.Contains(Path.GetExtension(name)) || !NoteName.IsMatch(name)) continue;
                    var fi = new FileInfo(f);
                    if (fi.Length > MaxNoteBytes || now - fi.CreationTimeUtc > NoteAge) continue;
                    List<string> l;
                    if (!byName.TryGetValue(name, out l)) { l = new List<string>(); byName[name] = l; }
                    l.Add(f);
                }
                catch { }
            }
            int removed = 0;
            foreach (var kv in byName)
            {
                var dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in kv.Value) { try { dirs.Add(Path.GetDirectoryName(p)); } catch { } }
                if (dirs.Count < 3) continue;
                foreach (var p in kv.Value)
                {
                    try
                    {
                        File.SetAttributes(p, FileAttributes.Normal);
                        File.Delete(p);
                        removed++;
                    }
                    catch { }
                }
                log(string.Format("[ransom-guard] removed ransom note '{0}' from {1} folder(s)", kv.Key, dirs.Count));
            }
            return removed;
        }

        // Files changed in the last hour that still look encrypted: a document/media name with
        // encrypted-looking content, or an extra extension appended to such a name.
        public static int CountEncrypted(Action<string> log)
        {
            log = log ?? (_ => { });
            var now = DateTime.UtcNow;
            int count = 0, sampled = 0;
            foreach (var f in Walk())
            {
                try
                {
                    var fi = new FileInfo(f);
                    if (now - fi.LastWriteTimeUtc > EncryptedAge) continue;
                    if (!RollbackCache.IsEligible(f))
                    {
                        // report.docx.locked
                        if (RollbackCache.IsEligible(Path.GetFileNameWithoutExtension(f))) count++;
                        continue;
                    }
                    if (RansomBehavior.IsHighEntropyByNature(f) || sampled >= MaxEntropySamples) continue;
                    sampled++;
                    if (RansomBehavior.SampleEntropy(f) >= 7.3) count++;
                }
                catch { }
            }
            log(string.Format("[ransom-guard] encrypted files left: {0}", count));
            return count;
        }

        private static IEnumerable<string> Roots()
        {
            foreach (var home in UserProfiles.Roots())
                if (!string.IsNullOrEmpty(home))
                    foreach (var sub in new[] { "Documents", "Desktop", "Pictures", "Videos", "Music", "Downloads", "OneDrive" })
                        yield return Path.Combine(home, sub);
            foreach (var r in RansomDataRoots.ExtraRoots()) yield return r;
        }

        // Bounded walk without following junctions/symlinks.
        private static IEnumerable<string> Walk()
        {
            int n = 0;
            var stack = new Stack<string>();
            foreach (var r in Roots()) if (Directory.Exists(r)) stack.Push(r);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                string[] files = null, subs = null;
                try { files = Directory.GetFiles(dir); } catch { }
                if (files != null)
                    foreach (var f in files)
                    {
                        if (++n > MaxFiles) yield break;
                        yield return f;
                    }
                try { subs = Directory.GetDirectories(dir); } catch { }
                if (subs != null)
                    foreach (var s in subs)
                    {
                        try { if ((File.GetAttributes(s) & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }
                        stack.Push(s);
                    }
            }
        }
    }
}
