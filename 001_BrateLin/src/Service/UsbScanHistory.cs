/*
 * Keeps a per-drive record of earlier removable-drive scans and answers whether the newest full
 * scan of a given serial and size found it clean. Record builds one JSON line by hand, quoting
 * text fields with J, appends it and then calls TrimIfNeeded to cap the file. Lookup reads every
 * line, walks them newest first and pulls fields with GetStr, GetLong and GetBool. Writer and
 * readers match on exact key spellings and formats, so a change to either side must be mirrored.
 * Both public methods swallow errors: Record passes the message to log, and Lookup returns an
 * empty Entry.
 */
using System;
using System.IO;
using System.Text;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Persistent memory of previously scanned removable drives, keyed by
    /// the volume serial together with the drive size.
    ///
    /// Stored as append-only JSONL, trimmed to the newest MaxLines.
    /// Each record: { ts, serial, size, vdb, depth, clean, threats, label }
    ///   vdb    = VDB identity ("tag@version") of database used
    ///   depth  = "quick" | "full"
    ///   clean  = true if the depth scan found zero infected items
    /// </summary>
    public static class UsbScanHistory
    {
        public struct Entry
        {
            public bool Found;
            public bool KnownClean;     // clean flag of the most recent full scan
            public DateTime LastFull;   // ts of the most recent full scan
            public string VdbTag;       // VDB identity at that scan
        }

        private const int MaxLines = 400;
        private static string Path_ => System.IO.Path.Combine(BrateLinSettings.DataDir, "usb_scan_history.jsonl");

        public static void Record(uint serial, long sizeBytes, string vdbTag, string depth,
            bool clean, int threats, string label, Action<string> log = null)
        {
            try
            {
                // A zero serial is neither written nor looked up, so a drive reporting serial 0
                // never gets a history entry.
                if (serial == 0) return;
                var sb = new StringBuilder("{");
                sb.Append("\"ts\":\"").Append(DateTime.UtcNow.ToString("o")).Append('"');
                // The serial is written as eight lowercase hex digits, e.g. 0x1A2B becomes
                // "00001a2b"; Lookup builds the same string to search for it.
                sb.Append(",\"serial\":\"").Append(serial.ToString("x8")).Append('"');
                sb.Append(",\"size\":").Append(sizeBytes);
                sb.Append(",\"vdb\":").Append(J(vdbTag ?? ""));
                sb.Append(",\"depth\":").Append(J(depth ?? ""));
                sb.Append(",\"clean\":").Append(clean ? "true" : "false");
                sb.Append(",\"threats\":").Append(threats);
                sb.Append(",\"label\":").Append(J(label ?? ""));
                sb.Append('}');

                string f = Path_;
                // The data directory may not exist yet, and the append would throw without it.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(f));
                File.AppendAllText(f, sb.ToString() + "\n");
                // Trimming runs after every append, so the file holds MaxLines + 1 lines only
                // briefly.
                TrimIfNeeded(f);
            }
            catch (Exception ex) { if (log != null) log("[usb-history] record failed: " + ex.Message); }
        }

        public static Entry Lookup(uint serial, long sizeBytes)
        {
            // Returned on every miss or error; VdbTag is "" rather than null so callers can
            // compare it directly.
            var none = new Entry { Found = false, VdbTag = "" };
            try
            {
                if (serial == 0) return none;
                string f = Path_;
                if (!File.Exists(f)) return none;
                string needle = serial.ToString("x8");
                string[] lines = File.ReadAllLines(f);
                // Walk newest -> oldest: first matching full scan of serial+size wins.
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    string ln = lines[i];
                    if (ln.Length == 0) continue;
                    // A cheap substring test on the quoted serial filters lines before any field
                    // parsing.
                    if (ln.IndexOf("\"serial\":\"" + needle + "\"", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    // Quick scans are skipped, so only a full scan can mark a drive as known
                    // clean.
                    if (GetStr(ln, "depth") != "full") continue;
                    // GetLong yields -1 when the field is missing or unparsable.
                    if (GetLong(ln, "size") != sizeBytes) continue;

                    var e = new Entry { Found = true };
                    e.KnownClean = GetBool(ln, "clean");
                    e.VdbTag = GetStr(ln, "vdb");
                    // RoundtripKind keeps the UTC kind of the "o" timestamp; if parsing fails
                    // LastFull stays at its default value.
                    DateTime.TryParse(GetStr(ln, "ts"), null, System.Globalization.DateTimeStyles.RoundtripKind, out e.LastFull);
                    return e;
                }
            }
            catch { }
            return none;
        }

        // --- tiny JSONL field readers ---
        private static string GetStr(string line, string key)
        {
            // Finds the key followed by an opening quote and copies characters up to the next
            // unescaped quote; "" when the key is absent.
            string pat = "\"" + key + "\":\"";
            int i = line.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return "";
            i += pat.Length;
            var sb = new StringBuilder();
            for (; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '\\' && i + 1 < line.Length)
                {
                    i++;
                    char e = line[i];
                    // Undoes J's escapes: n, r and t become control characters, and anything else
                    // is taken literally, so \" becomes " and \\ becomes \.
                    sb.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e);
                    continue;
                }
                if (ch == '"') break;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        private static long GetLong(string line, string key)
        {
            string pat = "\"" + key + "\":";
            int i = line.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return -1;
            i += pat.Length;
            int j = i;
            while (j < line.Length && (char.IsDigit(line[j]) || line[j] == '-')) j++;
            long v;
            return long.TryParse(line.Substring(i, j - i), out v) ? v : -1;
        }

        private static bool GetBool(string line, string key)
        {
            string pat = "\"" + key + "\":";
            int i = line.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return false;
            // True only when "true" starts immediately after the colon; a missing key or any other
            // value counts as false.
            return line.IndexOf("true", i, StringComparison.Ordinal) == i + pat.Length;
        }

        private static void TrimIfNeeded(string file)
        {
            try
            {
                string[] all = File.ReadAllLines(file);
                if (all.Length <= MaxLines) return;
                string[] keep = new string[MaxLines];
                // Copies the newest MaxLines lines, e.g. 401 lines start at index 1, dropping the
                // oldest record.
                Array.Copy(all, all.Length - MaxLines, keep, 0, MaxLines);
                File.WriteAllText(file, string.Join("\n", keep) + "\n");
            }
            catch { }
        }

        private static string J(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                // Escapes backslash, quote, CR, LF and tab; other control characters are written
                // unchanged.
                if (c == '\\') sb.Append("\\\\");
                else if (c == '"') sb.Append("\\\"");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
