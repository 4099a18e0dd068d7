/*
 * Takes a control-plane policy document as raw text and copies each recognised key onto the local
 * settings objects. Apply loads BrateLinSettings, overwrites only the fields whose keys parse, and
 * saves. It loads, updates and saves RdpProtectionConfig separately when any rdp_ key is present.
 * It also maintains marker files under the common application data folder: a USB DLP managed flag,
 * and, through MapWebGuard, a web guard config.json, list files, enabled.flag and reload.flag.
 * Values are found by plain string search in the Try helpers, so each key matches its first quoted
 * occurrence anywhere in the text.
 */
using System;
using System.IO;
using System.Text;
using BrateLin.Engine;

namespace BrateLin.Service
{
    // Cloud-managed EDR policy: the control-plane pushes a document
    // (`{ scan_cache_enabled, weekly_sweep, amsi_enabled, process_guard,
    // rt_max_mb, … }`); we apply the known keys onto the same settings store
    // the local GUI edits (BrateLinSettings.Load() / Save()). Unknown keys are
    // ignored — the schema is additive.
    internal static class EdrPolicy
    {
        /// <summary>
        /// Returns how many policy keys were applied, plus one when the web guard block was
        /// written; log receives progress and error lines.
        /// </summary>
        public static int Apply(string doc, Action<string> log)
        {
            // A null or empty document returns 0 before anything is loaded, so no settings or flag
            // files are touched.
            if (string.IsNullOrEmpty(doc)) return 0;
            int applied = 0;
            try
            {
                // Loading first and saving later means every key absent from the document keeps
                // its stored value; only keys that parse overwrite a field.
                BrateLinSettings s = BrateLinSettings.Load();
                bool b; int i; string str;
                // Each pair below follows one pattern: if the helper finds and parses the key, the
                // field is overwritten and counted; a missing key or an unparsable value leaves
                // the field as it was.
                if (TryBool(doc, "realtime_enabled", out b)) { s.RealtimeEnabled = b; applied++; }
                if (TryStr(doc, "rt_action", out str)) { s.RealtimeAction = str; applied++; }
                if (TryInt(doc, "rt_max_mb", out i)) { s.RealtimeMaxMB = i; applied++; }
                if (TryStr(doc, "od_action", out str)) { s.OnDemandAction = str; applied++; }
                if (TryBool(doc, "scan_cache_enabled", out b)) { s.ScanCacheEnabled = b; applied++; }
                if (TryBool(doc, "weekly_sweep", out b)) { s.WeeklyRootSweepEnabled = b; applied++; }
                if (TryBool(doc, "amsi_enabled", out b)) { s.AmsiEnabled = b; applied++; }
                if (TryBool(doc, "process_guard", out b)) { s.ProcessGuard = b; applied++; }

                // USB device protection.
                if (TryBool(doc, "usb_protection_enabled", out b)) { s.UsbProtectionEnabled = b; applied++; }
                if (TryBool(doc, "usb_auto_scan_on_insertion", out b)) { s.UsbAutoScanOnInsertion = b; applied++; }
                if (TryBool(doc, "usb_remediation_enabled", out b)) { s.UsbRemediationEnabled = b; applied++; }

                // USB DLP policy (allow / read-only / block, per-device).
                int dlpN = 0;
                if (TryBool(doc, "usb_dlp_enabled", out b)) { s.UsbDlpEnabled = b; dlpN++; }
                if (TryBool(doc, "usb_dlp_super_lock", out b)) { s.UsbDlpSuperLock = b; dlpN++; }
                if (TryStr(doc, "usb_dlp_default_mode", out str))
                {
                    // Only the exact lowercase values readonly and block survive; anything else,
                    // including Block or an empty string, is stored as allow.
                    s.UsbDlpDefaultMode = (str == "readonly" || str == "block") ? str : "allow";
                    dlpN++;
                }
                if (TryBool(doc, "usb_dlp_block_execute", out b)) { s.UsbDlpBlockExecute = b; dlpN++; }
                if (TryBool(doc, "usb_dlp_block_autorun", out b)) { s.UsbDlpBlockAutorun = b; dlpN++; }
                string[] arr;
                // The array form is tried first; the string form is used only when the value is
                // not an array.
                if (TryStrArray(doc, "usb_dlp_device_policy", out arr))
                {
                    s.UsbDlpDevicePolicy = new System.Collections.Generic.List<string>(arr);
                    dlpN++;
                }
                else if (TryStr(doc, "usb_dlp_device_policy", out str)
                         && !string.IsNullOrWhiteSpace(str))
                {
                    // The comma-split entries are not trimmed, so "a, b" becomes the entries "a"
                    // and " b"; a blank string is skipped and the existing list stays.
                    s.UsbDlpDevicePolicy = new System.Collections.Generic.List<string>(
                        str.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                    dlpN++;
                }

                // Managed flag (local file). Written while the policy marks
                // USB DLP as managed, removed otherwise.
                try
                {
                    // Both this flag and the web guard files live under the EAgent folder in the
                    // common application data directory.
                    string flag = Path.Combine(Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "EAgent"), "usb-dlp-managed.flag");
                    bool dlpManaged;
                    // The flag is deleted when usb_dlp_managed is missing, false or not a boolean,
                    // so every push that lacks the key clears the managed state.
                    if (TryBool(doc, "usb_dlp_managed", out dlpManaged) && dlpManaged)
                        File.WriteAllText(flag, DateTime.UtcNow.ToString("o"));
                    else if (File.Exists(flag)) File.Delete(flag);
                }
                catch {}

                // Example: a document with only usb_dlp_enabled true and usb_dlp_default_mode
                // "block" gives dlpN 2, adds 2 to applied and logs enabled=True, default=block.
                if (dlpN > 0)
                {
                    applied += dlpN;
                    log("[edr] usb-dlp policy applied (" + dlpN + " key(s); enabled=" +
                        s.UsbDlpEnabled + ", default=" + s.UsbDlpDefaultMode +
                        ", devices=" + (s.UsbDlpDevicePolicy?.Count ?? 0) + ")");
                }

                // Ransomware guard.
                if (TryBool(doc, "ransom_guard_enabled", out b)) { s.RansomGuardEnabled = b; applied++; }
                if (TryStr(doc, "ransom_guard_sensitivity", out str)) { s.RansomGuardSensitivity = str; applied++; }
                if (TryStr(doc, "ransom_guard_mode", out str)) { s.RansomGuardMode = str; applied++; }

                // File-backup vault: controls + destination/encryption/exclusions.
                if (TryBool(doc, "ransom_vault_enabled", out b)) { s.RansomVaultEnabled = b; applied++; }
                if (TryInt(doc, "ransom_vault_interval_hours", out i)) { s.RansomVaultIntervalHours = i; applied++; }
                if (TryStr(doc, "ransom_vault_time", out str)) { s.RansomVaultTime = str; applied++; }
                if (TryInt(doc, "ransom_vault_day", out i)) { s.RansomVaultDay = i; applied++; }
                if (TryInt(doc, "ransom_vault_quota_gb", out i)) { s.RansomVaultQuotaGB = i; applied++; }
                // The location and exclusion strings are trimmed before storing; the ?? guard only
                // matters if TryStr returned a null value.
                if (TryStr(doc, "ransom_vault_location", out str)) { s.RansomVaultLocation = (str ?? "").Trim(); applied++; }
                if (TryBool(doc, "ransom_vault_encrypt", out b)) { s.RansomVaultEncrypt = b; applied++; }
                if (TryStr(doc, "ransom_vault_exclude_paths", out str)) { s.RansomVaultExcludePaths = (str ?? "").Trim(); applied++; }
                // Unlike the other integer keys, a zero or negative maximum file size is ignored
                // and the stored value is kept.
                if (TryInt(doc, "ransom_vault_max_file_mb", out i) && i > 0) { s.RansomVaultMaxFileMB = i; applied++; }

                // IP reputation (cloud blocklist enforcement).
                if (TryBool(doc, "ipreputation_enabled", out b)) { s.IpReputationEnabled = b; applied++; }
                if (TryBool(doc, "ipreputation_strict", out b)) { s.IpReputationStrict = b; applied++; }
                if (TryBool(doc, "ipreputation_enforce_cloud", out b)) { s.IpReputationEnforceCloud = b; applied++; }
                if (TryBool(doc, "kill_malicious_process", out b)) { s.KillMaliciousProcess = b; applied++; }

                // Web protection — category filter.
                if (TryBool(doc, "webprotect_enabled", out b)) { s.WebProtectEnabled = b; applied++; }
                if (TryBool(doc, "web_category_filter", out b)) { s.WebCategoryFilterEnabled = b; applied++; }
                // Both forms go through SanitizeCatCsv: the array is joined with commas first, so
                // ["3","7"] and "3,7" store the same "3,7".
                if (TryStrArray(doc, "web_blocked_categories", out arr))
                { s.WebBlockedCategories = SanitizeCatCsv(string.Join(",", arr)); applied++; }
                else if (TryStr(doc, "web_blocked_categories", out str))
                { s.WebBlockedCategories = SanitizeCatCsv(str); applied++; }

                // Custom UI admin password (GUI unlock secret).
                if (TryStr(doc, "ui_admin_password", out str) && !string.IsNullOrEmpty(str))
                { s.UiAdminPassword = str; applied++; }

                // RDP brute-force protection (separate config from BrateLinSettings).
                RdpProtectionConfig rp = RdpProtectionConfig.Load();
                // The RDP settings live in their own store and are saved on their own; their keys
                // are counted in rpN for the same reasons as dlpN.
                int rpN = 0;
                if (TryBool(doc, "rdp_enabled", out b)) { rp.Enabled = b; rpN++; }
                // Any mode other than the exact string alert is stored as enforce.
                if (TryStr(doc, "rdp_mode", out str)) { rp.Mode = (str == "alert") ? "alert" : "enforce"; rpN++; }
                if (TryInt(doc, "rdp_fail_threshold", out i)) { rp.FailureThreshold = i; rpN++; }
                if (TryInt(doc, "rdp_window_minutes", out i)) { rp.WindowMinutes = i; rpN++; }
                if (TryInt(doc, "rdp_day_threshold", out i)) { rp.DayThreshold = i; rpN++; }
                if (TryBool(doc, "rdp_lan_whitelist", out b)) { rp.LanWhitelist = b; rpN++; }
                if (TryBool(doc, "rdp_block_anonymous", out b)) { rp.BlockAnonymousLogons = b; rpN++; }
                if (TryBool(doc, "rdp_threatfeed", out b)) { rp.ThreatFeedAutoBan = b; rpN++; }
                // Unlike usb_dlp_device_policy, these lists are read only in array form; a plain
                // string value leaves them unchanged.
                if (TryStrArray(doc, "rdp_ip_blocklist", out arr)) { rp.ManualBlockIps = arr; rpN++; }
                if (TryStrArray(doc, "rdp_ip_allowlist", out arr)) { rp.TrustedIps = arr; rpN++; }
                // Managed is set only when at least one rdp key was applied, so a policy without
                // rdp keys leaves the RDP store untouched.
                if (rpN > 0) { rp.Managed = true; rp.Save();
                    applied += rpN; log("[edr] rdp policy applied (" + rpN + " key(s); enabled=" + rp.Enabled + ", mode=" + rp.Mode + ")"); }

                if (TryBool(doc, "vdb_auto_update", out b)) { s.VdbAutoUpdate = b; applied++; }
                if (TryInt(doc, "vdb_update_hours", out i)) { s.VdbUpdateHours = i; applied++; }
                if (TryBool(doc, "show_notifications", out b)) { s.ShowNotifications = b; applied++; }
                if (TryInt(doc, "log_retention_days", out i)) { s.LogRetentionDays = i; applied++; }
                if (TryInt(doc, "quarantine_retention_days", out i)) { s.QuarantineRetentionDays = i; applied++; }
                // Because applied already includes the DLP and RDP counts, a document carrying
                // only rdp_ keys still causes BrateLinSettings to be saved.
                if (applied > 0) s.Save();

                // Web guard — a nested object profile: { "web_guard": { "enabled":true,
                //   "upstream_dns":"1.1.1.1", "malware":true, "trackers":true,
                //   "ads":true, "annoyances":true, "adult":false,
                //   "allow":["host",…], "block":["host",…] } }
                applied += MapWebGuard(doc, s, log);
            }
            catch (Exception e) { log("[edr] policy map error: " + e.Message); }
            return applied;
        }

        // Writes the web guard working copies (config.json, upstream-dns.txt,
        // allow/block lists, enabled.flag) and raises reload.flag.
        private static int MapWebGuard(string doc, BrateLinSettings s, Action<string> log)
        {
            // Returns 0 when the document has no web_guard key; the object text is taken from the
            // first brace after the key.
            int a = doc.IndexOf("\"web_guard\"", System.StringComparison.Ordinal);
            if (a < 0) return 0;
            int o = doc.IndexOf('{', a); if (o < 0) return 0;
            // g holds the nested object text as returned by EdrAgent.ExtractObject, so the lookups
            // below search only inside it.
            string g = EdrAgent.ExtractObject(doc, o);
            try
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "EAgent", "WebProtect");
                Directory.CreateDirectory(dir);
                // The enabled default is s.WebProtectEnabled as updated earlier in Apply, so a
                // top-level webprotect_enabled decides it when the profile omits enabled.
                bool en    = GetBool(g, "enabled",  s.WebProtectEnabled);
                // Category defaults: malware, trackers, ads and annoyances are on unless set
                // false, adult is off unless set true.
                bool mal   = GetBool(g, "malware",   true);
                bool trk   = GetBool(g, "trackers",  true);
                bool ads   = GetBool(g, "ads",       true);
                bool ann   = GetBool(g, "annoyances",true);
                bool adult = GetBool(g, "adult",     false);
                if (!mal)
                    log("[edr] web_guard: malware/phishing web-blocking DISABLED by console policy");
                bool safeSearch   = GetBool(g, "safesearch", false);
                bool safeStrict   = GetBool(g, "safesearch_strict", false);
                bool cloudLookup  = GetBool(g, "cloud_lookup", true);
                bool cloudStrict  = GetBool(g, "cloud_strict", false);
                string upstream = "1.1.1.1"; string u;
                if (TryStr(g, "upstream_dns", out u) && !string.IsNullOrWhiteSpace(u))
                    upstream = u.Trim();

                // The config is built by hand as indented JSON; Cat supplies each category line
                // and the last one gets no trailing comma.
                var j = new StringBuilder();
                j.Append("{\n");
                j.Append("  \"upstream\": \"").Append(upstream).Append("\",\n");
                j.Append("  \"safeSearch\": ").Append(safeSearch ? "true" : "false").Append(",\n");
                j.Append("  \"strictAdult\": ").Append(safeStrict ? "true" : "false").Append(",\n");
                j.Append("  \"cloudLookup\": ").Append(cloudLookup ? "true" : "false").Append(",\n");
                j.Append("  \"cloudStrict\": ").Append(cloudStrict ? "true" : "false").Append(",\n");
                j.Append("  \"categories\": {\n");
                j.Append(Cat("malware",    "blocklists\\malware.txt",    mal))  .Append(",\n");
                j.Append(Cat("trackers",   "blocklists\\trackers.txt",   trk))  .Append(",\n");
                j.Append(Cat("ads",        "blocklists\\ads.txt",        ads))  .Append(",\n");
                j.Append(Cat("annoyances", "blocklists\\annoyances.txt", ann))  .Append(",\n");
                j.Append(Cat("adult",      "blocklists\\adult.txt",      adult)).Append("\n");
                j.Append("  }\n}\n");
                // Both config.json and upstream-dns.txt are overwritten on every push that
                // contains web_guard.
                File.WriteAllText(Path.Combine(dir, "config.json"), j.ToString());
                File.WriteAllText(Path.Combine(dir, "upstream-dns.txt"), upstream);

                // Allow / Block lists → the custom allow / custom block
                // blocklist files.
                string[] arr;
                // A list file is rewritten only when its key is present; an empty array writes an
                // empty file, while a missing key leaves the old file in place.
                if (TryStrArray(g, "allow", out arr))
                {
                    // The blocklists subfolder is created before writing because only the
                    // WebProtect folder itself is created above.
                    Directory.CreateDirectory(Path.Combine(dir, "blocklists"));
                    File.WriteAllText(Path.Combine(dir, "blocklists", "allowlist.txt"),
                        string.Join("\n", arr));
                }
                if (TryStrArray(g, "block", out arr))
                {
                    Directory.CreateDirectory(Path.Combine(dir, "blocklists"));
                    File.WriteAllText(Path.Combine(dir, "blocklists", "custom-block.txt"),
                        string.Join("\n", arr));
                }

                string flag = Path.Combine(dir, "enabled.flag");
                // An existing enabled.flag is left alone, so its timestamp records the first
                // enabling; disabling removes it.
                if (en) { if (!File.Exists(flag)) File.WriteAllText(flag, DateTime.UtcNow.ToString("o")); }
                else if (File.Exists(flag)) File.Delete(flag);
                // reload.flag gets a fresh timestamp on every successful mapping, after all the
                // other files have been written.
                File.WriteAllText(Path.Combine(dir, "reload.flag"), DateTime.UtcNow.ToString("o"));
                log("[edr] web_guard applied → config.json (enabled=" + en +
                    " malware=" + mal + " adult=" + adult +
                    " safesearch=" + safeSearch + " cloud=" + cloudLookup + ")");
                // The whole profile counts as one applied key; any exception during the writes is
                // logged and counts as zero.
                return 1;
            }
            catch (Exception e) { log("[edr] web_guard map error: " + e.Message); return 0; }
        }
        /// <summary>
        /// Builds one category entry; backslashes in the path are doubled for JSON, so
        /// blocklists\malware.txt is written as blocklists\\malware.txt.
        /// </summary>
        private static string Cat(string id, string file, bool on)
        {
            return "    \"" + id + "\": { \"file\": \"" + file.Replace("\\", "\\\\") +
                   "\", \"enabled\": " + (on ? "true" : "false") + " }";
        }
        /// <summary>
        /// Returns def when the key is missing or its value is not a bare true or false.
        /// </summary>
        private static bool GetBool(string t, string k, bool def)
        { bool v; return TryBool(t, k, out v) ? v : def; }

        // Decode a JSON array of strings: "key":["a","b"]
        private static bool TryStrArray(string t, string k, out string[] arr)
        {
            arr = null;
            // Returns false unless a '[' follows the colon; the array ends at the first ']', so a
            // bracket inside an item cuts the list short.
            int ki = t.IndexOf("\"" + k + "\"", StringComparison.Ordinal); if (ki < 0) return false;
            int c = t.IndexOf(':', ki); if (c < 0) return false;
            int p = c + 1; while (p < t.Length && char.IsWhiteSpace(t[p])) p++;
            if (p >= t.Length || t[p] != '[') return false;
            int q1 = p, q2 = t.IndexOf(']', q1); if (q2 < 0) return false;
            string inner = t.Substring(q1 + 1, q2 - q1 - 1);
            var list = new System.Collections.Generic.List<string>();
            int pos = 0;
            while (pos < inner.Length)
            {
                // Each pair of quotes yields one item; items are trimmed and empty ones dropped,
                // so ["a", " b ", ""] gives a and b.
                int s = inner.IndexOf('"', pos); if (s < 0) break;
                int e = inner.IndexOf('"', s + 1); if (e < 0) break;
                string item = inner.Substring(s + 1, e - s - 1).Trim();
                if (item.Length > 0) list.Add(item);
                pos = e + 1;
            }
            // An empty array still returns true with zero items, which callers store as an empty
            // list.
            arr = list.ToArray();
            return true;
        }

        private static bool TryBool(string t, string k, out bool v)
        {
            v = false;
            int i = t.IndexOf("\"" + k + "\"", StringComparison.Ordinal); if (i < 0) return false;
            int c = t.IndexOf(':', i); if (c < 0) return false;
            // The raw value runs from the colon to the next comma or closing brace, or to the end
            // of the text.
            int e = t.IndexOfAny(new[] { ',', '}' }, c); if (e < 0) e = t.Length;
            // Comparison is case-insensitive on the unquoted token, so True parses but a quoted
            // "true" does not.
            string x = t.Substring(c + 1, e - c - 1).Trim().ToLowerInvariant();
            if (x == "true") { v = true; return true; }
            if (x == "false") { v = false; return true; }
            return false;
        }
        private static bool TryInt(string t, string k, out int v)
        {
            v = 0;
            int i = t.IndexOf("\"" + k + "\"", StringComparison.Ordinal); if (i < 0) return false;
            int c = t.IndexOf(':', i); if (c < 0) return false;
            int e = t.IndexOfAny(new[] { ',', '}' }, c); if (e < 0) e = t.Length;
            // Parsing uses the invariant culture; a value such as 5.5, a quoted number or one
            // beyond the int range fails and leaves the setting unchanged.
            return int.TryParse(t.Substring(c + 1, e - c - 1).Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out v);
        }
        private static bool TryStr(string t, string k, out string v)
        {
            v = null;
            int i = t.IndexOf("\"" + k + "\"", StringComparison.Ordinal); if (i < 0) return false;
            int c = t.IndexOf(':', i); if (c < 0) return false;
            // The value is taken from the quote directly after the colon to the next quote, with no
            // escape handling. A non-string value is rejected.
            int q1 = c + 1; while (q1 < t.Length && char.IsWhiteSpace(t[q1])) q1++;
            // An empty value "" still counts as found and yields an empty string.
            if (q1 >= t.Length || t[q1] != '"') return false;
            int q2 = t.IndexOf('"', q1 + 1); if (q2 < 0) return false;
            v = t.Substring(q1 + 1, q2 - q1 - 1);
            return true;
        }

        // Normalise a cloud-pushed category CSV to a deduplicated,
        // in-range (0..65) CSV of ints, dropping stray tokens.
        private static string SanitizeCatCsv(string s)
        {
            // Example: "3, 7;7,99,x" splits on commas, spaces and semicolons, keeps 3 and 7, drops
            // the repeated 7, the out-of-range 99 and x, and returns "3,7".
            if (string.IsNullOrEmpty(s)) return "";
            var seen = new System.Collections.Generic.HashSet<int>();
            var ints = new System.Collections.Generic.List<string>();
            foreach (var tok in s.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int v;
                // seen.Add returns false for a repeat, so only the first occurrence of each number
                // is kept and the input order is preserved.
                if (int.TryParse(tok.Trim(), out v) && v >= 0 && v <= 65 && seen.Add(v))
                    ints.Add(v.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return string.Join(",", ints);
        }
    }
}
