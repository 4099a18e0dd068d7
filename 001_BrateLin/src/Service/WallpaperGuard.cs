/*
 * Snapshots each loaded user-account hive's wallpaper and later restores it. Snapshot walks
 * HKEY_USERS and skips entries without an existing image file or with a path the drop-directory
 * heuristic flags. For each remaining user it copies the image into the data directory as
 * <sid><ext> and writes <sid>.json holding the path, style, tile and copy location. Revert reads
 * those JSON files back. It recreates a deleted image from its copy and rewrites that SID's
 * Desktop registry values. It only changes the registry and does not broadcast a wallpaper change
 * itself. The JSON is built by J and read by Field, so their escaping must stay in step.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Json;
using Microsoft.Win32;

namespace BrateLin.Service
{
    /// <summary>
    /// Ransomware wallpaper rollback. Windows stores the wallpaper path under
    /// HKCU\Control Panel\Desktop per user, so we snapshot every logged-on
    /// user's wallpaper (path, style and a copy of the image) and can later
    /// point all recorded users back at it.
    /// </summary>
    public static class WallpaperGuard
    {
        /// <summary>
        /// Any exception while resolving the settings data directory yields null, and both public
        /// methods then do nothing.
        /// </summary>
        private static string Dir()
        {
            try { return Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "wallpaper"); } catch { return null; }
        }

        /// <summary>Record every user's current wallpaper (path+style+copy).</summary>
        public static void Snapshot(Action<string> log)
        {
            string dir = Dir(); if (dir == null) return;
            // A failure here is not reported; the per-user writes below then fail inside their own
            // try and that user is skipped.
            try { Directory.CreateDirectory(dir); } catch { }
            try
            {
                foreach (string sid in Registry.Users.GetSubKeyNames())
                {
                    if (sid == null) continue;
                    // The S-1-5-21- prefix keeps user-account hives and drops well-known ones such
                    // as S-1-5-18 and .DEFAULT; the _Classes suffix marks a user's class hive,
                    // which has no Desktop key.
                    if (!sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)) continue;
                    if (sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        using (RegistryKey k = Registry.Users.OpenSubKey(sid + @"\Control Panel\Desktop"))
                        {
                            if (k == null) continue;
                            string wall = k.GetValue("Wallpaper") as string;
                            if (string.IsNullOrWhiteSpace(wall)) continue;
                            // NEVER snapshot a wallpaper that is already a
                            // ransom artefact — that would make the guard
                            // "restore" the attack image after cleanup.
                            if (LooksLikeRansomWallpaper(wall)) continue;
                            if (!File.Exists(wall)) continue;
                            // A value stored as a non-string type becomes "", and Revert leaves
                            // empty style or tile values untouched.
                            string style = k.GetValue("WallpaperStyle") as string ?? "";
                            string tile = k.GetValue("TileWallpaper") as string ?? "";
                            string ext = Path.GetExtension(wall);
                            // "sky.jpeg" keeps ".jpeg" (5 chars), while a missing extension or one
                            // like ".backup" (7 chars) becomes ".img", so the copy is named like
                            // "S-1-5-21-…-1001.jpeg".
                            if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ".img";
                            string copy = Path.Combine(dir, sid + ext);
                            // An empty saved path tells Revert there is no copy, so it can still
                            // reset the registry but cannot recreate a deleted image.
                            try { File.Copy(wall, copy, true); } catch { copy = ""; }
                            string json = "{\"wallpaper\":" + J(wall) + ",\"style\":" + J(style)
                                        + ",\"tile\":" + J(tile) + ",\"saved\":" + J(copy) + "}";
                            // One file per SID, overwritten on each snapshot, so only the latest
                            // wallpaper that passed the checks is kept; Revert recovers the SID
                            // from this file name.
                            File.WriteAllText(Path.Combine(dir, sid + ".json"), json);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception e) { if (log != null) log("[wallpaper] snapshot failed: " + e.Message); }
        }

        /// <summary>Put every recorded user's wallpaper back. Returns true if any was reverted.</summary>
        public static bool Revert(Action<string> log)
        {
            string dir = Dir(); if (dir == null || !Directory.Exists(dir)) return false;
            bool any = false;
            try
            {
                foreach (string js in Directory.GetFiles(dir, "*.json"))
                {
                    try
                    {
                        string sid = Path.GetFileNameWithoutExtension(js);
                        string body = File.ReadAllText(js);
                        string wall = Field(body, "wallpaper");
                        string style = Field(body, "style");
                        string tile = Field(body, "tile");
                        string saved = Field(body, "saved");
                        if (string.IsNullOrEmpty(wall)) continue;
                        // If the original file was deleted by the attack, put
                        // the saved copy back so the path exists again.
                        if (!File.Exists(wall) && !string.IsNullOrEmpty(saved) && File.Exists(saved))
                        {
                            try
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(wall));
                                File.Copy(saved, wall, true);
                            }
                            catch { }
                        }
                        // Opened writable; a user whose hive is not loaded now gets null here and
                        // is skipped without counting toward the result.
                        using (RegistryKey k = Registry.Users.OpenSubKey(sid + @"\Control Panel\Desktop", true))
                        {
                            if (k == null) continue;
                            k.SetValue("Wallpaper", wall, RegistryValueKind.String);
                            if (!string.IsNullOrEmpty(style)) k.SetValue("WallpaperStyle", style, RegistryValueKind.String);
                            if (!string.IsNullOrEmpty(tile)) k.SetValue("TileWallpaper", tile, RegistryValueKind.String);
                            // Only a registry write counts as a revert; restoring the image file
                            // alone does not set this.
                            any = true;
                        }
                    }
                    catch { }
                }
                if (any && log != null) log("[wallpaper] reverted wallpaper registry for affected users (tray applies the refresh)");
            }
            catch (Exception e) { if (log != null) log("[wallpaper] revert failed: " + e.Message); }
            return any;
        }

        /// <summary>Heuristic: is this wallpaper path inside a directory only an attack/temp drop would use?</summary>
        private static bool LooksLikeRansomWallpaper(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string p = path.ToLowerInvariant();
            string[] bad = { @"\temp\", @"\appdata\local\temp\", @"\downloads\", "programdata", @"\windows\temp\", @"\public\" };
            foreach (string b in bad) if (p.Contains(b)) return true;
            return false;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so C:\a"b becomes "C:\\a\"b"; Field
        /// reverses the two steps.
        /// </summary>
        private static string J(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
        private static string Field(string json, string key)
        {
            try
            {
                // Captures the quoted value after the key, allowing backslash-escaped characters
                // inside. For example, "wallpaper":"C:\\w.jpg" yields C:\w.jpg. A missing key or
                // any exception yields "".
                Match m = Regex.Match(json ?? "", "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                return m.Success ? m.Groups[1].Value.Replace("\\\\", "\\").Replace("\\\"", "\"") : "";
            }
            catch { return ""; }
        }
    }
}
