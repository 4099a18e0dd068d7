using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BrateLin.Engine
{
    /// <summary>
    /// The quarantine vault. A quarantined file is stored gzip-compressed as
    /// <c>&lt;id&gt;.quar</c> with its record in <c>&lt;id&gt;.json</c>; the original is removed.
    /// Every action and alert is appended as one JSON line to <c>quarantine_log.jsonl</c>,
    /// which the tray follows for its notifications. The vault's list comes from the records,
    /// not from the log, so trimming the log loses no item.
    /// </summary>
    public sealed class Quarantine
    {
        public const string LogFileName = "quarantine_log.jsonl";

        /// <summary>Environment.TickCount of the last write the minifilter blocked; the
        /// rollback cache pauses while a block is recent.</summary>
        public static int LastMinifilterBlockTick = int.MinValue;

        private static readonly object _logLock = new object();
        private readonly string _dir;

        public Quarantine(string dir)
        {
            _dir = string.IsNullOrEmpty(dir) ? Path.Combine(BrateLinSettings.DataDir, "quarantine") : dir;
        }

        public string LogPath { get { return Path.Combine(_dir, LogFileName); } }

        /// <summary>
        /// Acts on a detection as <paramref name="action"/> says ("quarantine", "delete", "ask"
        /// keeps it in the vault for review, "log" leaves the file). Returns the vault file when
        /// the file was put in the vault, otherwise null; <paramref name="state"/> gives the
        /// outcome ("quarantined", "review", "deleted", "logged", or "failed: ...").
        /// </summary>
        public string Apply(ScanResult r, string action, string source, out string state,
                            string killNote = null, string restoreUnc = null)
        {
            state = "failed: no detection";
            if (r == null || string.IsNullOrEmpty(r.FilePath)) return null;
            string path = r.FilePath;
            action = BrateLinSettings.NormalizeAction(action);
            var item = new QuarantineItem
            {
                Id = NewId(),
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                OriginalPath = path,
                Malware = r.MalwareName ?? "Malware",
                Category = r.Category ?? Detections.Category(r.MalwareName),
                Source = source ?? "realtime",
                Killed = killNote,
            };

            if (action == "log")
            {
                item.Status = "logged";
                AppendLog(Line(item, restoreUnc));
                state = "logged";
                return null;
            }

            byte[] data;
            try { data = ReadShared(path); }
            catch (Exception ex) { state = "failed: " + ex.Message; return null; }
            Hashes(data, item);

            if (action == "delete")
            {
                if (!RemoveOriginal(path, item)) { state = "failed: file could not be deleted"; return null; }
                item.Status = "deleted";
                AppendLog(Line(item, restoreUnc));
                state = "deleted";
                return null;
            }

            // quarantine, or ask: the file waits in the vault for the user's decision.
            string quarPath;
            try
            {
                Directory.CreateDirectory(_dir);
                item.QuarantinedAs = item.Id + ".quar";
                quarPath = Path.Combine(_dir, item.QuarantinedAs);
                using (var fs = new FileStream(quarPath, FileMode.CreateNew, FileAccess.Write))
                using (var gz = new GZipStream(fs, CompressionLevel.Optimal))
                    gz.Write(data, 0, data.Length);
            }
            catch (Exception ex) { state = "failed: " + ex.Message; return null; }

            item.Status = action == "ask" ? "review" : "quarantined";
            // A file that stays locked is still secured in the vault; the record marks that the
            // original is in place.
            item.InPlace = !RemoveOriginal(path, item);
            string line = Line(item, restoreUnc);
            try { File.WriteAllText(RecordPath(item.Id), line, Encoding.UTF8); }
            catch (Exception ex)
            {
                try { File.Delete(quarPath); } catch { }
                state = "failed: " + ex.Message;
                return null;
            }
            AppendLog(line);
            state = item.Status;
            return quarPath;
        }

        /// <summary>The items held in the vault (quarantined or awaiting review), newest first.</summary>
        public List<QuarantineItem> GetItems()
        {
            var list = new List<QuarantineItem>();
            string[] files;
            try { files = Directory.GetFiles(_dir, "*.json"); }
            catch { return list; }
            var ser = new JavaScriptSerializer();
            foreach (string f in files)
            {
                try
                {
                    var d = ser.DeserializeObject(File.ReadAllText(f, Encoding.UTF8)) as Dictionary<string, object>;
                    if (d == null) continue;
                    QuarantineItem item = FromRecord(d);
                    if (string.IsNullOrEmpty(item.Id) || !item.InVault) continue;
                    if (!File.Exists(Path.Combine(_dir, item.QuarantinedAs ?? ""))) continue;
                    list.Add(item);
                }
                catch { /* a damaged record is skipped */ }
            }
            list.Sort(delegate(QuarantineItem a, QuarantineItem b) { return string.CompareOrdinal(b.Time ?? "", a.Time ?? ""); });
            return list;
        }

        /// <summary>
        /// Puts the file back where it was and adds its path to the exclusions in
        /// <paramref name="settings"/>, so it is not quarantined again. An existing file at the
        /// original path is not overwritten.
        /// </summary>
        public bool Restore(QuarantineItem item, BrateLinSettings settings, out string error)
        {
            error = null;
            if (item == null || string.IsNullOrEmpty(item.Id) || string.IsNullOrEmpty(item.OriginalPath))
            { error = "no item"; return false; }
            string quarPath = Path.Combine(_dir, item.QuarantinedAs ?? (item.Id + ".quar"));
            if (!File.Exists(quarPath)) { error = "the quarantined copy is missing"; return false; }
            if (File.Exists(item.OriginalPath) && !item.InPlace)
            { error = "a file already exists at " + item.OriginalPath; return false; }
            try
            {
                string dir = Path.GetDirectoryName(item.OriginalPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                if (!File.Exists(item.OriginalPath))
                {
                    string tmp = item.OriginalPath + ".restore.tmp";
                    using (var src = new FileStream(quarPath, FileMode.Open, FileAccess.Read))
                    using (var gz = new GZipStream(src, CompressionMode.Decompress))
                    using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                        gz.CopyTo(dst);
                    File.Move(tmp, item.OriginalPath);
                }
            }
            catch (Exception ex) { error = ex.Message; return false; }

            if (settings != null) { try { settings.AddExclusion(item.OriginalPath); } catch { } }
            item.Status = "restored";
            Remove(item, quarPath);
            return true;
        }

        /// <summary>Removes the item and its stored copy for good.</summary>
        public bool Delete(QuarantineItem item, out string error)
        {
            error = null;
            if (item == null || string.IsNullOrEmpty(item.Id)) { error = "no item"; return false; }
            string quarPath = Path.Combine(_dir, item.QuarantinedAs ?? (item.Id + ".quar"));
            try { if (File.Exists(quarPath)) File.Delete(quarPath); }
            catch (Exception ex) { error = ex.Message; return false; }
            item.Status = "deleted";
            Remove(item, null);
            return true;
        }

        /// <summary>Records a detection that was only alerted on (nothing moved or killed).</summary>
        public void LogAlert(string malware, string path, string category, string source = "heuristic")
        {
            var item = new QuarantineItem
            {
                Id = NewId(), Time = Now(), OriginalPath = path, Malware = malware,
                Category = category, Source = source, Status = "alert",
            };
            AppendLog(Line(item, null));
        }

        /// <summary>Records a script AMSI blocked; <paramref name="preview"/> is a short
        /// excerpt of the script for the notification.</summary>
        public void LogAmsiBlock(string malware, string scriptName, string preview)
        {
            var item = new QuarantineItem
            {
                Id = NewId(), Time = Now(), OriginalPath = scriptName ?? "", Malware = malware,
                Category = "Script", Source = "amsi", Status = "blocked",
            };
            AppendLog(Line(item, null, preview));
        }

        /// <summary>Records an in-memory threat or a malicious loaded module and what happened
        /// to its host ("killed" or "reboot").</summary>
        public void LogMemoryKill(string malware, string path, string killNote, string state)
        {
            bool module = (malware ?? "").EndsWith("(loaded module)", StringComparison.OrdinalIgnoreCase);
            var item = new QuarantineItem
            {
                Id = NewId(), Time = Now(), OriginalPath = path, Malware = malware,
                Category = module ? "Malware" : "Fileless", Source = module ? "module" : "memory",
                Status = state ?? "killed", Killed = killNote,
            };
            AppendLog(Line(item, null));
        }

        /// <summary>Records what remediation removed for a detected file, one line per step.</summary>
        public void LogRemediation(string path, string lines)
        {
            AppendLog("{\"type\":\"remediation\",\"time\":" + J(Now()) + ",\"original\":" + J(path) + ",\"rem\":" + J(lines) + "}");
        }

        // ---- internals ----

        private void Remove(QuarantineItem item, string quarPath)
        {
            if (quarPath != null) { try { File.Delete(quarPath); } catch { } }
            try { File.Delete(RecordPath(item.Id)); } catch { }
            AppendLog(Line(item, null));
        }

        private string RecordPath(string id) { return Path.Combine(_dir, id + ".json"); }

        private void AppendLog(string line)
        {
            try
            {
                lock (_logLock)
                {
                    Directory.CreateDirectory(_dir);
                    File.AppendAllText(LogPath, line + "\n", Encoding.UTF8);
                }
            }
            catch { /* the log never stops an action */ }
        }

        private static bool RemoveOriginal(string path, QuarantineItem item)
        {
            try
            {
                var attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
                File.Delete(path);
                return !File.Exists(path);
            }
            catch { return false; }
        }

        private static byte[] ReadShared(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static void Hashes(byte[] data, QuarantineItem item)
        {
            using (var md5 = MD5.Create()) item.Md5 = Hex(md5.ComputeHash(data));
            using (var sha1 = SHA1.Create()) item.Sha1 = Hex(sha1.ComputeHash(data));
            using (var sha256 = SHA256.Create()) item.Sha256 = Hex(sha256.ComputeHash(data));
        }

        private static QuarantineItem FromRecord(Dictionary<string, object> d)
        {
            return new QuarantineItem
            {
                Id = Str(d, "id"), Time = Str(d, "time"), OriginalPath = Str(d, "original"),
                Malware = Str(d, "malware"), Category = Str(d, "category"),
                QuarantinedAs = Str(d, "quarantined_as"), Status = Str(d, "status"),
                Source = Str(d, "source"), Killed = Str(d, "killed"),
                Md5 = Str(d, "md5"), Sha1 = Str(d, "sha1"), Sha256 = Str(d, "sha256"),
                InPlace = d.ContainsKey("in_place") && d["in_place"] is bool && (bool)d["in_place"],
            };
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? v.ToString() : null;
        }

        // One record, in the field names the tray's detection watcher reads.
        private static string Line(QuarantineItem item, string restoreUnc, string preview = null)
        {
            var sb = new StringBuilder(512);
            sb.Append('{');
            sb.Append("\"id\":").Append(J(item.Id));
            sb.Append(",\"time\":").Append(J(item.Time));
            sb.Append(",\"original\":").Append(J(item.OriginalPath));
            sb.Append(",\"malware\":").Append(J(item.Malware));
            sb.Append(",\"category\":").Append(J(item.Category));
            if (item.QuarantinedAs != null) sb.Append(",\"quarantined_as\":").Append(J(item.QuarantinedAs));
            sb.Append(",\"status\":").Append(J(item.Status));
            sb.Append(",\"source\":").Append(J(item.Source));
            if (item.Killed != null) sb.Append(",\"killed\":").Append(J(item.Killed));
            if (item.Md5 != null)
            {
                sb.Append(",\"md5\":").Append(J(item.Md5));
                sb.Append(",\"sha1\":").Append(J(item.Sha1));
                sb.Append(",\"sha256\":").Append(J(item.Sha256));
            }
            if (item.InPlace) sb.Append(",\"in_place\":true");
            if (!string.IsNullOrEmpty(restoreUnc)) sb.Append(",\"restore_unc\":").Append(J(restoreUnc));
            if (!string.IsNullOrEmpty(preview)) sb.Append(",\"preview\":").Append(J(preview));
            sb.Append('}');
            return sb.ToString();
        }

        private static string NewId()
        {
            return DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }

        internal static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>A JSON string literal, quotes included; null gives "".</summary>
        public static string J(string s) { return Detections.J(s); }
    }
}
