/*
 * Holds the RDP protection settings as public fields with built-in defaults, and stores them as
 * one flat JSON object in rdp-config.json under the data directory. Load starts from a default
 * instance and overwrites each field found in the file. It uses small hand-written scanners
 * (BoolOf, StrOr, IntOf, ArrOf), each of which finds the quoted key and reads the value after it,
 * so a missing or malformed key keeps its default. Save writes every field back in a fixed order,
 * escaping strings with Esc and formatting numbers with Int, which produces the shape those
 * scanners read. Both methods swallow all exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Plain mutable settings object: callers change fields directly and call Save to persist them.
    /// The field initializers are the values Load keeps for any key the file lacks or that cannot
    /// be read.
    /// </summary>
    public sealed class RdpProtectionConfig
    {
        public bool   Enabled           = true;
        public string Mode              = "enforce";

        /// <summary>
        /// Each threshold and window is read and written on its own. Load does not check that
        /// windows grow from pair to pair or that values are positive, so a negative number in the
        /// file is kept as it is.
        /// </summary>
        public int FailureThreshold     = 5;
        public int WindowMinutes        = 5;

        public int MidThreshold         = 5;
        public int MidWindowMinutes     = 15;

        public int LongThreshold        = 5;
        public int LongWindowMinutes    = 60;

        public int    DayThreshold      = 30;
        public int    DaySoftThreshold  = 9;
        /// <summary>
        /// Mode and BanDuration are free strings, and StrOr accepts any non-empty value, so an
        /// unexpected word is stored unchanged rather than rejected.
        /// </summary>
        public string BanDuration       = "day";
        public bool   DayThresholdEscalates = true;

        public bool LanWhitelist        = true;
        public bool ThreatFeedAutoBan   = true;
        public bool BlockAnonymousLogons = true;

        /// <summary>Never block these addresses.</summary>
        public string[] TrustedIps = new string[0];

        /// <summary>
        /// Like TrustedIps, this array loads as empty when its key is missing from the file.
        /// </summary>
        public string[] ManualBlockIps = new string[0];

        public bool Managed = false;

        /// <summary>
        /// Recomputed from RdpPaths.Data on every access, so Load and Save resolve to the same
        /// file.
        /// </summary>
        private static string StatePath
        {
            get { return RdpPaths.Data("rdp-config.json"); }
        }

        /// <summary>
        /// Each call returns a separate object with the field defaults, so changes to one are not
        /// shared.
        /// </summary>
        public static RdpProtectionConfig Default()
        {
            return new RdpProtectionConfig();
        }

        public static RdpProtectionConfig Load()
        {
            // Starting from defaults means every key the file does not supply keeps its initial
            // value.
            RdpProtectionConfig d = new RdpProtectionConfig();
            // If anything throws part-way, the catch falls through and returns d with the fields
            // read before the failure and defaults for the rest.
            try
            {
                // A missing or blank file is not an error and yields the defaults.
                if (!File.Exists(StatePath)) return d;
                string t = File.ReadAllText(StatePath);
                if (string.IsNullOrWhiteSpace(t)) return d;
                // Each key is searched for with its surrounding quotes, so "WindowMinutes" cannot
                // match inside "MidWindowMinutes". If a key appears more than once, the first
                // occurrence wins.
                d.Enabled               = BoolOf(t, "Enabled",               d.Enabled);
                d.Mode                  = StrOr (t, "Mode",                  d.Mode);
                d.FailureThreshold      = IntOf (t, "FailureThreshold",      d.FailureThreshold);
                d.WindowMinutes         = IntOf (t, "WindowMinutes",         d.WindowMinutes);
                d.MidThreshold          = IntOf (t, "MidThreshold",          d.MidThreshold);
                d.MidWindowMinutes      = IntOf (t, "MidWindowMinutes",      d.MidWindowMinutes);
                d.LongThreshold         = IntOf (t, "LongThreshold",         d.LongThreshold);
                d.LongWindowMinutes     = IntOf (t, "LongWindowMinutes",     d.LongWindowMinutes);
                d.DayThreshold          = IntOf (t, "DayThreshold",          d.DayThreshold);
                d.DaySoftThreshold      = IntOf (t, "DaySoftThreshold",      d.DaySoftThreshold);
                d.BanDuration           = StrOr (t, "BanDuration",           d.BanDuration);
                d.DayThresholdEscalates = BoolOf(t, "DayThresholdEscalates", d.DayThresholdEscalates);
                d.LanWhitelist          = BoolOf(t, "LanWhitelist",          d.LanWhitelist);
                d.ThreatFeedAutoBan     = BoolOf(t, "ThreatFeedAutoBan",     d.ThreatFeedAutoBan);
                d.BlockAnonymousLogons  = BoolOf(t, "BlockAnonymousLogons",  d.BlockAnonymousLogons);
                d.Managed               = BoolOf(t, "Managed",               d.Managed);
                // ArrOf returns an empty array rather than a default when the key is absent.
                d.TrustedIps            = ArrOf(t, "TrustedIps");
                d.ManualBlockIps        = ArrOf(t, "ManualBlockIps");
            }
            catch { }
            return d;
        }

        public void Save()
        {
            // Every failure, including an unwritable directory, is swallowed, and the caller gets
            // no signal that the settings were not saved.
            try
            {
                StringBuilder sb = new StringBuilder(512);
                // Fields are written with no whitespace. The readers in Load do not depend on this
                // order, only on each key appearing once.
                sb.Append('{');
                sb.Append("\"Enabled\":").Append(Enabled ? "true" : "false");
                sb.Append(",\"Mode\":\"").Append(Esc(Mode)).Append('"');
                sb.Append(",\"FailureThreshold\":").Append(Int(FailureThreshold));
                sb.Append(",\"WindowMinutes\":").Append(Int(WindowMinutes));
                sb.Append(",\"MidThreshold\":").Append(Int(MidThreshold));
                sb.Append(",\"MidWindowMinutes\":").Append(Int(MidWindowMinutes));
                sb.Append(",\"LongThreshold\":").Append(Int(LongThreshold));
                sb.Append(",\"LongWindowMinutes\":").Append(Int(LongWindowMinutes));
                sb.Append(",\"DayThreshold\":").Append(Int(DayThreshold));
                sb.Append(",\"DaySoftThreshold\":").Append(Int(DaySoftThreshold));
                sb.Append(",\"BanDuration\":\"").Append(Esc(BanDuration)).Append('"');
                sb.Append(",\"DayThresholdEscalates\":").Append(DayThresholdEscalates ? "true" : "false");
                sb.Append(",\"LanWhitelist\":").Append(LanWhitelist ? "true" : "false");
                sb.Append(",\"ThreatFeedAutoBan\":").Append(ThreatFeedAutoBan ? "true" : "false");
                sb.Append(",\"BlockAnonymousLogons\":").Append(BlockAnonymousLogons ? "true" : "false");
                sb.Append(",\"Managed\":").Append(Managed ? "true" : "false");
                sb.Append(",\"TrustedIps\":").Append(ArrJson(TrustedIps));
                sb.Append(",\"ManualBlockIps\":").Append(ArrJson(ManualBlockIps));
                sb.Append('}');
                // The directory from BrateLinSettings.DataDir must be the one RdpPaths.Data writes
                // into, or the write below fails silently.
                Directory.CreateDirectory(BrateLinSettings.DataDir);
                // WriteAllText replaces the whole file, so any key in the old file that this
                // method does not write is dropped.
                File.WriteAllText(StatePath, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Invariant culture keeps the sign a plain '-', which IntOf accepts alongside digits.
        /// </summary>
        static string Int(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Writes a JSON array of quoted, escaped strings. A null array becomes [] and a null
        /// element becomes "", so {"x", null} gives ["x",""].
        /// </summary>
        static string ArrJson(string[] a)
        {
            StringBuilder b = new StringBuilder();
            b.Append('[');
            if (a != null)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    if (i > 0) b.Append(',');
                    b.Append('"').Append(Esc(a[i] ?? "")).Append('"');
                }
            }
            b.Append(']');
            return b.ToString();
        }

        /// <summary>Cheap JSON-array-of-strings reader matching the rest of
        /// the project's no-Newtonsoft policy.</summary>
        static string[] ArrOf(string t, string key)
        {
            // Scans from the first '[' after the quoted key to the first ']' after that '[', and
            // collects each quoted run in between, trimmed, with no unescaping. Empty entries are
            // dropped, so "TrustedIps": [" a ", ""] yields {"a"}.
            List<string> o = new List<string>();
            int k = t.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return o.ToArray();
            int lb = t.IndexOf('[', k);
            if (lb < 0) return o.ToArray();
            int rb = t.IndexOf(']', lb);
            if (rb < 0) return o.ToArray();
            int i = lb + 1;
            while (i < rb)
            {
                int q = t.IndexOf('"', i);
                // A quote at or past the closing bracket means there are no more elements, and an
                // element with no closing quote before the bracket is discarded.
                if (q < 0 || q >= rb) break;
                int q2 = t.IndexOf('"', q + 1);
                if (q2 < 0 || q2 > rb) break;
                string s = t.Substring(q + 1, q2 - q - 1).Trim();
                if (s.Length > 0) o.Add(s);
                i = q2 + 1;
            }
            return o.ToArray();
        }

        /// <summary>
        /// Returns the raw text between the first pair of quotes after the key's colon, and falls
        /// back to dflt when that text is empty. For example, "Mode": "audit" gives audit, while
        /// "Mode": "" gives the default.
        /// </summary>
        static string StrOr(string t, string key, string dflt)
        {
            int k = t.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return dflt;
            // The colon search starts just past the quoted key, that is, the key length plus its
            // two quote characters.
            int c = t.IndexOf(':', k + key.Length + 2);
            if (c < 0) return dflt;
            int q1 = t.IndexOf('"', c);
            if (q1 < 0) return dflt;
            int q2 = t.IndexOf('"', q1 + 1);
            if (q2 < 0) return dflt;
            string s = t.Substring(q1 + 1, q2 - q1 - 1);
            return string.IsNullOrEmpty(s) ? dflt : s;
        }

        /// <summary>
        /// Reads only the first non-blank character after the colon: t or T means true, f or F
        /// means false, and anything else, such as a digit, null or a quote, keeps dflt.
        /// </summary>
        static bool BoolOf(string t, string key, bool dflt)
        {
            int k = t.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return dflt;
            int c = t.IndexOf(':', k + key.Length + 2);
            if (c < 0) return dflt;
            int i = c + 1;
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t')) i++;
            if (i < t.Length && (t[i] == 't' || t[i] == 'T')) return true;
            if (i < t.Length && (t[i] == 'f' || t[i] == 'F')) return false;
            return dflt;
        }

        /// <summary>
        /// Collects the run of digits and '-' after the colon and parses it. An empty run, an
        /// out-of-range number or a misplaced sign such as "1-2" fails TryParse and returns dflt.
        /// For example, "WindowMinutes": 10, gives 10, while a quoted "10" gives dflt because the
        /// run stops at the quote.
        /// </summary>
        static int IntOf(string t, string key, int dflt)
        {
            int k = t.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (k < 0) return dflt;
            int c = t.IndexOf(':', k + key.Length + 2);
            if (c < 0) return dflt;
            int i = c + 1;
            while (i < t.Length && (t[i] == ' ' || t[i] == '\t')) i++;
            int s = i;
            while (i < t.Length && (char.IsDigit(t[i]) || t[i] == '-')) i++;
            int v;
            return i > s && int.TryParse(t.Substring(s, i - s), out v) ? v : dflt;
        }

        /// <summary>
        /// Escapes backslash and double quote, and replaces every control character with a space
        /// instead of a \n-style escape. Null or empty input gives "".
        /// </summary>
        static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                if (c == '\\') b.Append("\\\\");
                else if (c == '"') b.Append("\\\"");
                else if (c < ' ') b.Append(' ');
                else b.Append(c);
            }
            return b.ToString();
        }
    }
}
