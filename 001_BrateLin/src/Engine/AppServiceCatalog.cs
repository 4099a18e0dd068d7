/*
 * Loads a catalog of categories and services, each with a list of domains, and answers lookups by
 * service key. The JSON text comes from a resource embedded in the assembly or, when that is
 * absent or unreadable, from the first existing file among a few candidate paths, and a small
 * built-in reader parses it. Loading happens lazily and at most once, under a lock with an
 * unlocked fast path, on the first call to Categories, TryGetService, ExpandDomains or
 * DomainCount. Parsing fills two shared structures: the category list and a lower-cased key index
 * pointing at the same ServiceDef objects. Any read or parse failure leaves both empty, so lookups
 * return null, zero or an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;

namespace BrateLin.Engine
{
    /// <summary>
    /// App & Service Access — consumer-facing services (YouTube, TikTok, …) mapped to the domains
    /// our existing block-list deny pipeline enforces. The domain metadata ships in
    /// domain-blocklists.json (embedded into RalvaTra.dll, also copied to the data folder). The control
    /// side is kill-switch guarded: off / disabled → behaves exactly as today.
    /// </summary>
    public static class AppServiceCatalog
    {
        /// <summary>
        /// One catalog service; CategoryKey and CategoryLabel are copied from the owning category
        /// at parse time, and Domains holds trimmed, lower-cased, non-blank entries.
        /// </summary>
        public sealed class ServiceDef
        {
            public string Key;
            public string Name;
            public string Icon;
            public string CategoryKey;
            public string CategoryLabel;
            public List<string> Domains = new List<string>();
        }

        /// <summary>
        /// One top-level JSON key; Label falls back to that key when the object has no string
        /// "label".
        /// </summary>
        public sealed class CategoryDef
        {
            public string Key;
            public string Label;
            public List<ServiceDef> Services = new List<ServiceDef>();
        }

        private static readonly object _lock = new object();
        /// <summary>
        /// Null until EnsureLoaded finishes; volatile so a thread on the unlocked fast path that
        /// sees it non-null also sees the _byKey assigned just before it.
        /// </summary>
        private static volatile List<CategoryDef> _categories;
        /// <summary>
        /// Index from lower-cased service key to the same ServiceDef instances held in _categories;
        /// when two categories use one key, the one parsed last wins.
        /// </summary>
        private static Dictionary<string, ServiceDef> _byKey;

        public static List<CategoryDef> Categories
        {
            get { EnsureLoaded(); return _categories; }
        }

        public static ServiceDef TryGetService(string key)
        {
            EnsureLoaded();
            // EnsureLoaded runs before this check, so even a blank key triggers the one-time load.
            if (string.IsNullOrEmpty(key)) return null;
            ServiceDef d;
            // The key is trimmed and lower-cased, so " YouTube " finds an entry stored as
            // "youtube".
            return _byKey.TryGetValue(key.Trim().ToLowerInvariant(), out d) ? d : null;
        }

        /// <summary>Expand service keys to the de-duplicated union of their domains.</summary>
        public static List<string> ExpandDomains(IEnumerable<string> serviceKeys)
        {
            // Case-insensitive set, so a domain shared by two services, or written in different
            // case, appears once in the result.
            var ordered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (serviceKeys != null)
            {
                foreach (var k in serviceKeys)
                {
                    ServiceDef d = TryGetService(k);
                    // Unknown or blank keys are skipped, so a null, empty or all-unknown input
                    // returns an empty list.
                    if (d == null) continue;
                    foreach (var dom in d.Domains)
                        if (!string.IsNullOrWhiteSpace(dom)) ordered.Add(dom.Trim().ToLowerInvariant());
                }
            }
            return ordered.ToList();
        }

        /// <summary>Domain count for one service (drives the "32 domains" pill).</summary>
        public static int DomainCount(string serviceKey)
        {
            ServiceDef d = TryGetService(serviceKey);
            // Counts the stored entries, which Parse already stripped of blanks; duplicates within
            // one service are not removed here, unlike in ExpandDomains.
            return d == null ? 0 : d.Domains.Count;
        }

        private static void EnsureLoaded()
        {
            // Fast path with no lock once a load has published _categories.
            if (_categories != null) return;
            lock (_lock)
            {
                // Second check inside the lock, so a thread that waited while another thread
                // loaded does not parse again.
                if (_categories != null) return;
                var cats = new List<CategoryDef>();
                var byKey = new Dictionary<string, ServiceDef>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string json = ReadCatalogJson();
                    if (!string.IsNullOrEmpty(json)) Parse(json, cats, byKey);
                }
                catch { /* fail safe — empty catalog means feature does nothing */ }
                // _byKey is assigned before _categories because the unlocked fast path tests only
                // _categories; the two assignments must stay inside the lock.
                _byKey = byKey;
                _categories = cats;
            }
        }

        /// <summary>
        /// Returns the first catalog text found. An embedded resource wins; the candidate files are
        /// tried in order only when no resource matches or reading it throws. Returns null when
        /// nothing is found.
        /// </summary>
        private static string ReadCatalogJson()
        {
            // 1) Embedded in RalvaTra.dll (authoritative, avoids hardcoding the namespace).
            try
            {
                Assembly asm = typeof(AppServiceCatalog).Assembly;
                foreach (string name in asm.GetManifestResourceNames())
                {
                    // Matching by suffix finds the resource whatever namespace prefix the build
                    // gave it; the first match in enumeration order is used.
                    if (name.EndsWith("domain-blocklists.json", StringComparison.OrdinalIgnoreCase))
                    {
                        using (Stream s = asm.GetManifestResourceStream(name))
                        using (var r = new StreamReader(s, Encoding.UTF8))
                            return r.ReadToEnd();
                    }
                }
            }
            catch { }
            // 2) Fallback: next to the assembly / common data dir (lets the list be refreshed without a rebuild).
            foreach (string p in CandidatePaths())
            {
                // Each candidate has its own guard, so an unreadable file falls through to the
                // next path instead of ending the search.
                try { if (!string.IsNullOrEmpty(p) && File.Exists(p)) return File.ReadAllText(p); }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Yields up to three paths lazily: the application base directory, then a folder under the
        /// common application data folder, then its WebProtect subfolder. A folder lookup that
        /// throws just drops its paths.
        /// </summary>
        private static IEnumerable<string> CandidatePaths()
        {
            string baseDir = null;
            try { baseDir = AppDomain.CurrentDomain.BaseDirectory; } catch { }
            if (!string.IsNullOrEmpty(baseDir)) yield return Path.Combine(baseDir, "domain-blocklists.json");
            string data = null;
            try { data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EAgent"); } catch { }
            if (!string.IsNullOrEmpty(data))
            {
                yield return Path.Combine(data, "domain-blocklists.json");
                yield return Path.Combine(data, "WebProtect", "domain-blocklists.json");
            }
        }

        // ---------------- minimal JSON parser (no external references) ----------------
        private static void Parse(string json, List<CategoryDef> cats, Dictionary<string, ServiceDef> byKey)
        {
            int i = 0;
            // The root must be a JSON object whose keys are category keys; any other root leaves
            // cats and byKey empty.
            object root = JsonReader.ParseValue(json, ref i);
            var rootMap = root as Dictionary<string, object>;
            if (rootMap == null) return;
            foreach (var catEntry in rootMap)
            {
                var catMap = catEntry.Value as Dictionary<string, object>;
                if (catMap == null) continue;
                var cat = new CategoryDef { Key = catEntry.Key, Label = AsString(catMap, "label", catEntry.Key) };
                // A category whose "services" entry is missing or not an object is still added,
                // with an empty service list.
                var svcs = catMap.ContainsKey("services") ? catMap["services"] as Dictionary<string, object> : null;
                if (svcs != null)
                {
                    foreach (var svcEntry in svcs)
                    {
                        var svcMap = svcEntry.Value as Dictionary<string, object>;
                        if (svcMap == null) continue;
                        // Name falls back to the service key, and Icon to an empty string, when
                        // the field is missing or not a string.
                        var svc = new ServiceDef
                        {
                            Key = svcEntry.Key,
                            Name = AsString(svcMap, "name", svcEntry.Key),
                            Icon = AsString(svcMap, "icon", ""),
                            CategoryKey = cat.Key,
                            CategoryLabel = cat.Label
                        };
                        // A non-array "domains" value is ignored; within an array, non-string
                        // items such as numbers or null are dropped.
                        var doms = svcMap.ContainsKey("domains") ? svcMap["domains"] as List<object> : null;
                        if (doms != null)
                            foreach (var o in doms) { var sDom = o as string; if (!string.IsNullOrWhiteSpace(sDom)) svc.Domains.Add(sDom.Trim().ToLowerInvariant()); }
                        cat.Services.Add(svc);
                        // Stored lower-cased, matching TryGetService, which lower-cases its
                        // trimmed input before the lookup.
                        byKey[svc.Key.ToLowerInvariant()] = svc;
                    }
                }
                cats.Add(cat);
            }
        }

        private static string AsString(Dictionary<string, object> o, string key, string def)
        {
            object v;
            // Returns def for a null map, a missing key, or a value of another type such as a
            // number.
            return (o != null && o.TryGetValue(key, out v) && v is string) ? (string)v : def;
        }

        /// <summary>Small self-contained JSON reader sufficient for our controlled file
        /// (objects, arrays, strings, numbers, true/false/null, basic escapes incl. \u).</summary>
        private static class JsonReader
        {
            /// <summary>
            /// Dispatches on the first non-space character and returns null past the end. Literals
            /// are recognized by their first letter alone and skipped by length: "true" advances i
            /// by 4 and "false" by 5. Anything else goes to ParseNumber.
            /// </summary>
            public static object ParseValue(string s, ref int i)
            {
                SkipWs(s, ref i);
                if (i >= s.Length) return null;
                char c = s[i];
                if (c == '{') return ParseObject(s, ref i);
                if (c == '[') return ParseArray(s, ref i);
                if (c == '"') return ParseString(s, ref i);
                if (c == 't') { i += 4; return true; }
                if (c == 'f') { i += 5; return false; }
                if (c == 'n') { i += 4; return null; }
                return ParseNumber(s, ref i);
            }

            /// <summary>
            /// A repeated key overwrites the earlier value. A missing colon is tolerated, and when
            /// neither a comma nor a closing brace follows a value, the loop stops and returns what
            /// it has read so far.
            /// </summary>
            private static Dictionary<string, object> ParseObject(string s, ref int i)
            {
                var d = new Dictionary<string, object>();
                i++; // {
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (i < s.Length)
                {
                    SkipWs(s, ref i);
                    // ParseString returns an empty string without consuming anything when the key
                    // does not start with a quote.
                    string key = ParseString(s, ref i);
                    SkipWs(s, ref i);
                    if (i < s.Length && s[i] == ':') i++;
                    object val = ParseValue(s, ref i);
                    d[key] = val;
                    SkipWs(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; break; }
                    break;
                }
                return d;
            }

            /// <summary>
            /// Same shape as ParseObject: stops at the closing bracket, or early at any unexpected
            /// character, and keeps the items already read.
            /// </summary>
            private static List<object> ParseArray(string s, ref int i)
            {
                var l = new List<object>();
                i++; // [
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (i < s.Length)
                {
                    object v = ParseValue(s, ref i);
                    l.Add(v);
                    SkipWs(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; break; }
                    break;
                }
                return l;
            }

            private static string ParseString(string s, ref int i)
            {
                var sb = new StringBuilder();
                // With no opening quote, nothing is consumed and an empty string is returned.
                if (i >= s.Length || s[i] != '"') return "";
                i++; // opening quote
                while (i < s.Length)
                {
                    char c = s[i++];
                    if (c == '"') break;
                    if (c == '\\' && i < s.Length)
                    {
                        char e = s[i++];
                        switch (e)
                        {
                            case '"': sb.Append('"'); break;
                            case '\\': sb.Append('\\'); break;
                            case '/': sb.Append('/'); break;
                            case 'n': sb.Append('\n'); break;
                            case 't': sb.Append('\t'); break;
                            case 'r': sb.Append('\r'); break;
                            case 'b': sb.Append('\b'); break;
                            case 'f': sb.Append('\f'); break;
                            case 'u':
                                if (i + 4 <= s.Length)
                                {
                                    int code;
                                    if (int.TryParse(s.Substring(i, 4), System.Globalization.NumberStyles.HexNumber,
                                        System.Globalization.CultureInfo.InvariantCulture, out code))
                                        sb.Append((char)code);
                                    i += 4;
                                }
                                break;
                            // An unknown escape keeps the escaped character, so \q yields q.
                            default: sb.Append(e); break;
                        }
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }

            private static object ParseNumber(string s, ref int i)
            {
                int start = i;
                // Consumes a run of digits, signs, dots and exponent letters: "-1.5e3," stops at
                // the comma and yields -1500.0. A run that fails to parse, including an empty one,
                // yields 0.0.
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.' || s[i] == 'e' || s[i] == 'E'))
                    i++;
                double d;
                if (double.TryParse(s.Substring(start, i - start), System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out d)) return d;
                return 0.0;
            }

            private static void SkipWs(string s, ref int i)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            }
        }
    }
}
