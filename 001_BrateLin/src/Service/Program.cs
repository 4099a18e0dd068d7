/*
 * Watches two append-only JSON-lines queue files in the data folder and acts on each new line:
 * kill-queue lines name a process that reached a blocked IP, and dns-block lines name a blocked
 * domain, which the DNS ETW watcher maps back to the process that queried it. After Start, a timer
 * polls both files every 500 ms and reads only the bytes past a stored per-file offset, so entries
 * written before Start are never handled. Both paths pass through a shared 60-second dedupe map.
 * Where a process image is known, each path then calls KillAndQuar for the offender and
 * TryKillParent for its launcher, and appends a web-block event to the quarantine log. Stop
 * disposes the timer and the watcher and deletes the flag file that Start wrote.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Security.Principal;
using System.Threading;
using System.Management;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Polls the two queue files, gates each kill through the engine and the DestructiveActionGate
    /// checks, and records detections and toast events.
    /// </summary>
    internal sealed class MaliciousConnKiller
    {
        /// <summary>
        /// Replaced by a no-op when null, so every call site can log without a null check.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// May be null; quarantine is then skipped and the quar result stays false.
        /// </summary>
        private readonly BrateLin.Engine.Quarantine _quar;
        private readonly string _queue;
        private readonly string _bratelinDir;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Byte position in kill-queue.jsonl already consumed; DrainQueue advances it on each read.
        /// </summary>
        private long _offset;
        private DnsEtwWatcher _dns;
        /// <summary>
        /// Only assigned in Start, which is why Tick checks it for null before draining.
        /// </summary>
        private string _dnsQueue;
        private long _dnsOffset;
        /// <summary>
        /// Keys are image paths for IP entries and "dns|" plus the domain for DNS entries, compared
        /// case-insensitively. Both handlers clear the whole map once it grows past their own
        /// limit.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, DateTime> _recent = new System.Collections.Generic.Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public MaliciousConnKiller(Action<string> log, BrateLin.Engine.Quarantine quar)
        {
            _log = log ?? (msg => { });
            _quar = quar;
            // Root for both queue files, the attribution flag, the IpGuard kill flag and the
            // quarantine log.
            _bratelinDir = BrateLin.Engine.BrateLinSettings.DataDir;   // data folder
            _queue = System.IO.Path.Combine(_bratelinDir, "kill-queue.jsonl");
        }

        public void Start()
        {
            // Start at END of queue so we don't chase historical entries.
            try { _offset = File.Exists(_queue) ? new FileInfo(_queue).Length : 0L; } catch { _offset = 0L; }
            // Like _offset, the DNS offset starts at the current file length, so only lines
            // appended after Start are processed.
            _dnsQueue = System.IO.Path.Combine(_bratelinDir, "dns-block.jsonl");
            try { _dnsOffset = File.Exists(_dnsQueue) ? new FileInfo(_dnsQueue).Length : 0L; } catch { _dnsOffset = 0L; }
            // Realtime per-domain attribution: ETW DNS-Client captures the query as it's made.
            try { _dns = new DnsEtwWatcher(_log); _dns.Start();
                  // attribution live → flag file
                  try { File.WriteAllText(System.IO.Path.Combine(_bratelinDir, "dns-attrib.flag"), DateTime.UtcNow.ToString("o")); } catch {}
            }
            catch (Exception ex) { _log("[killproc] dns-etw start failed: " + ex.Message); _dns = null; }
            // Runs often so a malicious connection is caught within ~1s.
            _timer = new System.Threading.Timer(_ => { try { Tick(); } catch (Exception e) { _log("[killproc] " + e.Message); } }, null, 1500, 500);
            // If the ETW watcher failed, _dns stays null and HandleDnsBlock falls back to logging
            // "no process attribution" for every domain.
            _log("[killproc] malicious-connection killer armed");
        }
        /// <summary>
        /// The flag file is removed here because its presence signals that live DNS attribution is
        /// running.
        /// </summary>
        public void Stop() {
            try { if (_timer != null) _timer.Dispose(); } catch {}
            _timer = null;
            try { if (_dns != null) _dns.Stop(); } catch {}
            try { File.Delete(System.IO.Path.Combine(_bratelinDir, "dns-attrib.flag")); } catch {}
        }

        /// <summary>
        /// Runs on a timer thread; the first call comes 1500 ms after Start and later calls come
        /// every 500 ms. The kill queue is drained before the DNS queue.
        /// </summary>
        private void Tick()
        {
            DrainQueue(_queue, ref _offset, Handle);
            if (_dnsQueue != null) DrainQueue(_dnsQueue, ref _dnsOffset, HandleDnsBlock);
        }

        // ---- read new lines appended to a queue file ----
        private void DrainQueue(string path, ref long offset, Action<string> handler) {
            // Reads everything appended since offset, moves offset to the end position seen at
            // open, and passes each non-blank line to handler.
            if (!File.Exists(path)) return;
            long len; try { len = new FileInfo(path).Length; } catch { return; }
            // A file shorter than the offset is treated as replaced; for example, an offset of
            // 2000 against a new 300-byte file resets to 0, and all 300 bytes are read.
            if (len < offset) offset = 0;        // truncated/rotated
            if (len == offset) return;
            string text;
            // FileShare.ReadWrite lets the producer keep appending while this reader has the file
            // open.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(offset, SeekOrigin.Begin);
                // The end position is captured before reading, so the next drain resumes from that
                // point.
                long end = fs.Length;
                using (var r = new StreamReader(fs)) text = r.ReadToEnd();
                offset = end;
            }
            foreach (var raw in text.Split('\n'))
            {
                // Trim also strips the '\r' left by CRLF line endings after the split on '\n'.
                var line = raw.Trim(); if (line.Length == 0) continue;
                // A failing line is logged and skipped, so the remaining lines in the batch are
                // still handled.
                try { handler(line); } catch (Exception e) { _log("[killproc] handle: " + e.Message); }
            }
        }

        // ---- shared enforcement ----
        private bool KillProcEnabled() { try { return File.Exists(System.IO.Path.Combine(_bratelinDir, "IpGuard", "kill-proc.flag")); } catch { return false; } }

        // Kill a (malicious) process + quarantine its image; returns true if something was acted on.
        // script-host binaries that must NEVER be quarantined (would break Windows/user scripting)
        private static readonly HashSet<string> LolBins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "powershell.exe","powershell_ise.exe","pwsh.exe","wscript.exe","cscript.exe","mshta.exe","rundll32.exe","regsvr32.exe","cmd.exe","wmic.exe","installutil.exe","hh.exe" };

        /// <summary>
        /// Returns true when the process was killed or the image was quarantined, and sets quar
        /// when quarantine ran. Script hosts only get their single pid killed. Other images are
        /// scanned first: an engine Infected verdict relaxes the gates (signature no longer
        /// protects the file), and a clean verdict keeps all gates plus the trusted-signature skip.
        /// </summary>
        private bool KillAndQuar(string image, int pid, string hostLabel, out bool quar)
        {
            quar = false;
            // A missing or deleted image yields false with no kill, even if the pid is still
            // running.
            if (string.IsNullOrEmpty(image) || !File.Exists(image)) return false;
            string leaf = ""; try { leaf = System.IO.Path.GetFileName(image); } catch { }

            // Script-host runtime binaries (powershell.exe/mshta.exe/...) MUST never be quarantined.
            // We kill ONLY the exact beaconing PID (never the tree) and leave the binary in place.
            string denyReason;
            // Matching is on the file name only, so any binary with a listed name takes this
            // branch, wherever it is located.
            if (LolBins.Contains(leaf))
            {
                // A pid of 0 or less means there is no single process to target, and killing the
                // tree or quarantining the binary is never done for script hosts.
                if (pid <= 0) { _log("[killproc] SKIP script-host " + leaf + " (no pid to target) <- " + hostLabel); return false; }
                bool ks = false;
                try { string err; ks = BrateLin.Engine.ProcessKiller.KillByPidForce(pid, out err); } catch (Exception e1) { _log("[killproc] script-host kill error: " + e1.Message); }
                _log("[killproc] " + (ks ? "KILLED" : "could-not-kill") + " script-host " + leaf + " (pid " + pid + ") <- " + hostLabel + " · targeted pid only, binary left in place");
                return ks;
            }

            // ENGINE-CONFIRMED malicious: if the engine flags the file as Infected, we quarantine it even if signed.
            bool engineConfirmed = false;
            string malName = null;
            try
            {
                // When no engine instance exists, or the scan throws, the file counts as not
                // engine-confirmed and the stricter gate set applies.
                var e = AntivirusCore.EngineInstance;
                if (e != null && File.Exists(image))
                {
                    var res = e.ScanFile(image);
                    if (res != null && res.Verdict == ScanVerdict.Infected) { engineConfirmed = true; malName = res.MalwareName; }
                }
            }
            catch { }

            if (!engineConfirmed)
            {
                // Any gate that matches returns false before anything is killed, so protected or
                // trusted images are left running.
                if (BrateLin.Engine.DestructiveActionGate.IsProtectedPath(image, out denyReason)) { _log("[killproc] SKIP " + image + " (" + denyReason + ")"); return false; }
                if (BrateLin.Engine.DestructiveActionGate.IsRuntimeDependency(image)) { _log("[killproc] SKIP runtime-dep " + image); return false; }
                if (BrateLin.Engine.DestructiveActionGate.IsProtectedFromHeuristics(image, out denyReason)) { _log("[killproc] SKIP " + image + " (" + denyReason + ")"); return false; }
                // Signed images the engine finds clean are never quarantined.
                try { if (BrateLin.Engine.CatalogTrust.IsTrustedSigned(image)) { _log("[killproc] SKIP signed " + image + " (engine clean — connection/pid killed, binary left in place)"); return false; } } catch {}
            }
            else
            {
                // Engine says malicious. Only the Windows system/integrity gates are respected;
                // every other location is quarantined regardless of signature.
                if (BrateLin.Engine.DestructiveActionGate.IsProtectedPath(image, out denyReason)) { _log("[killproc] SKIP " + image + " (engine-confirmed but " + denyReason + ")"); return false; }
                if (BrateLin.Engine.DestructiveActionGate.IsRuntimeDependency(image)) { _log("[killproc] SKIP runtime-dep " + image); return false; }
                // Engine-confirmed Windows system files are only logged, never killed or
                // quarantined.
                if (BrateLin.Engine.SystemFileProtectionGate.IsProtectedSystemFile(image)) { _log("[killproc] SKIP Windows system file " + image + " (engine-confirmed; alert only, sfc)"); return false; }
                _log("[killproc] ENGINE-CONFIRMED malware on beaconer (" + (malName ?? "malware") + ") -> quarantine + persistence sweep even though signed: " + image);
            }

            bool killed = false;
            try { string err; if (pid > 0 && BrateLin.Engine.ProcessKiller.KillByPid(pid, out err)) killed = true; } catch { }
            // killed is set whenever KillTreeForFile returns without throwing, not only when a
            // process actually ended.
            try { BrateLin.Engine.ProcessKiller.KillTreeForFile(image); killed = true; } catch { }   // the actual malicious file gets its whole tree killed (not script hosts)
            // Quarantine the image as a Trojan detection.
            try
            {
                if (_quar != null)
                {
                    // Uses the engine's malware name when confirmed, otherwise the generic
                    // outbound-connection name.
                    string malName2 = engineConfirmed && !string.IsNullOrEmpty(malName) ? malName : "Malware.OutboundConnection";
                    var r = new BrateLin.Engine.ScanResult(image, BrateLin.Engine.ScanVerdict.Infected, malName2, null, "Trojan");
                    string qmsg; _quar.Apply(r, "quarantine", "malicious-connection", out qmsg, "Reached blocked " + hostLabel);
                    // quar becomes true only if Apply returns without throwing.
                    quar = true;
                }
            }
            catch (Exception e2) { _log("[killproc] quarantine failed: " + e2.Message); }
            // For an engine-confirmed detection, also sweep the image's persistence.
            if (engineConfirmed) { try { BrateLin.Engine.JrRemediate.ForFile(image, malName ?? "Malware", false, _log); _log("[killproc] persistence sweep done for " + image); } catch (Exception re) { _log("[killproc] persistence sweep error: " + re.Message); } }
            return killed || quar;
        }

        // Also kill the offender's PARENT/LAUNCHER (often the real dropper).
        // Script-host parents get only their pid killed; signed/protected/runtime parents are skipped.
        private bool TryKillParent(int ppid, string hostLabel)
        {
            // Same gate order as the unconfirmed path in KillAndQuar, but the parent is never
            // scanned; a signed parent is always skipped. A ppid of 0 or less, or an unresolvable
            // image, returns false.
            if (ppid <= 0) return false;
            try
            {
                string pimg = BrateLin.Engine.ProcessKiller.ImagePathForPid(ppid);
                if (string.IsNullOrEmpty(pimg) || !File.Exists(pimg)) return false;
                string leaf = ""; try { leaf = System.IO.Path.GetFileName(pimg); } catch {}
                // Script-host parents such as cmd.exe only lose that one pid, so any unrelated
                // instances of the same binary keep running.
                if (LolBins.Contains(leaf))
                {
                    // Script host / LOLBin parent (cmd.exe, powershell.exe, wscript.exe ...). NEVER quarantine or
                    // tree-kill it. Just terminate the single offending PID and leave the binary in place.
                    bool kp = false;
                    try { string e; kp = BrateLin.Engine.ProcessKiller.KillByPidForce(ppid, out e); } catch (Exception e2) { _log("[killproc] parent kill error: " + e2.Message); }
                    _log("[killproc] " + (kp ? "KILLED" : "could-not-kill") + " parent script-host " + leaf + " (pid " + ppid + ") <- " + hostLabel + " · targeted pid only");
                    return kp;
                }
                string deny;
                if (BrateLin.Engine.DestructiveActionGate.IsProtectedPath(pimg, out deny)) return false;       // Windows/system parents
                if (BrateLin.Engine.DestructiveActionGate.IsRuntimeDependency(pimg)) return false;               // runtime scripting deps
                if (BrateLin.Engine.DestructiveActionGate.IsProtectedFromHeuristics(pimg, out deny)) return false;// Microsoft-trusted parents
                // Signed parents are never killed or quarantined here.
                bool pSigned = false; try { pSigned = BrateLin.Engine.CatalogTrust.IsTrustedSigned(pimg); } catch {}
                if (pSigned) return false;
                bool killed = false;
                try { BrateLin.Engine.ProcessKiller.KillTreeForFile(pimg); killed = true; } catch { }     // kill the whole launcher tree
                // killed also becomes true when quarantine is applied, so the method reports
                // success if either the tree kill or the quarantine completed without throwing.
                try { if (_quar != null) { var r = new BrateLin.Engine.ScanResult(pimg, BrateLin.Engine.ScanVerdict.Infected, "Malware.OutboundConnection.Launcher", null, "Trojan"); string qm; _quar.Apply(r, "quarantine", "malicious-connection", out qm, "Parent of process that reached blocked " + hostLabel); killed = true; } } catch { }
                if (killed) _log("[killproc] KILLED+quarantined parent launcher " + leaf + " (pid " + ppid + ") <- " + hostLabel);
                return killed;
            }
            catch (Exception e) { _log("[killproc] parent-kill error: " + e.Message); return false; }
        }

        // ---- domain → process attribution (DNS ETW) → kill ----
        private void HandleDnsBlock(string json)
        {
            // The domain comes from "domain" or, failing that, "host". The query name used for
            // attribution falls back to the domain when "query" is absent or empty.
            string dom = Field(json, "domain") ?? Field(json, "host") ?? "";
            string query = Field(json, "query"); if (string.IsNullOrEmpty(query)) query = dom; // ETW attribution matches query name/wire name (IPs have none)
            // A missing category defaults to malware, so such lines are still eligible for the
            // hard kill.
            string cat = (Field(json, "cat") ?? "malware").ToLowerInvariant();
            if (string.IsNullOrEmpty(dom)) return;
            // Only harm-categories (malware/phishing/c2/command/ip) get the hard-kill treatment; all others are never process-killed.
            if (cat != "malware" && cat != "phishing" && cat != "c2" && cat != "command" && cat != "ip") return;
            // Dedupe example: the same domain at t=0s and t=30s runs once; at t=61s it runs again
            // and the timestamp is refreshed. The whole map is cleared once it holds more than 800
            // keys.
            lock (_recent) { DateTime last; if (_recent.TryGetValue("dns|" + dom, out last)) { if ((DateTime.UtcNow - last).TotalSeconds < 60) return; } _recent["dns|" + dom] = DateTime.UtcNow; if (_recent.Count > 800) _recent.Clear(); }
            int pid; string image;
            string procDisp=null;
            bool killed=false, quar=false;
            // Attribution needs a live watcher and a positive pid; otherwise the else branch only
            // logs the miss.
            if (_dns != null && _dns.TryAttribute(query, out pid, out image) && pid > 0)
            {
                procDisp = (string.IsNullOrEmpty(image) ? "process" : System.IO.Path.GetFileName(image)) + " (pid " + pid + ")";
                // Killing also needs a known image path and the kill-proc flag file under IpGuard;
                // without them the process is only named in the log.
                if (!string.IsNullOrEmpty(image) && KillProcEnabled())
                {
                    // The parent pid is read before KillAndQuar ends the child, while pid still
                    // refers to it.
                    int ppid = ProcessKiller.GetParentPid(pid);
                    killed = KillAndQuar(image, pid, "site " + dom, out quar);
                    if (TryKillParent(ppid, "site " + dom)) killed = true; // dropper parent
                }
                _log("[killproc] domain " + dom + " <- " + procDisp + " (killed=" + killed + " quar=" + quar + ")");
                // The detection entry uses the image path as its target when known, and the domain
                // otherwise.
                try { BrateLin.Engine.Detections.Log("Web Guard", "Malicious site blocked — " + (killed ? "program stopped" : "named"), "Malware", string.IsNullOrEmpty(image) ? dom : image, killed ? "killed" : "blocked"); } catch {}
            }
            else
            {
                _log("[killproc] domain " + dom + " — no process attribution (query source not seen)");
            }
            // realtime toast
            EmitWebToast(cat, dom, procDisp, killed || quar);
        }

        private static string Field(string json, string key)
        {
            int i = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal); if (i < 0) return null;
            int c = json.IndexOf(':', i); if (c < 0) return null; int s = c + 1;
            while (s < json.Length && (json[s] == ' ' || json[s] == '"')) s++;
            int e = s; while (e < json.Length && json[e] != '"' && json[e] != ',' && json[e] != '}') e++;
            return json.Substring(s, Math.Max(0, e - s)).Trim();
        }

        // Kill-queue entry: kill + quarantine the reported process and its parent.
        private void Handle(string json)
        {
            string ip = Field(json, "ip") ?? "";
            string img = (Field(json, "image") ?? "").Replace("\\\\", "\\");
            int pid = 0; int.TryParse(Field(json, "pid"), out pid);
            int ppid = 0; int.TryParse(Field(json, "ppid"), out ppid);
            if (string.IsNullOrEmpty(img)) return;
            lock (_recent)
            {
                DateTime last;
                // Dedupe is keyed on the image path, so a second pid of the same binary within 60
                // seconds is ignored.
                if (_recent.TryGetValue(img, out last)) { if ((DateTime.UtcNow - last).TotalSeconds < 60) return; }
                _recent[img] = DateTime.UtcNow;
                if (_recent.Count > 500) _recent.Clear();
            }
            string disp = System.IO.Path.GetFileName(img) + " (pid " + pid + ")";

            bool killed, qok;
            killed = KillAndQuar(img, pid, "IP " + ip, out qok);              // the offender
            // A missing or non-positive ppid in the entry is looked up from the running offender
            // pid.
            if (ppid <= 0) ppid = BrateLin.Engine.ProcessKiller.GetParentPid(pid); // fall back to runtime lookup
            bool pkilled = TryKillParent(ppid, "IP " + ip);                    // + its launcher/dropper parent
            // When nothing was killed or quarantined, no log line, detection or toast is written.
            if (!killed && !qok && !pkilled) return;
            _log("[killproc] KILLED " + disp + " <- blocked IP " + ip + " (killed=" + killed + " quar=" + qok + " parentKilled=" + pkilled + ")");
            try { BrateLin.Engine.Detections.Log("IP Guard", "Malicious outbound connection — program stopped", "Trojan", img, killed ? "killed" : "blocked"); } catch {}
            // IP events reuse the toast format with category "ip" and the IP as the host.
            EmitWebToast("ip", ip, disp, killed || qok);
        }

        /// <summary>
        /// Appends one JSON line of type web-block to quarantine/quarantine_log.jsonl. The killed
        /// field is "1" when something was acted on, and every failure is swallowed.
        /// </summary>
        private void EmitWebToast(string cat, string host, string procDisp, bool killed)
        {
            try
            {
                string outDir = System.IO.Path.Combine(_bratelinDir, "quarantine");
                Directory.CreateDirectory(outDir);
                string qlog = System.IO.Path.Combine(outDir, "quarantine_log.jsonl");
                string ev = "{\"type\":\"web-block\",\"cat\":\"" + Esc(cat) + "\",\"host\":\"" + Esc(host) + "\",\"proc\":\"" + Esc(procDisp ?? "") + "\",\"killed\":\"" + (killed ? "1" : "") + "\",\"ts\":\"" + DateTime.UtcNow.ToString("o") + "\"}";
                File.AppendAllText(qlog, ev + Environment.NewLine);
            }
            catch { }
        }
        /// <summary>
        /// Backslashes are escaped before quotes; in the reverse order, the backslashes added for
        /// quotes would be doubled again. Example: a"b becomes a\"b.
        /// </summary>
        private static string Esc(string s) { if (string.IsNullOrEmpty(s)) return ""; return s.Replace("\\", "\\\\").Replace("\"", "\\\""); }

    }
}
