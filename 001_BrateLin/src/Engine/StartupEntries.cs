/*
 * Lists programs that start automatically from the registry Run and RunOnce keys and from the
 * per-user and all-users Startup folders, grades each one's risk, and can delete one by its id.
 * Enumerate gathers entries through AddRunValues and AddStartupFolder, each of which resolves the
 * command to an executable with ExtractExe, tags its signature, checks ownership and calls SetRisk
 * before adding it. The trusted overload then overrides the risk of entries whose normalised
 * target is in the caller's set. Ids built during enumeration encode where an entry lives, and
 * Remove parses that same format back, so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace BrateLin.Engine
{
    public static class StartupEntries
    {
        /// <summary>
        /// Own components and verified signers are low at once; otherwise an unsigned or invalid
        /// signature alone is medium, and becomes high when combined with a script launcher,
        /// Windows-name impersonation, a user/temp folder or a Startup-folder location. Example:
        /// unsigned C:\Users\x\AppData\Roaming\svchost.exe is high with reason "unsigned,
        /// impersonates a Windows name, in a user/temp folder". An empty signer tag is neither
        /// verified nor unsigned, so such an entry ends low even when other reasons are listed.
        /// </summary>
        static void SetRisk(Entry e, string exe)
        {
            // Any exception while grading leaves the entry at medium with an empty reason instead
            // of dropping it or failing enumeration.
            try {
                var p = (exe ?? "").ToLowerInvariant();
                var t = (e.Target ?? "").ToLowerInvariant();
                string sig = e.Signer ?? "";
                bool verified = sig.StartsWith("verified:", StringComparison.Ordinal);
                bool unsigned = sig == "unsigned" || sig.StartsWith("invalid:", StringComparison.Ordinal);
                if (e.IsOwn) { e.Risk = "low"; e.RiskReason = "MisaTro component"; return; }
                if (verified) { e.Risk = "low"; e.RiskReason = "signed publisher"; return; }

                // Substring checks on the whole lower-cased command, so a launcher named anywhere
                // in the arguments also counts.
                bool scripty = t.Contains(".vbs") || t.Contains(".js") || t.Contains(".jse") || t.Contains(".ps1") || t.Contains("wscript") || t.Contains("cscript") || t.Contains("mshta") || t.Contains("powershell") || t.Contains("rundll32") || t.Contains("regsvr32");
                bool userFolder = p.Contains("\\appdata\\") || p.Contains("\\users\\public\\") || p.Contains("\\temp\\") || p.Contains("\\downloads\\") || p.Contains("\\$recycle") || t.Contains("\\appdata\\") || t.Contains("\\users\\public\\");
                bool inStartup = (e.Location ?? "").StartsWith("Startup folder", StringComparison.Ordinal);
                string name = (e.Name ?? "").ToLowerInvariant();
                string baseName = ""; try { baseName = Path.GetFileNameWithoutExtension(p) ?? ""; } catch {}
                // A Windows-like name is only treated as impersonation when the executable is not
                // in one of these system locations.
                bool realSystemPath = p.Contains("\\windows\\system32\\") || p.Contains("\\windows defender\\") || p.Contains("\\program files\\windows");
                bool impersonation = false;
                foreach (var fn in FakeNames)
                {
                    // The display name is matched by substring, so a value named "Windows Update
                    // Helper" matches, while the executable's base name must equal a listed name
                    // exactly.
                    if ((name.Contains(fn) || baseName == fn) && !realSystemPath) { impersonation = true; break; }
                }

                var reasons = new List<string>();
                if (unsigned) reasons.Add("unsigned");
                if (scripty) reasons.Add("runs a script");
                if (impersonation) reasons.Add("impersonates a Windows name");
                if (userFolder) reasons.Add("in a user/temp folder");
                if (inStartup) reasons.Add("Startup-folder item");

                if ((unsigned && (scripty || impersonation || userFolder || inStartup)))
                    e.Risk = "high";
                else if (unsigned)
                    e.Risk = "medium";
                else
                    e.Risk = "low";
                e.RiskReason = reasons.Count > 0 ? string.Join(", ", reasons) : "";
            } catch { e.Risk = "medium"; e.RiskReason = ""; }
        }

        /// <summary>
        /// One startup item as shown to the UI; Id is the key Remove accepts, Signer holds the tag
        /// made by SignerTag, and Risk/RiskReason come from SetRisk and are overwritten when the
        /// item is trusted.
        /// </summary>
        public sealed class Entry
        {
            public string Id;        // stable key
            public string Name;
            public string Location;  // where it was found
            public string Target;    // command/path
            public string Signer;    // verified:Publisher | unsigned | invalid: | "" if unknown
            public bool IsOwn;
            public string Risk;       // high | medium | low
            public string RiskReason; // short, human
            public bool Trusted;
        }

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string RunKey32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Lower-case names compared against the lower-cased entry name and executable base name in
        /// SetRisk.
        /// </summary>
        private static readonly string[] FakeNames = new string[] {
            "svchost","runtimebroker","runtime broker","services","csrss","wininit","lsass","dwm",
            "explorer","windows service host","windows update","windows host","microsoft","system",
            "conhost","taskhostw","taskhost","spoolsv","smss","runtimebrokersvc","host process" };

        /// <summary>
        /// Reads the five registry locations in order, then both Startup folders; a missing key or
        /// unreadable folder adds no rows rather than an error, so the result can be empty but is
        /// never null.
        /// </summary>
        public static List<Entry> Enumerate()
        {
            var list = new List<Entry>();
            AddRunValues(list, Registry.LocalMachine, "HKLM", RunKey, "HKLM\\...\\Run");
            AddRunValues(list, Registry.LocalMachine, "HKLM", RunOnceKey, "HKLM\\...\\RunOnce");
            AddRunValues(list, Registry.LocalMachine, "HKLM", RunKey32, "HKLM\\...\\Run (32-bit)");
            AddRunValues(list, Registry.CurrentUser, "HKCU", RunKey, "HKCU\\...\\Run");
            AddRunValues(list, Registry.CurrentUser, "HKCU", RunOnceKey, "HKCU\\...\\RunOnce");
            try { AddStartupFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Startup folder (this user)"); } catch { }
            try { AddStartupFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Startup folder (all users)"); } catch { }
            return list;
        }

        // Same, but flags rows the user has chosen to trust.
        public static List<Entry> Enumerate(System.Collections.Generic.ICollection<string> trusted)
        {
            var list = Enumerate();
            if (trusted != null && trusted.Count > 0)
            {
                // Case-insensitive set, so a trusted key stored with different casing still
                // matches; null or empty keys are dropped.
                var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var k in trusted) if (!string.IsNullOrEmpty(k)) set.Add(k);
                // Matching uses NormKey of the target, so trusting one executable marks every
                // entry that launches it, whatever its arguments or location.
                foreach (var e in list)
                    if (set.Contains(NormKey(e.Target))) { e.Trusted = true; e.Risk = "low"; e.RiskReason = "trusted by you"; }
            }
            return list;
        }

        // Normalized key for an entry.
        public static string NormKey(string target)
        {
            // Example: "\"C:\\Prog\\App.exe\" /min" gives c:\prog\app.exe; environment variables
            // are expanded before the quotes and arguments are removed.
            string exe = ExtractExe(target) ?? "";
            return exe.Trim().ToLowerInvariant();
        }

        static void AddRunValues(List<Entry> list, RegistryKey hive, string hiveName, string subkey, string human)
        {
            try
            {
                // Opened read-only; a null key means that location does not exist on this machine.
                using (var k = hive.OpenSubKey(subkey))
                {
                    if (k == null) return;
                    foreach (var v in k.GetValueNames())
                    {
                        // Skips the key's unnamed default value.
                        if (string.IsNullOrEmpty(v)) continue;
                        // Non-string values fall back to ToString, and a value that reads as null
                        // becomes an empty command.
                        var cmd = k.GetValue(v) as string ?? k.GetValue(v)?.ToString() ?? "";
                        string exe = ExtractExe(cmd);
                        // The id joins hive label, subkey and value name with '|', the format
                        // Remove splits back; the value name comes last so any '|' inside it
                        // survives the four-way split.
                        var e = new Entry {Id = "reg|" + hiveName + "|" + subkey + "|" + v, Name = v,
                            Location = human, Target = cmd, Signer = SignerTag(exe), IsOwn = IsOwn(exe, v)};
                        SetRisk(e, exe);
                        list.Add(e);
                    }
                }
            }
            catch { }
        }

        static void AddStartupFolder(List<Entry> list, string folder, string human)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            foreach (var f in Directory.GetFiles(folder))
            {
                string name = Path.GetFileName(f);
                // Skips the folder's desktop.ini settings file.
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                string target = f;
                if (f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    // Shortcuts are replaced by the command they launch; if parsing throws or
                    // yields nothing, the .lnk path itself stays as the target.
                    try { var link = LnkParser.Parse(File.ReadAllBytes(f)); var eff = link?.EffectiveCommand(); if (!string.IsNullOrEmpty(eff)) target = eff; } catch { }
                }
                string exe = ExtractExe(target);
                var e = new Entry {Id = "file|" + f, Name = name, Location = human,
                    Target = target, Signer = SignerTag(exe), IsOwn = IsOwn(exe, name)};
                SetRisk(e, exe);
                list.Add(e);
            }
        }

        // cmd may be quoted / have args / use %ENVVARS%
        public static string ResolveExe(string cmd) { return ExtractExe(cmd); }

        /// <summary>
        /// Trims, expands %VARS%, then returns the text inside a leading pair of quotes, otherwise
        /// everything before the first space; e.g. "%WINDIR%\\notepad.exe a.txt" gives the expanded
        /// Windows folder path plus \notepad.exe. An unquoted path containing spaces is cut at the
        /// first space, and an empty or unclosed leading quote falls through to the space rule.
        /// </summary>
        static string ExtractExe(string cmd)
        {
            if (string.IsNullOrEmpty(cmd)) return "";
            string s = cmd.Trim();
            try { s = Environment.ExpandEnvironmentVariables(s); } catch { }
            if (s.StartsWith("\""))
            {
                int end = s.IndexOf('"', 1);
                if (end > 1) return s.Substring(1, end - 1);
            }
            // first whitespace-delimited token
            int sp = s.IndexOf(' ');
            return sp > 0 ? s.Substring(0, sp) : s;
        }

        /// <summary>
        /// Returns "" when the path is empty or missing or inspection throws, "unsigned" when not
        /// signed, else "verified:" or "invalid:" followed by the publisher; SetRisk depends on
        /// these exact prefixes.
        /// </summary>
        static string SignerTag(string exe)
        {
            try
            {
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return "";
                var si = SignatureInspector.Inspect(exe);
                if (si == null || !si.IsSigned) return "unsigned";
                return (si.IsValid ? "verified:" : "invalid:") + si.Publisher;
            }
            catch { return ""; }
        }

        static bool IsOwn(string exe, string name)
        {
            try
            {
                if (!string.IsNullOrEmpty(exe) && OwnFileGuard.IsOwn(exe)) return true;
                // A name containing "MisaTro" counts as own only when its target is an own file.
                if (!string.IsNullOrEmpty(name) && name.IndexOf("MisaTro", StringComparison.OrdinalIgnoreCase) >= 0
                    && !string.IsNullOrEmpty(exe) && OwnFileGuard.IsOwn(exe)) return true;
            }
            catch { }
            return false;
        }

        // Remove one entry. id forms: "reg|HIVE|subkey|value" | "file|fullpath"
        public static string Remove(string id)
        {
            // Reports the outcome as a short status string instead of throwing; any exception
            // becomes "error: " plus its message.
            try
            {
                if (string.IsNullOrEmpty(id)) return "no entry";
                if (id.StartsWith("reg|", StringComparison.Ordinal))
                {
                    // At most four parts, so a value name containing '|' stays whole; any hive
                    // label other than HKLM is treated as HKCU.
                    var parts = id.Split(new[] { '|' }, 4);
                    if (parts.Length < 4) return "bad id";
                    var hive = parts[1] == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
                    // Opened for writing, which requires write access to that hive; a denied open
                    // throws and is reported through the catch.
                    using (var k = hive.OpenSubKey(parts[2], true))
                    {
                        if (k == null) return "not found";
                        if (k.GetValue(parts[3]) == null) return "already gone";
                        k.DeleteValue(parts[3], false);
                        return "removed";
                    }
                }
                if (id.StartsWith("file|", StringComparison.Ordinal))
                {
                    // Everything after "file|" is the full path, and the file is only deleted when
                    // the protection check does not claim it.
                    string p = id.Substring(5);
                    if (!File.Exists(p)) return "already gone";
                    string reason;
                    if (DestructiveActionGate.IsProtectedFromHeuristics(p, out reason)) return "protected";
                    File.Delete(p);
                    return "removed";
                }
                return "bad id";
            }
            catch (Exception ex) { return "error: " + ex.Message; }
        }

        /// <summary>
        /// Builds the JSON array by hand in list order, writing own and trusted as JSON booleans
        /// and every other field as a string through J, so null fields appear as "".
        /// </summary>
        public static string ToJson(List<Entry> entries)
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                if (i > 0) sb.Append(',');
                sb.Append('{')
                  .Append("\"id\":").Append(J(e.Id)).Append(',')
                  .Append("\"name\":").Append(J(e.Name)).Append(',')
                  .Append("\"location\":").Append(J(e.Location)).Append(',')
                  .Append("\"target\":").Append(J(e.Target)).Append(',')
                  .Append("\"signer\":").Append(J(e.Signer)).Append(',')
                  .Append("\"own\":").Append(e.IsOwn ? "true" : "false").Append(',')
                  .Append("\"risk\":").Append(J(e.Risk)).Append(',')
                  .Append("\"riskReason\":").Append(J(e.RiskReason)).Append(',')
                  .Append("\"trusted\":").Append(e.Trusted ? "true" : "false")
                  .Append('}');
            }
            return sb.Append(']').ToString();
        }

        static string J(string s)
        {
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 2).Append('"');
            foreach (var c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
