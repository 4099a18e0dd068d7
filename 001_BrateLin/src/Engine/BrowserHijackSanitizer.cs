/*
 * Scans browser start-page, search and startup settings in the registry and deletes those whose
 * URL host looks generated. Sanitize runs the Internet Explorer pass and then the Chromium policy
 * pass. The IE pass covers HKLM in both registry views and each loaded account hive supplied by
 * ForEachUserHive. The Chromium pass covers policy keys under HKLM and HKCU in both views. Every
 * candidate value is judged by IsHijackUrl, and each deletion is logged and appended to r.Removed.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace BrateLin.Engine
{
    /// <summary>
    /// Detects and removes browser hijackers that pin a poisoned homepage, default-search
    /// provider or startup page.
    ///
    ///   1. Internet Explorer (HKLM and every loaded S-1-5-21 user hive): Main `Start Page` /
    ///      `Search Page` and related values, plus SearchScopes entries.
    ///
    ///   2. Browser policy (HKLM and HKCU `SOFTWARE\Policies\Google\Chrome`, `...\Microsoft\Edge`,
    ///      `...\Chromium`): HomepageLocation / DefaultSearchProviderSearchURL /
    ///      DefaultSearchProviderNewTabURL and the RestoreOnStartupURLs list.
    ///
    /// Only values whose URL host looks machine-generated (many short labels, or a throwaway
    /// TLD) are removed; well-known search and home domains are never touched.
    /// </summary>
    internal static class BrowserHijackSanitizer
    {
        // ---- Known legitimate search/home domains (never flagged) ------------
        private static readonly string[] LegitDomains = new[]
        {
            "google.com", "bing.com", "msn.com", "live.com", "microsoft.com",
            "microsoftonline.com", "office.com", "windows.com", "yahoo.com",
            "duckduckgo.com", "ecosia.org", "startpage.com", "ask.com",
            "aol.com", "baidu.com", "yandex.com", "brave.com", "qwant.com", "searx.be",
        };

        // Throwaway ad-injection TLDs
        private static readonly string[] SuspiciousTlds = new[]
        {
            ".info", ".xyz", ".top", ".club", ".online", ".site", ".pw", ".tk", ".ml",
            ".ga", ".cf", ".gq", ".work", ".click", ".link"
        };

        /// <summary>Sanitize browser default settings (IE keys and Chromium policies). Safe: only
        ///  deletes values whose URL host looks machine-generated or sits on a suspect TLD.</summary>
        public static void Sanitize(RemediationResult r, Action<string> log)
        {
            // Swapping a null log for a no-op lets every helper call log without checking it.
            log ??= _ => { };
            // Counted once per call, whether or not anything is found.
            if (r != null) r.BrowsersScanned++;

            // Each pass has its own try, so an exception in the IE pass still lets the Chromium
            // pass run; only the message reaches the log.
            try { InternetExplorer(r, log); } catch (Exception e) { log("[remediate] IE hijack scan error: " + e.Message); }
            try { Chromium(r, log); } catch (Exception e) { log("[remediate] Chromium hijack scan error: " + e.Message); }
        }

        #region Internet Explorer

        /// <summary>
        /// Written to DefaultScope when the scope it named has just been deleted, so IE is not left
        /// pointing at a missing scope.
        /// </summary>
        private const string BingScopeGuid = "{0633EE93-D776-472F-A0FF-E1416B8B2E3A}";

        /// <summary>
        /// Each name is read as a string, so a missing or non-string value becomes null and
        /// IsHijackUrl rejects it.
        /// </summary>
        private static readonly string[] IeMainValues = new[]
        {
            "Start Page", "Default_Page_URL", "Search Page", "Default_Search_URL",
            "Search Bar", "SearchAssistant", "CustomizeSearch"
        };

        /// <summary>
        /// Both views are opened so that 64-bit keys and their 32-bit redirected copies are each
        /// checked.
        /// </summary>
        private static void InternetExplorer(RemediationResult r, Action<string> log)
        {
            // HKLM — shared defaults, written by SYSTEM/admin
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            {
                IeMain(hklm, @"SOFTWARE\Microsoft\Internet Explorer\Main", "HKLM IE", r, log);
                IeSearchScopes(hklm, @"SOFTWARE\Microsoft\Internet Explorer\SearchScopes", "HKLM IE", r, log);
            }

            // Loaded user hives
            ForEachUserHive((hive, sid) =>
            {
                // The root passed in is HKEY_USERS itself, so every path is prefixed with the
                // hive's SID subkey.
                IeMain(hive, sid + @"\Software\Microsoft\Internet Explorer\Main", "HKU IE", r, log);
                IeSearchScopes(hive, sid + @"\Software\Microsoft\Internet Explorer\SearchScopes", "HKU IE", r, log);
            });
        }

        private static void IeMain(RegistryKey root, string subPath, string label, RemediationResult r, Action<string> log)
        {
            try
            {
                // Opened writable up front so the value can be deleted in place; a permission
                // failure here ends in the outer empty catch and skips the whole key.
                using var key = root.OpenSubKey(subPath, writable: true);
                if (key == null) return;
                foreach (var name in IeMainValues)
                {
                    var v = key.GetValue(name) as string;
                    if (!IsHijackUrl(v)) continue;
                    log($"[remediate] MATCH browser hijack {label} '{name}': {v}");
                    try
                    {
                        // Not throwing on a missing value means a value that vanished between read
                        // and delete still counts as cleared.
                        key.DeleteValue(name, throwOnMissingValue: false);
                        r.Removed.Add($"{label} page hijack: {name}");
                        log($"[remediate] cleared hijacked {label} '{name}'");
                    }
                    catch (Exception e) { log($"[remediate] failed to clear '{name}': {e.Message}"); }
                }
            }
            catch { }
        }

        private static void IeSearchScopes(RegistryKey root, string subPath, string label, RemediationResult r, Action<string> log)
        {
            try
            {
                using var scopes = root.OpenSubKey(subPath, writable: true);
                if (scopes == null) return;
                bool changedDefault = false;
                // Subkey names are gathered before the loop starts deleting subkeys from the same
                // key.
                foreach (var guid in scopes.GetSubKeyNames().ToArray())
                {
                    try
                    {
                        string? url;
                        // The scope is opened read-only and closed before its tree is deleted; an
                        // unreadable or URL-less scope yields null and is skipped.
                        using (var sub = scopes.OpenSubKey(guid)) url = sub?.GetValue("URL") as string;
                        if (!IsHijackUrl(url)) continue;
                        log($"[remediate] MATCH search hijack {label} scope '{guid}': {url}");
                        // If the deleted scope was the default, the flag makes the reset below run
                        // once after the loop, however many scopes were removed.
                        var msDefault = scopes.GetValue("DefaultScope") as string;
                        if (!string.IsNullOrEmpty(msDefault) && string.Equals(msDefault, guid, StringComparison.OrdinalIgnoreCase))
                            changedDefault = true;
                        scopes.DeleteSubKeyTree(guid, throwOnMissingSubKey: false);
                        r.Removed.Add($"{label} search-scope hijack: {guid}");
                        log($"[remediate] removed hijacked {label} search scope '{guid}'");
                    }
                    catch { }
                }
                if (changedDefault)
                {
                    // Failure to write the new default is ignored; the deletions already made stay
                    // in place.
                    try { scopes.SetValue("DefaultScope", BingScopeGuid); log($"[remediate] reset {label} DefaultScope to Bing"); }
                    catch { }
                }
            }
            catch { }
        }

        #endregion

        #region Chromium (Chrome / Edge)

        /// <summary>
        /// Two hives times two views give four roots, each checked for three policy paths, so up to
        /// twelve policy keys per run.
        /// </summary>
        private static void Chromium(RemediationResult r, Action<string> log)
        {
            var policyPaths = new[]
            {
                @"SOFTWARE\Policies\Google\Chrome", @"SOFTWARE\Policies\Microsoft\Edge", @"SOFTWARE\Policies\Chromium"
            };
            var policyValues = new[]
            {
                "HomepageLocation", "DefaultSearchProviderSearchURL", "DefaultSearchProviderNewTabURL"
            };

            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var root = RegistryKey.OpenBaseKey(hive, view))
            {
                foreach (var path in policyPaths)
                {
                    try
                    {
                        using var policy = root.OpenSubKey(path, writable: true);
                        if (policy == null) continue;
                        // The last path segment names the browser, e.g.
                        // SOFTWARE\Policies\Microsoft\Edge gives "Policy Edge".
                        var label = "Policy " + path.Substring(path.LastIndexOf('\\') + 1);

                        foreach (var name in policyValues)
                        {
                            // GetValue returns an object; a DWORD or multi-string value casts to
                            // null and is treated as clean.
                            var v = policy.GetValue(name);
                            if (!IsHijackUrl(v as string)) continue;
                            log($"[remediate] MATCH browser policy hijack {label} '{name}': {v}");
                            try
                            {
                                policy.DeleteValue(name, throwOnMissingValue: false);
                                r.Removed.Add($"{label} hijack: {name}");
                                log($"[remediate] cleared {label} '{name}'");
                            }
                            catch { }
                        }

                        // Each value under this subkey holds one startup URL under an arbitrary
                        // name; a missing subkey moves on to the next policy path.
                        using var startup = policy.OpenSubKey("RestoreOnStartupURLs", writable: true);
                        if (startup == null) continue;
                        foreach (var name in startup.GetValueNames().ToArray())
                        {
                            var v = startup.GetValue(name);
                            if (!IsHijackUrl(v as string)) continue;
                            log($"[remediate] MATCH startup-URL hijack {label}[{name}]: {v}");
                            try
                            {
                                startup.DeleteValue(name, throwOnMissingValue: false);
                                // The entry omits the value name, so several removals from one
                                // list add identical lines.
                                r.Removed.Add($"{label} startup-URL hijack");
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
        }

        #endregion

        #region Helpers

        internal static bool IsHijackUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            // Lowercasing here lets every later comparison be ordinal.
            var u = url.Trim().Trim('"').ToLowerInvariant();
            // Local and about: pages are never flagged, and neither is any string lacking "://".
            if (u.StartsWith("about:") || u.StartsWith("file:")) return false;

            var schemeEnd = u.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd < 0) return false;
            // The path is cut at the first '/' before userinfo is stripped, so an '@' in the path
            // cannot shift the host.
            var host = u.Substring(schemeEnd + 3);
            var slash = host.IndexOf('/');
            if (slash >= 0) host = host.Substring(0, slash);
            var at = host.IndexOf('@');
            if (at >= 0) host = host.Substring(at + 1);
            var colon = host.IndexOf(':');
            if (colon >= 0) host = host.Substring(0, colon);
            if (host.Length == 0) return false;

            // A match needs the exact domain or a dot before it, so "mail.google.com" passes while
            // "notgoogle.com" does not.
            foreach (var legit in LegitDomains)
                if (host == legit || host.EndsWith("." + legit, StringComparison.Ordinal)) return false;

            // Splitting on hyphens as well as dots makes "ab-cd.xyz" count as three labels.
            var labels = host.Split(new[] { '.', '-' }, StringSplitOptions.RemoveEmptyEntries);
            var shortLabels = labels.Count(t => t.Length <= 2);
            var junkTld = SuspiciousTlds.Any(tld => host.EndsWith(tld, StringComparison.Ordinal));

            // Six or more labels of one or two characters is enough on any TLD.
            if (shortLabels >= 6) return true;
            if (junkTld && shortLabels >= 3) return true;
            // A listed TLD with eight or more labels of any length is also flagged, catching long
            // generated hosts with few short labels.
            if (junkTld && labels.Length >= 8) return true;
            return false;
        }

        /// <summary>
        /// HKEY_USERS is opened in the 64-bit view, and each loaded hive's SID is passed along with
        /// that root. Class hives and non-account SIDs (those not starting S-1-5-21, such as the
        /// built-in service accounts) are skipped. A failure inside one hive's body is swallowed so
        /// the remaining hives are still visited.
        /// </summary>
        private static void ForEachUserHive(Action<RegistryKey, string> body)
        {
            try
            {
                using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
                foreach (var sid in users.GetSubKeyNames())
                {
                    if (sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!sid.StartsWith("S-1-5-21", StringComparison.OrdinalIgnoreCase)) continue;
                    try { body(users, sid); } catch { }
                }
            }
            catch { }
        }

        #endregion
    }
}
