/*
 * Turns quarantine records into fixed-shape JSON event envelopes for the EDR console, and stores
 * those envelopes in a line-per-event file until they are sent. FromQuarantine picks the event
 * kind, category and guard label from the record's source and names, and derives an event id from
 * stable fields so that the same record always yields the same id. EdrOutbox is the store: Append
 * adds a line and cuts the file when it grows too large, ReadAll returns up to max events from the
 * front, and DropSent removes that many from the front after a send. Every outbox method takes the
 * same lock, so these steps do not interleave within one instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BrateLin.Engine;

namespace BrateLin.Service {
    // Olay (event): BrateLin'ın yerel kuyruğundaki bir quarantine kaydını EDR konsolunun
    // beklediği sabit şemalı (event envelope) JSON'a çevirir.
    static class EdrEvt {
        public static string FromQuarantine(QuarantineItem it, string hwid) {
            string kind = KindFor(it.Source, it.Status);
            string ts = EdrAgent.IsoZ(it.Time);
            // The raw record time is hashed when present, and the formatted ts is used only when
            // it is null, so the id stays tied to the stored value.
            var id = EventId(hwid, it.Time ?? ts, it.Sha256, kind, it.OriginalPath);
            // Önce normalize edilmiş kategori; Generic ya da boşsa kaydın kategorisi, o da yoksa Malware.
            string cat = "";
            try { cat = ThreatNameNormalizer.Normalize(it.Malware).Category; } catch { }
            // If the normalizer returns "Generic" and the record has no category, cat stays
            // "Generic"; "Malware" is used only when both are empty.
            if (string.IsNullOrEmpty(cat) || cat == "Generic") {
                if (!string.IsNullOrEmpty(it.Category)) cat = it.Category;
                else if (string.IsNullOrEmpty(cat)) cat = "Malware";
            }
            string guard = GuardLabel(it.Source);
            // data: guard kaynağı + detay.
            var sb = new StringBuilder("{");
            sb.Append("\"event_id\":").Append(EdrAgent.J(id));
            sb.Append(",\"ts\":").Append(EdrAgent.J(ts));
            sb.Append(",\"kind\":").Append(EdrAgent.J(kind));
            // Severity depends on the final category and the kind together, so it is computed
            // after the category fallback.
            sb.Append(",\"severity\":").Append(EdrAgent.J(EdrAgent.Severity(cat, kind)));
            sb.Append(",\"file\":").Append(EdrAgent.J(Name(it.OriginalPath)));
            sb.Append(",\"path\":").Append(EdrAgent.J(it.OriginalPath ?? ""));
            sb.Append(",\"malware\":").Append(EdrAgent.J(it.Malware ?? ""));
            sb.Append(",\"category\":").Append(EdrAgent.J(cat));
            sb.Append(",\"action\":").Append(EdrAgent.J(it.Status ?? ""));
            sb.Append(",\"source\":").Append(EdrAgent.J(guard));
            sb.Append(",\"md5\":").Append(EdrAgent.J(it.Md5 ?? ""));
            sb.Append(",\"sha1\":").Append(EdrAgent.J(it.Sha1 ?? ""));
            sb.Append(",\"sha256\":").Append(EdrAgent.J(it.Sha256 ?? ""));
            sb.Append(",\"process\":").Append(EdrAgent.J(it.Killed ?? ""));
            sb.Append(",\"data\":{\"guard\":").Append(EdrAgent.J(guard));
            // method is written only when the record's own category differs from the chosen one,
            // such as when the normalizer supplied a more specific category.
            if (!string.IsNullOrEmpty(it.Category) && !string.Equals(it.Category, cat, StringComparison.OrdinalIgnoreCase))
                sb.Append(",\"method\":").Append(EdrAgent.J(it.Category));
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// Source names map to different values here than in KindFor: "memory" and "script" get
        /// Process Guard and Script Guard labels, but their kind is "file-detection".
        /// </summary>
        internal static string GuardLabel(string src) {
            switch ((src ?? "").ToLowerInvariant()) {
                case "process": case "memory": return "Process Guard";
                case "script": case "amsi": return "Script Guard";
                case "ip": return "IP Reputation";
                case "web": return "Web Guard";
                case "usb": return "USB Guard";
                case "ransom": return "Ransom Guard";
                case "boot": return "Boot Scan";
                case "ondemand": return "On-demand scan";
                default: return "File Guard";
            }
        }

        private static string KindFor(string src, string status) {
            switch ((src ?? "").ToLowerInvariant()) {
                case "process": return "process-block";
                case "amsi": return "script-block";
                case "ip": return "ip-block";
                case "web": return "web-block";
                case "usb": return "usb-block";
                default: return "file-detection";
            }
        }

        private static string Name(string p) { try { return string.IsNullOrEmpty(p) ? "" : Path.GetFileName(p); } catch { return ""; } }

        // Event Identity: SHA256(hwid|ts|(sha256||path)|kind) — yeniden denemede aynı id üretir.
        private static string EventId(string hwid, string ts, string sha, string kind, string path) {
            try {
                using (var sha256 = SHA256.Create()) {
                    // Example inputs "H1", "2024…Z", a hash value and "file-detection" are joined
                    // with "|" and hashed to 64 lowercase hex characters.
                    byte[] h = sha256.ComputeHash(Encoding.UTF8.GetBytes(hwid + "|" + ts + "|" + (sha ?? path ?? "") + "|" + kind));
                    return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
                }
            } catch { return Guid.NewGuid().ToString("N"); }
        }
    }

    // Kalıcı olay kuyruğu: edr-outbox.jsonl — satır-başına bir olay, ekleme-yalnız.
    // Sınırlı (taşarsa en eskiler kırpılır). Gönderilen olaylar DropSent ile kaldırılır;
    // kalanlar dosyada kalır.
    sealed class EdrOutbox {
        private readonly object _lock = new object();
        private readonly string _path;
        private const long Cap = 8L * 1024 * 1024; // ~8 MB; sınırsız büyümeyi önler

        public EdrOutbox(string dir) { _path = Path.Combine(dir, "edr-outbox.jsonl"); }

        public void Append(string json) {
            lock (_lock) {
                try {
                    var fi = new FileInfo(_path);
                    // The size is checked before the write, so the file can go past the cap by one
                    // event before it is cut.
                    if (fi.Exists && fi.Length > Cap) {
                        // Trim the oldest half (FIFO).
                        try {
                            var all = File.ReadAllLines(_path);
                            // Keeps the newest half by line count: for 101 lines, the last 50
                            // stay.
                            int keep = all.Length / 2;
                            var kept = new string[keep];
                            Array.Copy(all, all.Length - keep, kept, 0, keep);
                            File.WriteAllLines(_path, kept, Encoding.UTF8);
                        } catch { File.WriteAllText(_path, ""); }
                    }
                    File.AppendAllText(_path, json + "\n", Encoding.UTF8);
                } catch { }
            }
        }

        public List<string> ReadAll(int max) {
            var list = new List<string>();
            lock (_lock) {
                try {
                    if (!File.Exists(_path)) return list;
                    foreach (var line in File.ReadAllLines(_path)) {
                        var t = (line ?? "").Trim();
                        // Blank and one-character lines are skipped with the same rule DropSent
                        // uses, so the count returned here matches what DropSent removes.
                        if (t.Length > 1) list.Add(t);
                        if (list.Count >= max) break;
                    }
                } catch { }
            }
            return list;
        }

        /// Drops the first n sent events; the others remain in the file.
        public void DropSent(int n) {
            lock (_lock) {
                try {
                    if (!File.Exists(_path)) return;
                    var all = File.ReadAllLines(_path);
                    int ok = 0;
                    var rest = new List<string>();
                    foreach (var line in all) {
                        // Only non-blank lines count toward n, and blank lines among the leading
                        // ones are dropped along with them.
                        if (ok < n) { if ((line ?? "").Trim().Length > 1) ok++; }
                        else rest.Add(line);
                    }
                    // An emptied queue is written as an empty file instead of being deleted.
                    if (rest.Count == 0) File.WriteAllText(_path, "");
                    else File.WriteAllLines(_path, rest);
                } catch { }
            }
        }
    }
}
