using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BrateLin.Engine;
using Microsoft.Win32;

namespace MisaTro.AntiMalware
{
    public partial class Bridge : IDisposable
    {
        // Tiny JSON helpers: read one string value by key (default when absent or empty),
        // escape a value for a JSON string, and render a string array.
        private static string RdpJStr(string t, string key, string dflt) {
            int k = t.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return dflt;
            // The colon search starts past the quoted key, which is key.Length + 2 characters
            // long, so a colon inside the key cannot match.
            int colon = t.IndexOf(':', k + key.Length + 2);
            if (colon < 0) return dflt;
            int open = t.IndexOf('"', colon);
            if (open < 0) return dflt;
            // The value ends at the next quote character, and a value that trims to empty falls
            // back to dflt like a missing key.
            int close = t.IndexOf('"', open + 1);
            if (close < 0) return dflt;
            string v = t.Substring(open + 1, close - open - 1).Trim();
            return v.Length != 0 ? v : dflt;
        }
        private static string RdpJEsc(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            // Backslashes must be doubled first, or the backslashes added for quotes would be
            // doubled too. CR and LF become spaces, so the value stays on one line.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }
        private static string RdpArr(string[] a) {
            var sb = new System.Text.StringBuilder();
            sb.Append('[');
            if (a != null) {
                for (int i = 0; i < a.Length; i++) {
                    if (i > 0) sb.Append(',');
                    sb.Append('"').Append(RdpJEsc(a[i] ?? "")).Append('"');
                }
            }
            sb.Append(']');
            return sb.ToString();
        }

        // System Guard — the embedded self-defense toggles from the local settings file,
        // plus whether the license grants the feature.
        public string GetSystemGuard() {
            try {
                BrateLinSettings s = BrateLinSettings.Load();
                // If the licence check throws, the feature is reported as licensed; only a
                // definite false hides it.
                bool lic = true; try { lic = LicenseManager.HasFeature(FeatureId.SystemGuard); } catch {}
                var sb = new System.Text.StringBuilder(256);
                sb.Append('{');
                sb.Append("\"licensed\":").Append(lic?"true":"false").Append(',');
                sb.Append("\"enabled\":").Append(B(s.SysGuardEnabled)).Append(',');
                sb.Append("\"deepFile\":").Append(B(s.SysGuardDeepFile)).Append(',');
                sb.Append("\"forceUnlock\":").Append(B(s.SysGuardForceUnlock)).Append(',');
                sb.Append("\"persistence\":").Append(B(s.SysGuardPersistence)).Append(',');
                sb.Append("\"rootkit\":").Append(B(s.SysGuardRootkit)).Append(',');
                sb.Append("\"driverGuard\":").Append(B(s.SysGuardDriverGuard));
                sb.Append('}');
                return sb.ToString();
            } catch { return "{\"licensed\":false,\"enabled\":false}"; }
        }
        private static string B(bool v){ return v?"true":"false"; }

        // System Guard activity — the most recent self-defense events (engine's
        // system-guard-events.jsonl), newest first, returned as a JSON array for the
        // tile's Recent Activity list. Tailed bounded (last ~300). Read-only.
        public string GetSystemGuardEvents() {
            try {
                if (!BrateLin.Engine.BrateLinSettings.Load().SysGuardEnabled) return "[]";
                string path = System.IO.Path.Combine(BrateLinSettings.DataDir, "system-guard-events.jsonl");
                if (!System.IO.File.Exists(path)) return "[]";
                string all;
                // FileShare.ReadWrite lets the file be opened while the engine still holds it open
                // for appending; a narrower share mode would make the open fail and the tile would
                // show nothing.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                                                         System.IO.FileShare.ReadWrite))
                using (var sr = new System.IO.StreamReader(fs)) all = sr.ReadToEnd();
                // Splitting on '\n' alone leaves a trailing '\r' on CRLF lines, and the Trim below
                // removes it. The empty piece after a final newline is skipped by the length
                // check.
                var lines = all.Split('\n');
                var sb = new System.Text.StringBuilder("["); bool first = true;
                // The window counts raw lines, blank or malformed ones included, so at most the
                // last 300 lines are examined and fewer objects may come back. For example, 1000
                // lines gives from = 700, and lines 999 down to 700 are visited.
                int from = Math.Max(0, lines.Length - 300);
                // Walking backwards yields newest first, on the assumption that the engine appends
                // in time order.
                for (int i = lines.Length - 1; i >= from; i--) {
                    string l = lines[i].Trim();
                    // Only lines that start with '{' are copied verbatim into the array; anything
                    // else would break the JSON.
                    if (l.Length == 0 || l[0] != '{') continue;
                    if (!first) sb.Append(','); sb.Append(l); first = false;
                }
                sb.Append(']');
                return sb.ToString();
            } catch { return "[]"; }
        }

        // Startup Guard — the sitting autostart entries as a JSON array (the trusted list is
        // handed to the enumerator; on failure it retries without it). With a console attached
        // the enumeration runs on a worker and the rows are posted back as {type:"startup"};
        // the call itself returns "__async".
        public string GetStartupEntries() {
            Func<string> rows = delegate {
                // The trusted list is handed to the enumerator first. If that throws, entries are
                // enumerated again without it, and only a second failure gives "[]".
                try { return BrateLin.Engine.StartupEntries.ToJson(BrateLin.Engine.StartupEntries.Enumerate(BrateLinSettings.Load().StartupTrusted)); }
                catch {
                    try { return BrateLin.Engine.StartupEntries.ToJson(BrateLin.Engine.StartupEntries.Enumerate()); }
                    catch { return "[]"; }
                }
            };
            // Without a console to post to, the rows are returned directly instead of the
            // "__async" sentinel.
            if (_post == null) return rows();
            System.Threading.Tasks.Task.Run(delegate {
                string r = rows();
                // The posted envelope wraps the rows as {"type":"startup","rows":[...]}. A failing
                // post is dropped because there is no caller left to report to.
                try { _post("{\"type\":\"startup\",\"rows\":" + r + "}"); } catch { }
            });
            return "__async";
        }

        // Startup Guard — settings.
        public string GetStartupSettings() {
            try {
                var s = BrateLinSettings.Load();
                var sb = new System.Text.StringBuilder(96);
                sb.Append('{');
                // "monitor" is the same SysGuardPersistence flag as the System Guard "persistence"
                // toggle, so changing either one changes both.
                sb.Append("\"monitor\":").Append(B(s.SysGuardPersistence)).Append(',');
                sb.Append("\"notifyNew\":").Append(B(s.StartupNotifyNew)).Append(',');
                sb.Append("\"scanTargets\":").Append(B(s.StartupScanTargets));
                sb.Append('}');
                return sb.ToString();
            } catch { return "{\"monitor\":true,\"notifyNew\":true,\"scanTargets\":true}"; }
        }
        public void SetStartupSetting(string key, bool on) {
            try {
                var s = BrateLinSettings.Load();
                switch ((key ?? "").ToLowerInvariant()) {
                    // Unknown keys return before Save, so the settings file is not rewritten.
                    case "monitor":     s.SysGuardPersistence = on; break;
                    case "notifynew":   s.StartupNotifyNew = on; break;
                    case "scantargets": s.StartupScanTargets = on; break;
                    default: return;
                }
                s.Save();
            } catch { }
        }

        // Startup Guard — user trust. The normalized target is added to / removed from the
        // trusted list; the settings are saved only when the list actually changed.
        public void TrustStartupEntry(string target) {
            try {
                // An empty or whitespace target normalizes to "" and is ignored, so no blank key
                // is ever stored.
                string key = NormTrustKey(target); if (key.Length == 0) return;
                var s = BrateLinSettings.Load();
                if (s.StartupTrusted == null) s.StartupTrusted = new List<string>();
                // Contains keeps the list free of duplicates, and Save runs only when the list
                // actually grew.
                if (!s.StartupTrusted.Contains(key)) { s.StartupTrusted.Add(key); s.Save(); }
            } catch { }
        }
        public void UntrustStartupEntry(string target) {
            try {
                string key = NormTrustKey(target); if (key.Length == 0) return;
                var s = BrateLinSettings.Load();
                // Remove returns false when the key is absent, which skips the save.
                if (s.StartupTrusted != null && s.StartupTrusted.Remove(key)) s.Save();
            } catch { }
        }
        /// <summary>
        /// This must match the key the enumerator compares against. Environment variables are
        /// expanded, a leading quoted path is cut out, and the result is lower-cased. For example,
        /// "\"%WINDIR%\\x.exe\" /s" becomes "c:\\windows\\x.exe" when WINDIR is C:\Windows.
        /// </summary>
        private static string NormTrustKey(string target) {
            if (string.IsNullOrEmpty(target)) return "";
            string p = target.Trim();
            try { p = Environment.ExpandEnvironmentVariables(p); } catch { }
            // e > 1 requires at least one character between the quotes. An unterminated or empty
            // quote leaves p as it was.
            if (p.StartsWith("\"")) { int e = p.IndexOf('"', 1); if (e > 1) p = p.Substring(1, e - 1); }
            return p.Trim().ToLowerInvariant();
        }

        // Startup Guard — "Scan Targets": ask the engine over the scan pipe to scan the
        // given target paths and return its per-path verdict JSON.
        //
        // With a console attached the round trip runs on a worker, the call returns the
        // "__async" sentinel at once, and the result is posted later through _post.
        // Without one, the scan runs synchronously.
        public string ScanStartupTargets(string pathsPipe) {
            // Empty input is answered at once with an empty result in the same envelope the worker
            // would post.
            if (string.IsNullOrEmpty(pathsPipe)) return "{\"type\":\"scan-paths\",\"results\":[]}";
            if (_post == null) return ScanStartupTargetsSync(pathsPipe);
            System.Threading.Tasks.Task.Run(delegate {
                string r = ScanStartupTargetsSync(pathsPipe);
                try { _post(r); } catch { }
            });
            return "__async";
        }
        // The synchronous scan (worker body; also used without a console). Blocks on the
        // engine pipe until the scan-paths reply arrives.
        private string ScanStartupTargetsSync(string pathsPipe) {
            if (string.IsNullOrEmpty(pathsPipe)) return "{\"type\":\"scan-paths\",\"results\":[]}";
            try {
                using (var pipe = new NamedPipeClientStream(".", ScanPipeName, PipeDirection.InOut)) {
                    // Connect throws after 5 seconds if the engine pipe is absent, and the catch
                    // turns that into an error reply.
                    pipe.Connect(5000);
                    // UTF8Encoding(false) writes no BOM, so the request line reaches the engine
                    // starting with '{'.
                    using (var r = new StreamReader(pipe, System.Text.Encoding.UTF8))
                    using (var w = new StreamWriter(pipe, new System.Text.UTF8Encoding(false)) { AutoFlush = true }) {
                        w.WriteLine("{\"op\":\"scan-paths\",\"paths\":" + JsonStr(pathsPipe) + "}");
                        string line;
                        // Other lines the engine sends are skipped until the scan-paths reply
                        // arrives. If the pipe closes first, the empty result below is returned.
                        while ((line = r.ReadLine()) != null) {
                            if (line.IndexOf("\"type\":\"scan-paths\"", StringComparison.Ordinal) >= 0)
                                return line;
                        }
                    }
                }
                return "{\"type\":\"scan-paths\",\"results\":[]}";
            } catch (Exception ex) {
                return "{\"type\":\"scan-paths\",\"results\":[],\"error\":" + JsonStr(ex.Message) + "}";
            }
        }

        // Startup Guard — open the standalone startup tool window.
        public void OpenStartupWindow() { SpawnTool("startup"); }

        // Startup Guard — ask the engine, over the scan pipe, to remove one sitting entry;
        // returns the engine's reply line.
        public string RemoveStartupEntry(string id) {
            if (string.IsNullOrEmpty(id)) return "{\"ok\":false,\"reason\":\"no entry\"}";
            try {
                using (var pipe = new NamedPipeClientStream(".", ScanPipeName, PipeDirection.InOut)) {
                    pipe.Connect(5000);
                    using (var r = new StreamReader(pipe, System.Text.Encoding.UTF8))
                    using (var w = new StreamWriter(pipe, new System.Text.UTF8Encoding(false)) { AutoFlush = true }) {
                        w.WriteLine("{\"op\":\"startup-remove\",\"id\":" + JsonStr(id) + "}");
                        string line;
                        while ((line = r.ReadLine()) != null) {
                            // Lines of any other type are ignored. Only the startup-remove reply
                            // ends the loop.
                            if (line.IndexOf("\"type\":\"startup-remove\"", StringComparison.Ordinal) >= 0) return line;
                        }
                    }
                }
                return "{\"ok\":false,\"reason\":\"no response\"}";
            } catch (Exception ex) { return "{\"ok\":false,\"reason\":" + JsonStr(ex.Message) + "}"; }
        }

        // "Open File Location": reveal the entry's target file in Explorer
        // (a quoted path, or the command up to its arguments).
        public void OpenStartupLocation(string target) {
            try {
                if (string.IsNullOrEmpty(target)) return;
                string p = target.Trim();
                try { p = Environment.ExpandEnvironmentVariables(p); } catch { }
                // A quoted target is cut at its closing quote. An unquoted one is kept whole if it
                // exists as a file, so paths containing spaces still work, and is otherwise cut at
                // the first space.
                if (p.StartsWith("\"")) { int e = p.IndexOf('"', 1); if (e > 1) p = p.Substring(1, e - 1); }
                else if (!File.Exists(p)) { int sp = p.IndexOf(' '); if (sp > 0) p = p.Substring(0, sp); }
                // Nothing opens unless the final path is an existing file.
                if (File.Exists(p)) Process.Start("explorer.exe", "/select,\"" + p + "\"");
            } catch { }
        }

        // System Guard — flip one module toggle in the settings file.
        public void SetSystemGuardModule(string key, bool on) {
            try {
                var s = BrateLinSettings.Load();
                switch ((key ?? "").ToLowerInvariant()) {
                    case "enabled":      s.SysGuardEnabled = on; break;
                    case "deepfile":     s.SysGuardDeepFile = on; break;
                    case "forceunlock":  s.SysGuardForceUnlock = on; break;
                    case "persistence":  s.SysGuardPersistence = on; break;
                    case "rootkit":      s.SysGuardRootkit = on; break;
                    case "driverguard":  s.SysGuardDriverGuard = on; break;
                    default: return;
                }
                s.Save();
            } catch { }
        }

        // Returns the feature names enabled by the active license tier.
        // Returns an empty array when the license has expired.
        public string GetEnabledFeatures()
        {
            try
            {
                var info = LicenseManager.Load();
                // An expired licence yields an empty list. If info is null, info.Tier throws and
                // the result is an error object rather than an array.
                if (info != null && info.Status.ToString() == "Expired") return "[]";
                var features = LicenseTierMap.FeaturesFor(info.Tier);
                var sb = new System.Text.StringBuilder(256);
                sb.Append("[");
                bool first = true;
                foreach (var f in features)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    // Feature names are written without escaping; they are enum names.
                    sb.Append('"').Append(f.ToString()).Append('"');
                }
                sb.Append("]");
                return sb.ToString();
            }
            catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
        }

        // Compact tier summary for the License page: tier, name, kind, status,
        // days remaining and expiry.
        public string GetTierInfo()
        {
            try
            {
                var lic = LicenseManager.Load();
                var sb = new System.Text.StringBuilder(256);
                sb.Append("{");
                // The tier is sent as its numeric byte value, and tierName carries the readable
                // form.
                sb.Append("\"tier\":").Append(((byte)lic.Tier)).Append(',');
                sb.Append("\"tierName\":").Append(JsonStr(lic.TierName ?? "Endpoint Agent")).Append(',');
                sb.Append("\"kind\":").Append(JsonStr(lic.Kind ?? "")).Append(',');
                sb.Append("\"status\":").Append(JsonStr(lic.Status.ToString())).Append(',');
                sb.Append("\"daysRemaining\":").Append(lic.DaysRemaining).Append(',');
                // The "o" format gives a round-trip ISO 8601 timestamp that the console can parse.
                sb.Append("\"expiresUtc\":").Append(JsonStr(lic.ExpiresUtc.ToString("o")));
                sb.Append("}");
                return sb.ToString();
            }
            catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
        }

        // Tier-change bubble hand-off from the license manager: peek returns the pending
        // change (or "null"), ack clears it.
        public string PeekTierChange()
        {
            // The literal "null" is a valid JSON value when no change is pending.
            try { var o = LicenseManager.PeekTierChange(); return string.IsNullOrEmpty(o) ? "null" : o; }
            catch { return "null"; }
        }
        public void AckTierChange()
        {
            try { LicenseManager.AckTierChange(); } catch { }
        }

        // featureName is the FeatureId NAME (e.g. "ScriptGuardAmsi", case-insensitive); returns
        // false for unknown names or on any error. Consumed by the JS bridge feature(X).
        public bool HasFeature(string featureName)
        {
            try
            {
                if (string.IsNullOrEmpty(featureName)) return false;
                FeatureId fid;
                // Enum.TryParse also accepts numeric strings, so "3" resolves to whichever
                // FeatureId has that value.
                if (!Enum.TryParse(featureName, true, out fid)) return false;
                return LicenseManager.HasFeature(fid);
            }
            catch { return false; }
        }

        // USB Protection — console side.
        //
        // GetUsbDlp   — the live device-class policy from the engine, as JSON.
        // SetUsbDlpGlobal(field,value) — enabled / superlock / blockexecute / blockautorun / defaultmode.
        // SetUsbDlpDevice(serial,mode) — set or clear ("allow" = remove rule) ONE device's mode.
        // Each mutation persists to BrateLinSettings and then asks the engine to apply the policy.
        // While the policy is managed centrally, both setters refuse with "managed".
        public string GetUsbDlp()
        {
            return PipeRoundTrip("{\"op\":\"usbdlp-list\"}", "usbdlp");
        }

        public string SetUsbDlpGlobal(string field, string value)
        {
            // The managed check comes before any load or save, so a managed policy is never
            // changed locally.
            if (UsbDlpManaged()) return "{\"error\":\"managed\",\"managed\":true}";
            try
            {
                var s = BrateLinSettings.Load();
                // Only "1" or "true" (any case) count as on. Every other value, null included,
                // means off.
                bool b = (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase));
                switch ((field ?? "").ToLowerInvariant())
                {
                    case "enabled":      s.UsbDlpEnabled = b; break;
                    case "superlock":    s.UsbDlpSuperLock = b; break;
                    case "blockexecute": s.UsbDlpBlockExecute = b; break;
                    case "blockautorun": s.UsbDlpBlockAutorun = b; break;
                    // defaultmode takes the raw value through NormMode rather than the boolean.
                    case "defaultmode":  s.UsbDlpDefaultMode = NormMode(value); break;
                    default: return "{\"error\":\"unknown field\"}";
                }
                s.Save();
            }
            catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            // The engine is asked to apply the policy only after a successful save; every failure
            // path above returns early.
            return ApplyUsbDlp();
        }

        public string SetUsbDlpDevice(string serialHex, string mode)
        {
            if (UsbDlpManaged()) return "{\"error\":\"managed\",\"managed\":true}";
            try
            {
                if (string.IsNullOrWhiteSpace(serialHex)) return "{\"error\":\"no serial\"}";
                // Serials are stored upper-case. The removal below still compares
                // case-insensitively, so older lower-case rules are replaced too.
                serialHex = serialHex.Trim().ToUpperInvariant();
                string m = NormMode(mode);
                var s = BrateLinSettings.Load();
                if (s.UsbDlpDevicePolicy == null) s.UsbDlpDevicePolicy = new List<string>();
                // This drops every existing rule for this serial along with any empty entries.
                // Entries without a "serial:" prefix are kept.
                s.UsbDlpDevicePolicy.RemoveAll(t =>
                {
                    if (string.IsNullOrEmpty(t)) return true;
                    int i = t.IndexOf(':');
                    if (i <= 0) return false;
                    return string.Equals(t.Substring(0, i).Trim(), serialHex, StringComparison.OrdinalIgnoreCase);
                });
                // For example, ("ab12", "block") leaves the single rule "AB12:block", while
                // ("ab12", "allow") leaves no rule at all.
                if (m != "allow") s.UsbDlpDevicePolicy.Add(serialHex + ":" + m);  // clearing = remove rule
                s.Save();
            }
            catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            return ApplyUsbDlp();
        }

        // After a settings mutation, ask the engine to re-apply the USB policy.
        private string ApplyUsbDlp()
        {
            return PipeRoundTrip("{\"op\":\"usbdlp-apply\"}", "usbdlp-apply");
        }

        // Centrally managed mode — the local console is read-only while the flag file is present.
        private static bool UsbDlpManaged()
        {
            // If the flag check throws, the policy is treated as not managed.
            try { return File.Exists(Path.Combine(BrateLinSettings.DataDir, "usb-dlp-managed.flag")); }
            catch { return false; }
        }

        private static string NormMode(string m)
        {
            m = (m ?? "allow").Trim().ToLowerInvariant();
            // Any mode other than block, readonly or trust, null included, becomes "allow".
            return (m == "block" || m == "readonly" || m == "trust") ? m : "allow";
        }

        // ── Ransom Shield / Version Vault ──
        // The console's setup + status surface. GetVaultConfig also reports whether the
        // license grants the vault feature, so the UI can show what the license unlocks.
        public string GetVaultConfig()
        {
            try
            {
                var s = BrateLinSettings.Load();
                bool licensed = false;
                try { licensed = BrateLin.Engine.LicenseManager.HasFeature(BrateLin.Engine.FeatureId.WSL2Vault); } catch { }
                var sb = new System.Text.StringBuilder("{");
                sb.Append("\"enabled\":").Append(s.RansomVaultEnabled ? "true" : "false");
                sb.Append(",\"licensed\":").Append(licensed ? "true" : "false");
                sb.Append(",\"intervalHours\":").Append(s.RansomVaultIntervalHours);
                // "13:30" is shown when no time is stored, the same fallback SetVaultTime uses.
                sb.Append(",\"time\":").Append(JsonStr(s.RansomVaultTime ?? "13:30"));
                sb.Append(",\"day\":").Append(s.RansomVaultDay);
                sb.Append(",\"useVss\":").Append(s.RansomVaultUseVss ? "true" : "false");
                sb.Append(",\"useVhdx\":").Append(s.RansomVaultUseVhdx ? "true" : "false");
                sb.Append(",\"encrypt\":").Append(s.RansomVaultEncrypt ? "true" : "false");
                sb.Append(",\"quotaGB\":").Append(s.RansomVaultQuotaGB);
                sb.Append(",\"categories\":").Append(JsonStr(s.RansomVaultCategories ?? ""));
                sb.Append("}");
                return sb.ToString();
            }
            catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
        }

        // String params avoid Bridge overload-resolution + bool coercion quirks;
        // normalized here. RansomVaultLocation (custom drive/folder) is set via the
        // engine pipe (SetVaultLocation) and read in GetVaultLocation below.

        // Pure parsing (no I/O).
        private static bool AsBool(string v) {
            // Accepts true, 1 or on in any case; everything else, null included, is false.
            v = (v ?? "").Trim().ToLowerInvariant();
            return v == "true" || v == "1" || v == "on";
        }

        public string GetVaultLocation()
        {
            // The custom location (if any) and the predicted vault directory: <base>\vault,
            // where the base comes from vault-base.txt in the data dir when present, else the
            // data dir itself. onSystemDrive flags a predicted vault on the Windows drive.
            try
            {
                var s = BrateLinSettings.Load();
                string loc = (s.RansomVaultLocation ?? "").Trim();
                string predBase = BrateLin.Engine.BrateLinSettings.DataDir;
                string sys = predBase;
                try
                {
                    string bf = Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "vault-base.txt");
                    // An empty vault-base.txt is ignored, and the data dir stays the base.
                    if (File.Exists(bf)) { string bp = File.ReadAllText(bf).Trim(); if (bp.Length > 0) sys = bp; }
                }
                catch { }
                // The predicted vaultDir comes from vault-base.txt or the data dir, not from the
                // custom location reported as "base".
                string pred = Path.Combine(sys, "vault");
                bool onSys = false;
                // The comparison is between drive roots. If either lookup fails, onSystemDrive
                // stays false.
                try { string sr = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); onSys = string.Equals(Path.GetPathRoot(pred), sr, StringComparison.OrdinalIgnoreCase); } catch { }
                var sb = new System.Text.StringBuilder("{");
                sb.Append("\"mode\":").Append(JsonStr(loc.Length > 0 ? "manual" : "auto"));
                sb.Append(",\"base\":").Append(JsonStr(loc));
                sb.Append(",\"vaultDir\":").Append(JsonStr(pred));
                sb.Append(",\"onSystemDrive\":").Append(onSys ? "true" : "false");
                sb.Append("}");
                return sb.ToString();
            }
            catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
        }

        // Set/clear the custom vault location through the engine, on a worker so the UI
        // never blocks or shows a spurious timeout. baseDir "" = revert to automatic.
        public async System.Threading.Tasks.Task<string> SetVaultLocation(string baseDir)
        {
            string d = (baseDir ?? "").Trim();
            return await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // A null reply becomes an explicit error, so the awaiting caller always
                    // receives JSON.
                    return PipeRoundTrip("{\"op\":\"vault-location\",\"base\":" + JsonStr(d) + "}", "vault-location") ?? "{\"error\":\"no response\"}";
                }
                catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        // The folder dialog must run on the UI thread — marshal there and return "" on cancel.
        public string PickVaultFolder()
        {
            string res = "";
            try
            {
                // Dispatcher.Invoke is synchronous, so res is assigned before the return below.
                // Cancel leaves it "".
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    using (var fb = new System.Windows.Forms.FolderBrowserDialog
                    {
                        Description = "Choose a drive or folder for the protected vault (a 2nd drive or USB keeps it safe if Windows is reinstalled)",
                        ShowNewFolderButton = true
                    })
                        if (fb.ShowDialog() == System.Windows.Forms.DialogResult.OK) res = fb.SelectedPath;
                });
            }
            catch { }
            return res;
        }

        public void SetVaultEncrypt(string on)  { SetVaultOption("encrypt", on); }

        // External vaults (e.g. a vault found on another drive) — browse and restore through
        // the engine, each round trip on a worker.
        public async System.Threading.Tasks.Task<string> ScanExternalVaults(string root)
        {
            string r = (root ?? "").Trim();
            return await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Each external-vault call substitutes an empty list or a failure object on a
                    // null reply, so the UI never receives null.
                    return PipeRoundTrip("{\"op\":\"vault-ext-scan\",\"root\":" + JsonStr(r) + "}", "vault-ext-scan") ?? "{\"vaults\":[]}";
                }
                catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        public async System.Threading.Tasks.Task<string> GetExternalVaultFiles(string parent, string query)
        {
            return await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    string req = "{\"op\":\"vault-ext-files\",\"parent\":" + JsonStr(parent ?? "") + ",\"query\":" + JsonStr(query ?? "") + "}";
                    return PipeRoundTrip(req, "vault-ext-files") ?? "{\"files\":[]}";
                }
                catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        public async System.Threading.Tasks.Task<string> GetExternalVaultVersions(string parent, string path)
        {
            return await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    string req = "{\"op\":\"vault-ext-versions\",\"parent\":" + JsonStr(parent ?? "") + ",\"path\":" + JsonStr(path ?? "") + "}";
                    return PipeRoundTrip(req, "vault-ext-versions") ?? "{\"versions\":[]}";
                }
                catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        public async System.Threading.Tasks.Task<string> RestoreExternalVault(string parent, string path, string hash, string dest)
        {
            return await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Null arguments are sent as empty strings, and the engine decides what an
                    // empty hash or dest means.
                    string req = "{\"op\":\"vault-ext-restore\",\"parent\":" + JsonStr(parent ?? "") + ",\"path\":" + JsonStr(path ?? "")
                               + ",\"hash\":" + JsonStr(hash ?? "") + ",\"dest\":" + JsonStr(dest ?? "") + "}";
                    return PipeRoundTrip(req, "vault-ext-restore") ?? "{\"ok\":false,\"error\":\"no response\"}";
                }
                catch (Exception ex) { return "{\"ok\":false,\"error\":" + JsonStr(ex.Message) + "}"; }
            });
        }

        // Schedule-affecting settings are saved, then the engine is asked to re-apply the vault.
        public void SetVaultEnabled(string on)
        {
            try
            {
                var s = BrateLinSettings.Load();
                // The apply request below is sent even if the save failed.
                s.RansomVaultEnabled = AsBool(on);
                s.Save();
            }
            catch { }
            try { PipeRoundTrip("{\"op\":\"vault-apply\"}", "vault-apply"); } catch { }
        }

        // Interval in hours; anything unparsable or below 1 falls back to 24.
        public void SetVaultSchedule(string hours)
        {
            int h;
            // For example, "0", "-5" or "abc" all store 24.
            if (!int.TryParse(hours, out h) || h < 1) h = 24;
            try
            {
                var s = BrateLinSettings.Load();
                s.RansomVaultIntervalHours = h;
                s.Save();
            }
            catch { }
            try { PipeRoundTrip("{\"op\":\"vault-apply\"}", "vault-apply"); } catch { }
        }

        // "HH:mm"; anything invalid falls back to 13:30.
        public void SetVaultTime(string hhmm)
        {
            hhmm = (hhmm ?? "").Trim();
            bool valid = false;
            try
            {
                string[] parts = hhmm.Split(':');
                // A missing minute part makes parts[1] throw, which leaves the time invalid. Extra
                // parts are ignored, and a valid input such as "7:5" is stored exactly as typed.
                int hour = int.Parse(parts[0]);
                int minute = int.Parse(parts[1]);
                valid = hour >= 0 && hour < 24 && minute >= 0 && minute < 60;
            }
            catch { }
            if (!valid) hhmm = "13:30";
            try
            {
                var s = BrateLinSettings.Load();
                s.RansomVaultTime = hhmm;
                s.Save();
            }
            catch { }
            try { PipeRoundTrip("{\"op\":\"vault-apply\"}", "vault-apply"); } catch { }
        }

        // Day of week 0..6; anything else falls back to 0.
        public void SetVaultDay(string day)
        {
            int d;
            // Only 0 to 6 are kept; for example, "7" stores 0.
            if (!int.TryParse(day, out d) || d < 0 || d > 6) d = 0;
            try
            {
                var s = BrateLinSettings.Load();
                s.RansomVaultDay = d;
                s.Save();
            }
            catch { }
            try { PipeRoundTrip("{\"op\":\"vault-apply\"}", "vault-apply"); } catch { }
        }

        // Quota in GB, clamped to 2..200 (unparsable = 20).
        public void SetVaultQuota(string gb)
        {
            int q;
            // For example, "abc" gives 20, "1" gives 2 and "500" gives 200. Unlike the schedule
            // setters, no vault-apply is sent.
            if (!int.TryParse(gb, out q)) q = 20;
            if (q < 2) q = 2;
            if (q > 200) q = 200;
            try
            {
                var s = BrateLinSettings.Load();
                s.RansomVaultQuotaGB = q;
                s.Save();
            }
            catch { }
        }

        public void SetVaultOption(string key, string on)
        {
            try
            {
                var s = BrateLinSettings.Load();
                bool b = AsBool(on);
                // Unknown keys change nothing, but the settings are still saved.
                switch ((key ?? "").ToLowerInvariant())
                {
                    case "vss":     s.RansomVaultUseVss = b; break;
                    case "vhdx":    s.RansomVaultUseVhdx = b; break;
                    case "encrypt": s.RansomVaultEncrypt = b; break;
                }
                s.Save();
            }
            catch { }
        }

        // Categories are kept as a comma-separated list; names compare case-insensitively.
        public void SetVaultCategory(string name, string on)
        {
            try
            {
                var s = BrateLinSettings.Load();
                // Blank entries are dropped when the list is re-parsed, so stray commas disappear
                // on the next save.
                List<string> cats = (s.RansomVaultCategories ?? "").Split(',')
                    .Select(c => c.Trim())
                    .Where(c => c.Length > 0)
                    .ToList();
                bool has = cats.Any(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
                bool want = AsBool(on);
                // A new name is added with the casing given. Removal drops every case variant.
                if (want && !has) cats.Add(name);
                if (!want && has) cats.RemoveAll(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase));
                s.RansomVaultCategories = string.Join(",", cats);
                s.Save();
            }
            catch { }
        }

        // Vault status for the console, from the engine's vault-status.json; the quota and
        // the enabled flag come from the settings when available.
        public string GetVaultStatus()
        {
            try
            {
                long files = 0, versions = 0, bytes = 0;
                // The default applies only when neither the status file nor the settings supply a
                // positive quota.
                long quota = 20L * 1024L * 1024L * 1024L;  // 20 GB
                long lastUtc = 0, scanned = 0;
                bool encrypted = false, running = false;
                try
                {
                    string path = Path.Combine(BrateLinSettings.DataDir, "vault-status.json");
                    if (File.Exists(path))
                    {
                        string json = File.ReadAllText(path);
                        files = JLong(json, "files");
                        versions = JLong(json, "versions");
                        bytes = JLong(json, "bytes");
                        long q = JLong(json, "quota");
                        if (q > 0) quota = q;
                        lastUtc = JLong(json, "lastUtc");
                        scanned = JLong(json, "scanned");
                        // encrypted and running are matched as exact text with no whitespace after
                        // the colon; any other spelling reads as false.
                        encrypted = json.Contains("\"encrypted\":true");
                        running = json.Contains("\"running\":true");
                    }
                }
                catch { }
                BrateLinSettings s = null;
                try { s = BrateLinSettings.Load(); } catch { }
                // A settings quota overrides the file's value. The long multiply avoids int
                // overflow; for example, 20 GB gives 21474836480.
                if (s != null && s.RansomVaultQuotaGB > 0) quota = s.RansomVaultQuotaGB * 1024L * 1024L * 1024L;
                bool enabled = s != null && s.RansomVaultEnabled;
                var sb = new System.Text.StringBuilder("{\"type\":\"vault-status\"");
                sb.Append(",\"running\":").Append(running ? "true" : "false");
                sb.Append(",\"scanned\":").Append(scanned);
                sb.Append(",\"enabled\":").Append(enabled ? "true" : "false");
                sb.Append(",\"files\":").Append(files);
                sb.Append(",\"versions\":").Append(versions);
                sb.Append(",\"bytes\":").Append(bytes);
                sb.Append(",\"quota\":").Append(quota);
                sb.Append(",\"encrypted\":").Append(encrypted ? "true" : "false");
                sb.Append(",\"lastUtc\":").Append(lastUtc);
                sb.Append("}");
                return sb.ToString();
            }
            catch (Exception ex) { return "{\"error\":" + JsonStr(ex.Message) + "}"; }
        }

        // Reads one integer value by key from a flat JSON text; 0 when absent.
        private static long JLong(string json, string key)
        {
            try
            {
                // Only plain integers, optionally negative, match; the first occurrence of the key
                // wins.
                var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + key + "\"\\s*:\\s*(-?\\d+)");
                // A number too large for a long makes Parse throw, and the catch returns 0.
                if (m.Success) return long.Parse(m.Groups[1].Value);
            }
            catch { }
            return 0L;
        }
    }
}
