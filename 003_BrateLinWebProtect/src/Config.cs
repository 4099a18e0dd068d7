// SurfGuardDns - config.json.
//   {
//     "upstream": "192.168.1.1",
//     "safeSearch": false,
//     "categories": {
//       "malware": { "file": "blocklists\\malware.txt", "enabled": true },
//       ...
//     }
//   }
// The same layout the service's EDR policy writes into ProgramData.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace BrateLin.WebProtect
{
    public sealed class Config
    {
        public sealed class CategoryEntry
        {
            public string Name;
            public string File;
            public bool Enabled;
        }

        /// <summary>Categories in file order. Empty when config.json is missing.</summary>
        public List<CategoryEntry> Categories { get; } = new List<CategoryEntry>();
        public string Upstream { get; private set; } = "1.1.1.1";
        public bool SafeSearch { get; private set; }

        /// <summary>A missing file gives an empty config; a malformed one throws.</summary>
        public static Config Load(string path)
        {
            var cfg = new Config();
            if (!System.IO.File.Exists(path)) return cfg;
            var root = new JavaScriptSerializer().DeserializeObject(System.IO.File.ReadAllText(path)) as Dictionary<string, object>;
            if (root == null) throw new InvalidDataException("config.json: top level is not an object");

            object v;
            if (root.TryGetValue("upstream", out v) && v is string && ((string)v).Trim().Length > 0)
                cfg.Upstream = ((string)v).Trim();
            if (root.TryGetValue("safeSearch", out v) && v is bool)
                cfg.SafeSearch = (bool)v;

            var cats = (root.TryGetValue("categories", out v) ? v : null) as Dictionary<string, object>;
            if (cats != null)
            {
                foreach (var kv in cats)
                {
                    var c = kv.Value as Dictionary<string, object>;
                    if (c == null) continue;
                    var e = new CategoryEntry { Name = kv.Key, File = kv.Key + ".txt", Enabled = true };
                    if (c.TryGetValue("file", out v) && v is string) e.File = (string)v;
                    if (c.TryGetValue("enabled", out v) && v is bool) e.Enabled = (bool)v;
                    cfg.Categories.Add(e);
                }
            }
            return cfg;
        }
    }
}
