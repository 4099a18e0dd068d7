using System;
using System.Collections.Generic;
using System.IO;

namespace BrateLin.Service
{
    /// <summary>
    /// The Ransom Vault's file categories: each one a display name and the extensions (no dot)
    /// it protects. The last entry, "Everything else", holds "*" and catches every extension
    /// no other category claims. Settings keep the enabled ones as a name CSV.
    /// </summary>
    public static class VaultCategories
    {
        public sealed class Category
        {
            public readonly string Name;
            public readonly string[] Extensions;

            public Category(string name, params string[] extensions)
            {
                Name = name;
                Extensions = extensions;
            }
        }

        internal const string Other = "Everything else";

        public static readonly Category[] All =
        {
            new Category("Financial", "qbw", "qbb", "qbm", "qba", "qbx", "qdf", "qfx", "qif", "ofx", "iif", "mny", "tax", "tsf", "900"),
            new Category("Documents", "doc", "docx", "docm", "dot", "dotx", "rtf", "odt", "ott", "txt", "pdf", "xls", "xlsx", "xlsm", "xlsb",
                                      "ods", "csv", "ppt", "pptx", "pptm", "odp", "pages", "numbers", "key", "md", "epub", "wpd", "wps",
                                      "one", "vsd", "vsdx", "xps"),
            new Category("Email", "pst", "ost", "eml", "msg", "mbox", "emlx", "dbx", "nsf"),
            new Category("Artwork", "psd", "ai", "indd", "eps", "svg", "cdr", "afdesign", "afphoto", "sketch", "xcf", "kra", "dwg", "dxf",
                                    "skp", "blend"),
            new Category("Photos", "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "heic", "heif", "webp", "raw", "cr2", "cr3", "nef",
                                   "arw", "dng", "orf", "rw2"),
            new Category("Music", "mp3", "wav", "flac", "m4a", "aac", "ogg", "wma", "aiff"),
            new Category("Videos", "mp4", "mov", "avi", "mkv", "wmv", "m4v", "mpg", "mpeg", "3gp", "webm"),
            new Category("Databases", "mdb", "accdb", "db", "sqlite", "sqlite3", "sql", "dbf"),
            new Category("Archives", "zip", "7z", "rar", "tar", "gz", "tgz", "bz2"),
            new Category(Other, "*"),
        };

        // extension -> first category that lists it (the catch-all "*" is not indexed).
        private static readonly Dictionary<string, string> ByExt = BuildIndex();

        private static Dictionary<string, string> BuildIndex()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in All)
                foreach (var e in c.Extensions)
                    if (e != "*" && !map.ContainsKey(e)) map[e] = c.Name;
            return map;
        }

        /// <summary>
        /// The category a file belongs to, by extension; "Everything else" when no category
        /// lists it (never null).
        /// </summary>
        public static string CategoryFor(string path)
        {
            string ext = "";
            try { ext = (Path.GetExtension(path ?? "") ?? "").TrimStart('.'); } catch { }
            string cat;
            return ext.Length > 0 && ByExt.TryGetValue(ext, out cat) ? cat : Other;
        }

        /// <summary>
        /// True when the name ends in a known ransomware extension (a copy already encrypted by
        /// an attack, worthless as a backup). Uses the same ruleset as the extension-flip detector.
        /// </summary>
        public static bool LooksEncrypted(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                string ext = Path.GetExtension(path);
                return !string.IsNullOrEmpty(ext) && ExtensionFlipWatcher.BadExtensions.ContainsKey(ext);
            }
            catch { return false; }
        }
    }
}
