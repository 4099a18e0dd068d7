/*
 * Turns a vendor's raw detection name into a uniform display name of the form
 * Platform.[Category.]Family[.variant] plus a broad category. Normalize checks exact overrides,
 * strips at most one known prefix, splits the rest into tokens, then picks the first platform
 * token, the first category token, a family token and a short variant token from the lookup
 * tables. Hash-like tokens are skipped throughout. Missing pieces fall back to the Win platform,
 * Generic category and Generic family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrateLin.Engine
{
    public static class ThreatNameNormalizer
    {
        /// <summary>
        /// Raw keeps the caller's original string, including any surrounding spaces.
        /// </summary>
        public struct Result
        {
            public string DisplayName;
            public string Category;
            public string Raw;
        }

        /// <summary>
        /// Checked in order and only the first matching prefix is removed; an empty tag strips the
        /// prefix without influencing the category.
        /// </summary>
        static readonly (string Pre, string Tag)[] _prefixes = new[]
        {
            ("not-a-virus:", "PUA"),
            ("HEUR:", "Heuristic"),
            ("UDS:", "Heuristic"),
            ("HEURISTIC:", "Heuristic"),
            ("Heur.", "Heuristic"),
            ("Heur:", "Heuristic"),
            ("Suspected.", ""),   // strip, keep scanning
            ("Suspicious.", ""),
        };

        /// <summary>
        /// Case-insensitive map from a whole token to a platform label; script, document and web
        /// formats count as platforms here.
        /// </summary>
        static readonly Dictionary<string, string> _platforms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"win32","Win"},{"win64","Win"},{"w32","Win"},{"w64","Win"},{"win","Win"},
            {"linux","Linux"},{"linux32","Linux"},{"linux64","Linux"},{"elf","Linux"},
            {"android","Android"},{"androidos","Android"},{"apk","Android"},
            {"osx","macOS"},{"macos","macOS"},{"mach-o","macOS"},
            {"ios","iOS"},
            {"js","Script"},{"vbs","Script"},{"ps","Script"},{"powershell","Script"},
            {"python","Script"},{"perl","Script"},{"ruby","Script"},{"bash","Script"},
            {"bat","Script"},{"cmd","Script"},{"sh","Script"},{"wsf","Script"},
            {"pdf","PDF"},{"html","Web"},{"htm","Web"},{"php","Web"},{"aspx","Web"},
            {"office","Office"},{"doc","Office"},{"docm","Office"},{"xls","Office"},
            {"xlsm","Office"},{"ppt","Office"},{"pptm","Office"},{"rtf","Office"},
            {"macro","Office"},{"ole","Office"},
            {"java","Java"},{"class","Java"},{"jar","Java"},
            {"msil","Win"},{"dotnet","Win"},{".net","Win"},
        };

        /// <summary>
        /// Case-insensitive and matched against whole tokens, not substrings.
        /// </summary>
        static readonly Dictionary<string, string> _categories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"ransom","Ransomware"},{"ransomware","Ransomware"},{"crypto","Ransomware"},
            {"trojan","Trojan"},{"troj","Trojan"},
            {"backdoor","Backdoor"},{"rat","Backdoor"},
            {"worm","Worm"},{"autorun-worm","Worm"},
            {"virus","Virus"},{"fileinfector","Virus"},{"file-infector","Virus"},
            {"rootkit","Rootkit"},{"bootkit","Rootkit"},
            {"spyware","Spyware"},{"stealer","Spyware"},{"infostealer","Spyware"},{"keylogger","Spyware"},{"banker","Spyware"},
            {"adware","Adware"},
            {"pua","PUA"},{"pup","PUA"},{"riskware","PUA"},{"riskt","PUA"},
            {"dropper","Dropper"},{"downloader","Downloader"},{"injector","Dropper"},
            {"exploit","Exploit"},{"cve","Exploit"},
            {"heur","Heuristic"},{"heuristic","Heuristic"},{"generic","Generic"},
            {"behaveslike","Heuristic"},
            {"hacktool","HackTool"},{"tool","HackTool"},{"dualuse","HackTool"},
            {"packed","Packed"},{"obfuscated","Packed"},{"cryptor","Packed"},
            {"test","Test"},{"eicar","Test"},
        };

        // Vendors often return these raw
        static readonly Dictionary<string, Result> _overrides = new Dictionary<string, Result>(StringComparer.OrdinalIgnoreCase)
        {
            {"EICAR-Test-File", new Result{DisplayName="Test.EICAR",Category="Test"}},
            {"EICAR", new Result{DisplayName="Test.EICAR",Category="Test"}},
            {"BehavesLike", new Result{DisplayName="Win.Heuristic.Generic",Category="Heuristic"}},
            {"SuspectFile", new Result{DisplayName="Win.Suspicious",Category="Heuristic"}},
            {"Suspicous", new Result{DisplayName="Win.Suspicious",Category="Heuristic"}},
        };

        /// <summary>
        /// A token counts as a hash-like variant if it is 9 or more lower-case hex digits or 16 or
        /// more base64-style characters; matching is case-sensitive, so upper-case hex only
        /// qualifies through the second pattern.
        /// </summary>
        static readonly Regex _junkVariant = new Regex(@"^[a-f0-9]{9,}$|^[A-Za-z0-9+/]{16,}$", RegexOptions.Compiled);

        public static Result Normalize(string raw)
        {
            // These defaults are returned unchanged for null or blank input.
            var r = new Result { Raw = raw ?? "", DisplayName = "Unknown", Category = "Generic" };
            if (string.IsNullOrWhiteSpace(raw)) return r;

            var name = raw.Trim();
            // exact-name overrides first
            if (_overrides.TryGetValue(name, out var ov)) { ov.Raw = raw; return ov; }
            string prefixTag = null;
            foreach (var p in _prefixes)
            {
                if (name.StartsWith(p.Pre, StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(p.Pre.Length);
                    // Both branches stop at the first match, so a second prefix such as
                    // "not-a-virus:HEUR:x" keeps HEUR inside the name for tokenising.
                    if (string.IsNullOrEmpty(p.Tag)) break;
                    prefixTag = p.Tag; break;
                }
            }
            // Removes separators left at the front after stripping, e.g. "Suspicious..Foo" becomes
            // "Foo".
            name = name.Trim().TrimStart('.', ':', ' ');

            // tokenize: e.g. "Win32.Trojan.Ransom.Foo.Gen" or "Trojan:JS/Agent.XYZ!tr" or "VBS.CoinMiner.gen"
            var tokens = name.Split(new[] { '.', ':', '/', '!' }, StringSplitOptions.RemoveEmptyEntries)
                               .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            // A name made only of separators reaches here with no tokens and is reported as
            // generic suspicious.
            if (tokens.Count == 0) { r.DisplayName = "Win.Suspicious"; r.Category = "Heuristic"; return r; }

            // platform: first platform-looking token
            string platform = "Win";
            // Staying at -1 means no platform token, so the family search then starts from the
            // category index alone.
            int platIdx = -1;
            for (int i = 0; i < tokens.Count; i++)
            {
                if (_platforms.TryGetValue(tokens[i], out var pl)) { platform = pl; platIdx = i; break; }
            }
            // category: first category-looking token
            string category = "Generic";
            int catIdx = -1;
            for (int i = 0; i < tokens.Count; i++)
            {
                if (_categories.TryGetValue(tokens[i], out var c)) { category = c; catIdx = i; break; }
            }
            // A not-a-virus prefix forces PUA whatever token matched; a heuristic prefix only
            // fills in when no category token was found.
            if (prefixTag == "PUA") category = "PUA";
            else if (prefixTag == "Heuristic" && category == "Generic") category = "Heuristic";

            // family = next meaningful token after category/platform (skip junk-hash-like variants)
            string family = null;
            // Family search starts after whichever of platform or category came later; for
            // "Trojan:JS/Agent.XYZ!tr" the tokens are Trojan, JS, Agent, XYZ, tr, category is at 0
            // and platform at 1, so the search starts at 2 and the family is "Agent".
            int startIdx = Math.Max(catIdx + 1, platIdx + 1);
            for (int i = startIdx; i < tokens.Count; i++)
            {
                var t = tokens[i];
                if (_platforms.ContainsKey(t) || _categories.ContainsKey(t)) continue;
                if (_junkVariant.IsMatch(t)) continue; // hash-y variant tag
                family = TitleCase(t);
                break;
            }
            // if still nothing, look before the category
            if (family == null)
            {
                // Fallback that scans tokens before the start index, e.g. "Alpha.Trojan" has
                // nothing after the category, so the family becomes "Alpha".
                for (int i = 0; i < startIdx; i++)
                {
                    var t = tokens[i];
                    if (_platforms.ContainsKey(t) || _categories.ContainsKey(t)) continue;
                    if (_junkVariant.IsMatch(t)) continue;
                    family = TitleCase(t); break;
                }
            }
            if (family == null) family = "Generic";

            // variant = a trailing short token
            string variant = null;
            // look for a trailing token that isn't platform/category/family and is short
            for (int i = Math.Max(startIdx, 0) + 1; i < tokens.Count; i++)
            {
                // The scan begins one past startIdx, skipping the family slot; continuing the
                // example, "XYZ" is the first candidate and, being three characters or fewer,
                // becomes "xyz", giving Script.Trojan.Agent.xyz.
                var t = tokens[i];
                if (_platforms.ContainsKey(t) || _categories.ContainsKey(t)) continue;
                if (_junkVariant.IsMatch(t)) continue;
                if (t.Equals(family, StringComparison.OrdinalIgnoreCase)) continue;
                // Variants of up to three characters are lower-cased, 4 to 12 title-cased; longer
                // tokens are skipped and the scan continues.
                if (t.Length <= 12) { variant = t.Length <= 3 ? t.ToLowerInvariant() : TitleCase(t); break; }
            }

            var sb = new StringBuilder();
            sb.Append(platform).Append('.');
            // The category segment appears only when a category token was actually found, so a
            // Heuristic category that came from the prefix alone is returned in Category but not
            // shown in the name.
            if (prefixTag == "PUA") sb.Append("PUA.");
            else if (catIdx >= 0 && category != "Generic") sb.Append(category).Append('.');
            sb.Append(family);
            if (!string.IsNullOrEmpty(variant)) sb.Append('.').Append(variant);

            r.DisplayName = sb.ToString();
            r.Category = category;
            return r;
        }

        /// <summary>
        /// Three characters or fewer become all upper case, e.g. "abc" becomes "ABC"; longer tokens
        /// get an upper-case first letter and a lower-case rest, so "AGENT" becomes "Agent".
        /// </summary>
        static string TitleCase(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (s.Length <= 3) return s.ToUpperInvariant();
            return char.ToUpperInvariant(s[0]) + s.Substring(1).ToLowerInvariant();
        }
    }
}
