// SurfGuardDns - SafeSearch forced-IP map.
// When the operator turns SafeSearch on, the DNS proxy answers the search
// hosts below with a FIXED IP (the engines' safe-search enforcement
// addresses). Forcing the IP makes the engine serve its strict safe-search
// results. It never redirects to a block page.
using System;
using System.Collections.Generic;
using System.Net;

namespace BrateLin.WebProtect
{
    /// <summary>
    /// The map is built once, on first use of the class. Lookups are exact host matches only, so a
    /// subdomain such as images.google.com is not forced.
    /// </summary>
    public static class SafeSearch
    {
        // Host -> forced IPv4. Matched host (lower-cased, trimmed) returns
        // TryGetIp true; DnsProxy then synthesises the reply with this IP.
        private static readonly Dictionary<string, IPAddress> _map = Build();

        public static bool TryGetIp(string host, out IPAddress ip)
        {
            // Null or empty input returns false with ip set to null.
            if (string.IsNullOrEmpty(host)) { ip = null; return false; }
            // Trim trailing dot so "www.google.com." still matches "www.google.com".
            return _map.TryGetValue(host.ToLowerInvariant().TrimEnd('.'), out ip);
        }

        public static bool IsSafeSearchHost(string host)
        {
            IPAddress dummy;
            return TryGetIp(host, out dummy);
        }

        private static Dictionary<string, IPAddress> Build()
        {
            // The comparer already ignores case, and the lookup also lower-cases, so either alone
            // would match. A later assignment to the same key would overwrite the earlier IP.
            var d = new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);

            // --- Google (incl. ccTLDs) ---
            // forcesafesearch.google.com -> 216.239.38.120
            var gIp = IPAddress.Parse("216.239.38.120");
            foreach (var g in GoogleHosts())
            {
                d[g] = gIp;
            }

            // --- Bing ---
            // Bing's strict safe-search address.
            var bIp = IPAddress.Parse("204.79.197.220");
            foreach (var b in new[]{ "www.bing.com","bing.com","cn.bing.com","www.bing.co.in","bing.co.in" })
            {
                d[b] = bIp;
            }

            // --- YouTube Restricted Mode ---
            // 216.239.38.119 is YouTube's Restricted Mode address.
            var ytIp = IPAddress.Parse("216.239.38.119");
            foreach (var y in new[]{ "www.youtube.com","youtube.com","m.youtube.com",
                                     "youtubei.googleapis.com","youtube.googleapis.com" })
            {
                d[y] = ytIp;
            }

            // --- DuckDuckGo ---
            var ddgIp = IPAddress.Parse("40.89.244.238");
            foreach (var ds in new[]{ "duckduckgo.com","www.duckduckgo.com" })
            {
                d[ds] = ddgIp;
            }

            return d;
        }

        /// <summary>
        /// 36 suffixes × 3 prefixes = 108 Google hosts, all mapped to the same forced IP.
        /// </summary>
        private static IEnumerable<string> GoogleHosts()
        {
            var tlds = new[]{ "com","co.in","co.uk","com.au","ca","de","fr","es","it","nl",
                              "com.br","com.mx","co.jp","co.kr","com.hk","com.tw","com.sg",
                              "ae","sa","ru","pl","cz","at","ch","se","no","dk","fi",
                              "com.tr","com.eg","co.za","ie","gr","pt","hu","ro" };
            foreach (var tld in tlds)
            {
                yield return "www.google." + tld;
                yield return "google." + tld;
                yield return "encrypted.google." + tld;
            }
        }
    }
}
