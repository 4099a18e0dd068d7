/*
 * Captures a user's desktop appearance from their loaded registry hive into a folder, then writes
 * it back onto another account's loaded hive. Write reads the allowlisted values under
 * HKEY_USERS\{sid}, serializes them to personalization.json and copies the wallpaper file beside
 * it as wallpaper.{ext}. Restore finds the target SID by matching the profile path in ProfileList.
 * It then copies the staged image into the target's Themes folder and writes back only rows that
 * are still in the allowlist, pointing Wallpaper at the new copy. The shared Allow table, the JSON
 * file name and the wallpaper.* naming tie the two halves together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using JavaScriptSerializer = System.Web.Script.Serialization.JavaScriptSerializer;

namespace BrateLin.Service.BackupMigrate
{
    /// <summary>
    /// Moves the user's DESKTOP look: wallpaper path, wallpaper style flags, the light/dark theme, transparency and
    /// the accent colours. These are read from HKEY_USERS\{sid} under Control Panel\Desktop, Themes\Personalize and DWM.
    /// The wallpaper file is copied INTO the archive (wallpaper.*), so it survives whatever happens to the absolute
    /// path it lived at. The restore points Wallpaper at a copy of that staged image in the target profile.
    /// </summary>
    public static class PersonalizationBackup
    {
        /// <summary>
        /// One serializer is shared by both directions. A JSON array of objects deserialized as
        /// object[] comes back as Dictionary&lt;string, object&gt; elements, which Restore relies
        /// on.
        /// </summary>
        private static readonly JavaScriptSerializer J = new JavaScriptSerializer();

        // the values that decide how the desktop looks; nothing outside this list is captured or restored
        private static readonly Tuple<string, string, string>[] Allow = new[]
        {
            Tuple.Create(@"Control Panel\Desktop", "Wallpaper", "sz"),
            Tuple.Create(@"Control Panel\Desktop", "WallpaperStyle", "sz"),
            Tuple.Create(@"Control Panel\Desktop", "TileWallpaper", "sz"),
            Tuple.Create(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "AppsUseLightTheme", "dword"),
            Tuple.Create(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "SystemUsesLightTheme", "dword"),
            Tuple.Create(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "ColorPrevalence", "dword"),
            Tuple.Create(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", "dword"),
            Tuple.Create(@"Software\Microsoft\Windows\DWM", "ColorizationColor", "dword"),
            Tuple.Create(@"Software\Microsoft\Windows\DWM", "AccentColor", "dword"),
            Tuple.Create(@"Software\Microsoft\Windows\DWM", "ColorizationAfterglow", "dword"),
        };

        // ---- capture: the source account's personalization + the image itself -------------------------
        public static int Write(string outRoot, string sid, Action<string> log)
        {
            // Any unexpected failure is logged and reported as zero artifacts written.
            try
            {
                // An empty SID returns 0 before the output directory is created.
                if (string.IsNullOrEmpty(sid)) return 0;
                Directory.CreateDirectory(outRoot);

                var rows = new List<object>();
                string wallpaperPath = null;

                foreach (var spec in Allow)
                {
                    try
                    {
                        // If the SID's hive is not loaded, every OpenSubKey returns null. All
                        // values are then skipped and no JSON file is written.
                        using (var k = Registry.Users.OpenSubKey(sid + "\\" + spec.Item1))
                        {
                            if (k == null) continue;
                            object val = k.GetValue(spec.Item2);
                            if (val == null) continue;

                            // DWORDs are widened to Int64 for JSON and keep their sign. For
                            // example, 0xFF0078D7 reads as -16746281 and Restore's (int) cast
                            // returns it to the same bits.
                            if (spec.Item3 == "dword")
                                rows.Add(new Dictionary<string, object> {
                                    { "sub", spec.Item1 }, { "name", spec.Item2 }, { "kind", "dword" },
                                    { "val", Convert.ToInt64(val) } });
                            else
                            {
                                string s = val.ToString();
                                rows.Add(new Dictionary<string, object> {
                                    { "sub", spec.Item1 }, { "name", spec.Item2 }, { "kind", "sz" }, { "val", s } });
                                // The captured path is kept so the image file itself can be copied
                                // below.
                                if (spec.Item2 == "Wallpaper") wallpaperPath = s;
                            }
                        }
                    }
                    catch { /* one unreadable value does not sink the rest */ }
                }

                // n counts artifacts: 0, 1 or 2. With values captured but no wallpaper file on
                // disk, it returns 1.
                int n = 0;
                if (rows.Count > 0)
                {
                    // The JSON file is written only when at least one value was read. Without it,
                    // Restore returns false even if an image was staged.
                    File.WriteAllText(Path.Combine(outRoot, "personalization.json"), J.Serialize(rows));
                    n++;
                }

                // the image itself - without it the restore can only dangle wherever it was
                if (!string.IsNullOrEmpty(wallpaperPath) && File.Exists(wallpaperPath))
                {
                    string ext = Path.GetExtension(wallpaperPath);
                    // A missing extension, or one longer than five characters including the dot
                    // (".backup"), becomes ".img". ".jpeg" is kept. Restore finds the file through
                    // the "wallpaper.*" pattern whatever the suffix is.
                    if (string.IsNullOrEmpty(ext) || ext.Length > 5) ext = ".img";
                    // A failed copy is swallowed and does not increment n. Overwrite lets a rerun
                    // into the same folder replace the image.
                    try { File.Copy(wallpaperPath, Path.Combine(outRoot, "wallpaper" + ext), overwrite: true); n++; }
                    catch { }
                }

                if (log != null)
                    log("[bmig] personalization captured for " + sid + " (" + rows.Count + " values" + (wallpaperPath != null ? " + wallpaper" : "") + ")");
                return n;
            }
            catch (Exception ex)
            {
                if (log != null) log("[bmig] personalization backup failed: " + ex.Message);
                return 0;
            }
        }

        // Writes the staged personalization onto the LOADED target hive. True when the wallpaper was re-pointed.
        public static bool Restore(string inRoot, string targetProfile, Action<string> log)
        {
            try
            {
                string f = Path.Combine(inRoot, "personalization.json");
                if (!File.Exists(f)) return false;

                // The SID comes from ProfileList by comparing profile paths, not from the captured
                // data. The source SID is never reused.
                string sid = SidForProfile(targetProfile);
                if (string.IsNullOrEmpty(sid))
                {
                    if (log != null) log("[bmig] personalization restore: no SID for " + targetProfile);
                    return false;
                }
                // This check runs before any file is copied or value written, so an unloaded
                // target hive leaves the target unchanged.
                using (var probe = Registry.Users.OpenSubKey(sid))
                    if (probe == null)
                    {
                        if (log != null) log("[bmig] personalization restore: hive not loaded for " + sid + " (log in as that user, then restore)");
                        return false;
                    }

                // re-home the wallpaper into the TARGET's own Themes folder, so the path resolves there
                // regardless of where the source user kept it
                string stagedImage = FindWallpaperImage(inRoot);
                string newWallpaper = null;
                if (stagedImage != null)
                {
                    try
                    {
                        string dir = Path.Combine(targetProfile, @"AppData\Roaming\Microsoft\Windows\Themes");
                        Directory.CreateDirectory(dir);
                        // The image gets a fixed name plus the staged extension, so repeated
                        // restores overwrite the same file.
                        newWallpaper = Path.Combine(dir, "misatro-wallpaper" + Path.GetExtension(stagedImage));
                        File.Copy(stagedImage, newWallpaper, overwrite: true);
                    }
                    catch { }
                }

                // A JSON null yields an empty array, and the loop then writes nothing.
                var rows = J.Deserialize<object[]>(File.ReadAllText(f)) ?? new object[0];
                bool pointed = false;
                foreach (var o in rows)
                {
                    var m = o as Dictionary<string, object>;
                    if (m == null) continue;
                    string sub = Str(m, "sub"), name = Str(m, "name"), kind = Str(m, "kind");
                    // Rows are checked again against Allow, so an edited JSON file cannot add
                    // other keys or values.
                    if (!IsAllowed(sub, name)) continue;            // never write what was not asked for
                    try
                    {
                        using (var k = Registry.Users.CreateSubKey(sid + "\\" + sub))
                        {
                            if (k == null) continue;
                            if (kind == "dword")
                                k.SetValue(name, (int)Convert.ToInt64(m["val"]), RegistryValueKind.DWord);
                            else
                            {
                                string v = m["val"] == null ? "" : m["val"].ToString();
                                // Only Wallpaper is substituted, and only when an image was
                                // staged. All other strings are written exactly as captured.
                                if (name == "Wallpaper" && newWallpaper != null) { v = newWallpaper; pointed = true; }
                                k.SetValue(name, v, RegistryValueKind.String);
                            }
                        }
                    }
                    catch { }
                }
                if (log != null) log("[bmig] personalization restored to " + sid + (pointed ? " (wallpaper re-pointed)" : ""));
                // The result means "wallpaper re-pointed", not "values written". A successful
                // restore with no staged image returns false.
                return pointed;
            }
            catch (Exception ex)
            {
                if (log != null) log("[bmig] personalization restore failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Linear, case-insensitive match on both key path and value name against the ten Allow
        /// entries.
        /// </summary>
        private static bool IsAllowed(string sub, string name)
        {
            foreach (var spec in Allow)
                if (string.Equals(spec.Item1, sub, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(spec.Item2, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// If the folder holds several wallpaper.* files, whichever GetFiles lists first is used. A
        /// missing folder yields null.
        /// </summary>
        private static string FindWallpaperImage(string dir)
        {
            try
            {
                foreach (var p in Directory.GetFiles(dir, "wallpaper.*")) return p;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A missing key or a null value both become "". For kind, "" falls through to the string
        /// branch.
        /// </summary>
        private static string Str(Dictionary<string, object> m, string k)
        {
            object v; return m.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }

        private static string SidForProfile(string profile)
        {
            try
            {
                using (var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var pl = lm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                {
                    if (pl == null) return null;
                    foreach (string sid in pl.GetSubKeyNames())
                    {
                        if (!sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)) continue;
                        try
                        {
                            using (var k = pl.OpenSubKey(sid))
                            {
                                string img = k?.GetValue("ProfileImagePath") as string;
                                if (string.IsNullOrEmpty(img)) continue;
                                try { img = Environment.ExpandEnvironmentVariables(img); } catch { }
                                if (string.Equals(img.TrimEnd('\\'), (profile ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                                    return sid;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            // Returns null when no entry matches or ProfileList cannot be read.
            return null;
        }
    }
}
