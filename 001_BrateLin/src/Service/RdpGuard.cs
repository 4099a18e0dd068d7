/*
 * Runs an opt-in RDP brute-force guard on two thread-pool timers. A 10-second poll reloads config,
 * writes a JSON status snapshot, applies manual blocks and checks newly polled failed logons
 * against per-IP thresholds. A 60-second tick handles UI unban requests and expires timed bans.
 * Each flagged attempt becomes a ban through the ban manager, its tracked history is dropped, and
 * a JSON attack event goes to the callback given to Start. Config, the previous enabled flag and
 * the tracker objects are shared between ticks, and RdpJson supplies the hand-written JSON
 * escaping, writing and key lookup used for the status file, events and persisted rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace BrateLin.Service
{
    /// <summary>
    /// Opt-in RDP defense. Off unless enabled in the config.
    /// Pipeline: poll failed logons (RdpProtection) + successful logons (SuccessLogonMonitor) +
    /// sessions (RdpSessionMonitor) → per-IP counters over several windows → RdpBanManager → fleet event.
    /// </summary>
    public sealed class RdpGuard
    {
        /// <summary>
        /// Never null after construction: a null logger becomes a no-op delegate, so every call
        /// site can invoke it directly.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// Starts as defaults so members have a config before Start loads one; each poll replaces
        /// it, and a failed reload keeps the previous instance.
        /// </summary>
        private RdpProtectionConfig _cfg = RdpProtectionConfig.Default();
        /// <summary>
        /// Its per-IP failure history supplies the window counts in EvaluateRdpAttempt and the rows
        /// for RetroactiveSweep; banned IPs are removed from it with Forget.
        /// </summary>
        private readonly RdpProtection Rdp = new RdpProtection(null);   // poll state + today log
        /// <summary>
        /// Assigned in the constructor so it shares the guard's logger; every ban, unban, prior-ban
        /// count and expiry goes through it.
        /// </summary>
        private readonly RdpBanManager Ban;
        private readonly RdpSessionMonitor Sessions = new RdpSessionMonitor(null);
        private readonly SuccessLogonMonitor Success = new SuccessLogonMonitor(null);
        /// <summary>
        /// Enabled state seen by the previous licensed poll; a false-to-true change makes PollTick
        /// run auditing setup and the retroactive sweep once.
        /// </summary>
        private bool _wasEnabled;
        private Action<string> _onRdpAttack;
        private Timer _pollTimer;           // 4625 + 4624 + sessions + manual blocks
        private Timer _unbanTimer;          // process UI unban-requests + expire sticky bans
        /// <summary>
        /// 0 when idle, 1 while a poll runs; it is set and cleared with Interlocked, so two timer
        /// callbacks cannot both run the body of PollTick.
        /// </summary>
        private int _pollBusy;              // guards against overlapping poll ticks
        private const int PollMs = 10000;
        private const int UnbanMs = 60000;

        public RdpGuard(Action<string> log)
        {
            _log = log ?? delegate { };
            Ban = new RdpBanManager(_log);
        }

        /// <summary>
        /// Stores the event callback and loads config; when protection is already enabled,
        /// auditing, today's history and the sweep are set up before any timer exists.
        /// </summary>
        public void Start(Action<string> onRdpAttackEvent)
        {
            _onRdpAttack = onRdpAttackEvent;
            _cfg = RdpProtectionConfig.Load();
            if (_cfg.Enabled)
            {
                EnsureAuditingStarted();
                _log("[rdp-guard] started (mode=" + _cfg.Mode + ", fast=" + _cfg.FailureThreshold
                     + "/" + _cfg.WindowMinutes + "min).");
            }
            else _log("[rdp-guard] config disabled — timers idle; will begin protecting if enabled from the console/UI.");
            // Recorded so the first poll does not repeat auditing setup when config was already
            // enabled at start.
            _wasEnabled = _cfg.Enabled;
            // Timers always run: the status file stays fresh and enabling protection later
            // takes effect on the next tick without a restart.
            _pollTimer = new Timer(_ => PollTick(), null, PollMs, PollMs);
            // The first poll fires 10 s after Start and the first unban tick 60 s after, and each
            // then repeats at its own period.
            _unbanTimer = new Timer(_ => UnbanTick(), null, UnbanMs, UnbanMs);
        }

        /// <summary>Enables logon auditing and loads today's history.</summary>
        private void EnsureAuditingStarted()
        {
            // Each step has its own try, so one failure, such as missing audit rights, does not
            // stop the history loads or the sweep that follow.
            try { Rdp.EnableAuditing(); } catch (System.Exception ex) { _log("[rdp-guard] enable failed-audit: " + ex.Message); }
            try { Success.EnableAuditing(); } catch (System.Exception ex) { _log("[rdp-guard] enable success-audit: " + ex.Message); }
            try { Rdp.LoadToday(); } catch (System.Exception ex) { _log("[rdp-guard] load-today (fail): " + ex.Message); }
            try { Success.LoadToday(); } catch (System.Exception ex) { _log("[rdp-guard] load-today (success): " + ex.Message); }
            // Retroactive evaluation: re-evaluate every tracked IP with the current rules.
            // Banned IPs are skipped.
            try { RetroactiveSweep(); } catch (System.Exception ex) { _log("[rdp-guard] retro sweep: " + ex.Message); }
        }

        /// <summary>
        /// Dashboard snapshot for the UI's status poll. Reads in-memory state only.
        /// Overwritten on every poll tick.
        /// </summary>
        private void WriteStatusFile()
        {
            // Built by hand as one JSON object. The count and array helpers swallow their own
            // errors, so a failure there shows as 0 or an empty array and the file is still
            // written.
            try
            {
                StringBuilder sb = new StringBuilder(256);
                sb.Append("{\"available\":true");
                sb.Append(",\"enabled\":").Append(_cfg.Enabled ? "true" : "false");
                sb.Append(",\"mode\":\"").Append(RdpJson.Esc(_cfg.Mode ?? "enforce")).Append('"');
                sb.Append(",\"active_bans\":").Append(ActiveBans());
                sb.Append(",\"live_sessions\":").Append(LiveSessionsJson() ?? "[]");
                sb.Append(",\"bans\":").Append(BansJson());
                sb.Append(",\"ts\":\"").Append(RdpJson.IsoDate(DateTime.UtcNow)).Append('"');
                sb.Append('}');
                // Overwrites the whole file on each tick; any IO error is swallowed by the catch
                // below.
                File.WriteAllText(RdpPaths.Data("rdp-status.json"), sb.ToString());
            }
            catch { /* dashboard snapshot is best-effort; never break the guard */ }
        }

        public void Stop()
        {
            // Timer.Dispose does not wait for a callback that is already running, so a tick in
            // progress can still finish after Stop returns.
            try { if (_pollTimer != null) _pollTimer.Dispose(); } catch { }
            try { if (_unbanTimer != null) _unbanTimer.Dispose(); } catch { }
            // Nulling the fields makes a second Stop skip disposal.
            _pollTimer = null; _unbanTimer = null;
        }

        /// <summary>Number of currently banned IPs.</summary>
        public int ActiveBans() { try { return Ban.ActiveBans().Count; } catch { return 0; } }

        /// <summary>Number of live RDP sessions right now.</summary>
        public int ActiveSessions() { try { return RdpLiveSessions.Enumerate().Count; } catch { return 0; } }

        /// <summary>
        /// Live RDP sessions as a JSON array for the UI's session grid. Built from the same
        /// live enumeration as ActiveSessions(). Read-only.
        /// </summary>
        public string LiveSessionsJson()
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append('[');
            try
            {
                List<RdpLiveSession> all = RdpLiveSessions.Enumerate();
                bool first = true;
                foreach (RdpLiveSession s in all)
                {
                    // The separator is written before every element except the first, so the array
                    // never has a trailing comma.
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('{');
                    sb.Append("\"session_id\":").Append(s.SessionId.ToString(CultureInfo.InvariantCulture));
                    sb.Append(",\"user\":\"").Append(RdpJson.Esc(s.User)).Append('"');
                    sb.Append(",\"domain\":\"").Append(RdpJson.Esc(s.Domain)).Append('"');
                    sb.Append(",\"client_name\":\"").Append(RdpJson.Esc(s.ClientName)).Append('"');
                    sb.Append(",\"client_ip\":\"").Append(RdpJson.Esc(s.ClientIp)).Append('"');
                    sb.Append(",\"is_lan\":").Append(s.IsLan ? "true" : "false");
                    sb.Append(",\"is_console\":").Append(s.IsConsole ? "true" : "false");
                    sb.Append(",\"state\":\"").Append(RdpJson.Esc(s.State)).Append('"');
                    // Null when the logon time is unknown.
                    sb.Append(",\"logon_time\":");
                    if (s.LogonTimeUtc.HasValue)
                        sb.Append('"').Append(RdpJson.IsoDate(s.LogonTimeUtc.Value)).Append('"');
                    else
                        sb.Append("null");
                    sb.Append(",\"idle_seconds\":").Append(s.IdleSeconds.ToString(CultureInfo.InvariantCulture));
                    sb.Append('}');
                }
            }
            catch { /* enumeration best-effort; never break the guard */ }
            // The closing bracket is added outside the try, so the method always returns a closed
            // array, which is empty when enumeration failed before the first session.
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>Active bans as a JSON array.</summary>
        public string BansJson()
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append('[');
            try
            {
                List<RdpBanManager.BannedIp> actives = Ban.ActiveBans();
                bool first = true;
                foreach (RdpBanManager.BannedIp b in actives)
                {
                    // Entries with no IP are skipped before the comma logic, because first only
                    // flips once an object has been written.
                    if (b == null || string.IsNullOrEmpty(b.Ip)) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('{');
                    sb.Append("\"ip\":\"").Append(RdpJson.Esc(b.Ip)).Append('"');
                    sb.Append(",\"reason\":\"").Append(RdpJson.Esc(b.Reason)).Append('"');
                    sb.Append(",\"attempts\":").Append(b.Failures.ToString(CultureInfo.InvariantCulture));
                    sb.Append(",\"until\":\"");
                    // A ban with no end time, whether permanent or from the threat feed, gets an
                    // empty until string rather than null.
                    if (b.UntilUtc.HasValue) sb.Append(RdpJson.IsoDate(b.UntilUtc.Value));
                    sb.Append("\"}");
                }
            }
            catch { }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Runs every 10 s on a thread-pool thread. Config reload and the status write come first,
        /// so the dashboard stays current even when protection is off or unlicensed. Only after
        /// that are license, enable state, manual blocks and the three polls handled.
        /// </summary>
        private void PollTick()
        {
            // Skip this tick if the previous one is still running.
            if (System.Threading.Interlocked.CompareExchange(ref _pollBusy, 1, 0) != 0) return;
            try
            {
                // NEVER stop/delete status on a transient config failure: keep the
                // last successfully loaded config instead.
                try { _cfg = RdpProtectionConfig.Load(); } catch { }
                WriteStatusFile();   // fresh snapshot every poll tick
                // An exception from the license check is swallowed and the tick carries on; only a
                // false result stops it, and that happens before _wasEnabled is updated.
                try { if (!Engine.LicenseManager.RealtimeAllowed(Engine.LicenseManager.Load())) return; } catch { }   // blocked/unregistered -> no log-based protection
                // Catches a false-to-true switch since the last licensed tick, for example
                // protection enabled from the console, and runs auditing setup and the retroactive
                // sweep once.
                if (_cfg.Enabled && !_wasEnabled) EnsureAuditingStarted();   // enabled just now
                _wasEnabled = _cfg.Enabled;
                if (!_cfg.Enabled) return;   // toggle off -> no bans, no firewall rule, no events
                // Manual blocks are applied before polling, so an admin-listed IP is banned even
                // when the polls below fail.
                try { EnforceManualBlocks(_cfg); } catch (Exception ex) { _log("[rdp-guard] manual-block: " + ex.Message); }

                // Any failure (event-log service down, Access Denied on Security) stays non-destructive.
                try
                {
                    List<RdpAttempt> batch = Rdp.Poll(_cfg.WindowMinutes);   // new 4625 since last poll
                    // Within one batch, an IP banned by an earlier attempt is skipped by the
                    // IsBanned check for its later attempts.
                    foreach (RdpAttempt a in batch) EvaluateRdpAttempt(a, _cfg);
                }
                catch (Exception ex) { _log("[rdp-guard] poll(4625): " + ex.Message); }

                // Live sessions, then 4624 successful logons.
                try { Sessions.Poll(); } catch (Exception ex) { _log("[rdp-guard] poll(sessions): " + ex.Message); }
                try { Success.Poll(); } catch (Exception ex) { _log("[rdp-guard] poll(4624): " + ex.Message); }
            }
            finally { System.Threading.Interlocked.Exchange(ref _pollBusy, 0); }
        }

        /// <summary>Unban handling on its own slower cadence — processes UI requests first, then
        /// expires sticky bans.</summary>
        private void UnbanTick()
        {
            // Requests and expiry have separate try blocks, so a broken request file does not stop
            // expired bans from being lifted.
            try { ProcessUnbanRequests(); } catch (System.Exception ex) { _log("[rdp-guard] unban-request: " + ex.Message); }
            try
            {
                // The count is logged only when something expired, so idle minutes leave no log
                // line.
                int expired = Ban.AutoUnbanExpired();
                if (expired > 0) _log("[rdp-guard] auto-unbanned " + expired + " expired IP(s).");
            }
            catch (System.Exception ex) { _log("[rdp-guard] auto-unban: " + ex.Message); }
        }

        /// <summary>
        /// UI unblock requests are relayed via the data file rdp-unban-request.txt
        /// (one IP per line). One-shot: the file is deleted first, then each IP is unbanned.
        /// </summary>
        private void ProcessUnbanRequests()
        {
            string path = RdpPaths.Data("rdp-unban-request.txt");
            if (!File.Exists(path)) return;
            // A read failure leaves the file in place for the next tick.
            string[] lines; try { lines = File.ReadAllLines(path); } catch { return; }
            // The file is deleted before any unban runs, so each request is handled once even if
            // an unban throws; if the delete fails, the same lines are read again a minute later.
            try { File.Delete(path); } catch { }
            foreach (string raw in lines)
            {
                string ip = (raw ?? "").Trim();
                if (ip.Length == 0) continue;
                // Blank and whitespace-only lines are skipped above; a false result from Unban is
                // not logged.
                try { if (Ban.Unban(ip)) _log("[rdp-guard] unbanned " + ip + " (UI request)."); }
                catch (Exception ex) { _log("[rdp-guard] unban " + ip + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Re-evaluates every tracked IP using the current ruleset, so rules that were not
        /// active when older attempts were recorded still apply.
        /// </summary>
        private void RetroactiveSweep()
        {
            // One row per tracked IP, holding its latest attempt time, user and logon type.
            List<(string Ip, DateTime Last, string User, string LogonType)> all = Rdp.SnapshotIpFails();
            if (all == null || all.Count == 0) return;
            int evaluated = 0;
            foreach (var row in all)
            {
                if (string.IsNullOrEmpty(row.Ip)) continue;
                // The synthetic attempt only carries identity for the checks and the event text;
                // the counts that EvaluateRdpAttempt uses come from the tracker, not from this
                // row.
                RdpAttempt synth = new RdpAttempt
                {
                    Time = row.Last, Ip = row.Ip, User = row.User ?? "", LogonType = row.LogonType ?? "",
                    Workstation = "", Reason = ""
                };
                // Evaluation may ban the IP and Forget it; the loop walks the list already
                // returned, so those removals do not affect the iteration.
                EvaluateRdpAttempt(synth, _cfg);
                evaluated++;
            }
            // The total includes IPs that were evaluated but not banned.
            _log("[rdp-guard] retroactive sweep evaluated " + evaluated + " tracked IP(s).");
        }

        /// <summary>
        /// Cheap exclusions run first (LAN, explicitly listed IPs, already banned), then the threat
        /// feed, anonymous user and five count windows. Any hit produces one ban, drops the IP's
        /// history and raises one event. The reason text follows a fixed priority: feed, anonymous,
        /// fast, mid, long, day, soft.
        /// </summary>
        private void EvaluateRdpAttempt(RdpAttempt a, RdpProtectionConfig cfg)
        {
            if (a == null || string.IsNullOrEmpty(a.Ip)) return;
            // With LanWhitelist on, loopback and private IPv4 sources are never banned by this
            // path.
            if (cfg.LanWhitelist && IsLocalOrPrivate(a.Ip)) return;
            if (IsTrusted(a.Ip, cfg)) return;   // explicit trusted-IP override — never ban
            if (Ban.IsBanned(a.Ip)) return;
            // Threat IPs list (ip.txt) — instant ban, bypasses the count thresholds.
            bool maliciousIp = cfg.ThreatFeedAutoBan && IsMaliciousIp(a.Ip);
            // Anonymous: 4625 with no username (or "-").
            bool anonymous = cfg.BlockAnonymousLogons &&
                             (string.IsNullOrWhiteSpace(a.User) || a.User == "-");
            // Example with FailureThreshold 5 and WindowMinutes 10: 5 failures in the last 10
            // minutes sets byCount, while 4 sets nothing unless a longer tier trips.
            int n = Rdp.FailuresInWindow(a.Ip, cfg.WindowMinutes);
            // A window or threshold of 0 turns that tier off: its count stays 0 and its flag stays
            // false.
            int nMid = cfg.MidWindowMinutes > 0 ? Rdp.FailuresInWindow(a.Ip, cfg.MidWindowMinutes) : 0;
            int nLong = cfg.LongWindowMinutes > 0 ? Rdp.FailuresInWindow(a.Ip, cfg.LongWindowMinutes) : 0;
            // The 24h count is taken only when DayThreshold is positive, so the soft threshold
            // below cannot trip while DayThreshold is 0.
            int nDay = cfg.DayThreshold > 0 ? Rdp.FailuresInWindow(a.Ip, 1440) : 0;
            bool byCount = n >= cfg.FailureThreshold;                          // fast window
            bool byMid = cfg.MidThreshold > 0 && nMid >= cfg.MidThreshold;     // mid window
            bool byLong = cfg.LongThreshold > 0 && nLong >= cfg.LongThreshold; // long window
            bool byDay = cfg.DayThreshold > 0 && nDay >= cfg.DayThreshold;     // 24h
            // Soft 24h threshold, only when the hard day threshold was not reached.
            bool bySoft = cfg.DaySoftThreshold > 0 && nDay >= cfg.DaySoftThreshold && !byDay;
            // When nothing tripped, the IP stays tracked and no ban or event is produced.
            if (!maliciousIp && !anonymous && !byCount && !byMid && !byLong && !byDay && !bySoft) return;

            string reason;
            if (maliciousIp)
                reason = "On Threat IPs list (malicious-IP feed)";
            else if (anonymous)
                reason = "Anonymous login attempt (no username, type: " + a.LogonType + ")";
            else if (byCount)
                reason = n + " failed logon(s) in " + cfg.WindowMinutes + " min (user: " + a.User + ", type: " + a.LogonType + ")";
            else if (byMid)
                reason = nMid + " failed logon(s) in " + cfg.MidWindowMinutes + " min (user: " + a.User + ", type: " + a.LogonType + ")";
            else if (byLong)
                reason = nLong + " failed logon(s) in " + cfg.LongWindowMinutes + " min (paced; user: " + a.User + ", type: " + a.LogonType + ")";
            else if (byDay)
                reason = nDay + " failed logon(s) in 24h (slow brute-force; user: " + a.User + ", type: " + a.LogonType + ")";
            else
                reason = nDay + " failed logon(s) in 24h (paced; user: " + a.User + ", type: " + a.LogonType + ")";

            // Read before Ban, so the new ban is not counted; adaptive durations ramp on this
            // number.
            int priorBans = Ban.PriorBanCount(a.Ip);
            // A day-threshold trip escalates to a one-week ban when so configured.
            string effectiveDuration = byDay && cfg.DayThresholdEscalates ? "week" : cfg.BanDuration;
            // Threat-feed hits always get a null until, meaning a ban with no expiry, whatever
            // BanDuration says.
            DateTime? until = maliciousIp ? null : ComputeBanUntil(effectiveDuration, priorBans);
            // The reported count comes from the longest tripped tier among day, long and mid,
            // otherwise the fast count. Feed, anonymous or soft-only trips therefore report n; a
            // soft trip with nDay 30 and n 2 reports 2.
            int attemptCount = byDay ? nDay : (byLong ? nLong : (byMid ? nMid : n));
            Ban.Ban(a.Ip, reason, attemptCount, until, cfg.Mode);
            try { Rdp.Forget(a.Ip); } catch { }   // banned IPs don't need further tracking
            // The event is raised only after the ban call returns, and only when Start was given a
            // callback.
            if (_onRdpAttack != null) _onRdpAttack(BuildRdpAttackJson(a, reason, attemptCount, until, cfg.Mode));
        }

        /// <summary>
        /// Maps a BanDuration level to an until-time. Explicit levels (hour/day/week/month/
        /// permanent) are used as-is. "adaptive" ramps with the IP's prior-ban count:
        ///   0 prior → 1 hour
        ///   1 prior → 1 day
        ///   2 prior → 1 week
        ///   3+ prior → permanent
        /// </summary>
        private static DateTime? ComputeBanUntil(string duration, int priorBans)
        {
            // Matching ignores case. Null becomes empty and, like any unknown level, falls to the
            // one-day default. For example, "Adaptive" with priorBans 2 gives now plus 7 days, and
            // priorBans 5 gives null, a ban with no end. "month" is a fixed 30 days.
            switch ((duration ?? "").ToLowerInvariant())
            {
                case "hour":      return DateTime.UtcNow.AddHours(1);
                case "day":       return DateTime.UtcNow.AddDays(1);
                case "week":      return DateTime.UtcNow.AddDays(7);
                case "month":     return DateTime.UtcNow.AddDays(30);
                case "permanent": return null;
                case "adaptive":
                    // Negative counts are handled like zero and give one hour.
                    if (priorBans <= 0) return DateTime.UtcNow.AddHours(1);
                    if (priorBans == 1) return DateTime.UtcNow.AddDays(1);
                    if (priorBans == 2) return DateTime.UtcNow.AddDays(7);
                    return null;
                default:          return DateTime.UtcNow.AddDays(1);
            }
        }

        // ---- manual / trusted IP handling ------------------------------------

        /// <summary>Exact-IP membership in config trustedIps (whitespace-trimmed, case-insensitive).</summary>
        private static bool IsTrusted(string ip, RdpProtectionConfig cfg)
        {
            string[] arr = cfg.TrustedIps;
            if (arr == null || arr.Length == 0) return false;
            for (int i = 0; i < arr.Length; i++)
                if (string.Equals((arr[i] ?? "").Trim(), ip, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Applies admin-triggered bans from config manualBlockIps. Already-banned IPs are
        /// skipped (idempotent).
        /// </summary>
        private void EnforceManualBlocks(RdpProtectionConfig cfg)
        {
            // Runs on every enabled poll tick, so removing an IP from the list does not unban it,
            // and an IP still listed is banned again on the next tick after an unban or expiry.
            string[] arr = cfg.ManualBlockIps;
            if (arr == null || arr.Length == 0) return;
            foreach (string raw in arr)
            {
                string ip = (raw ?? "").Trim();
                if (ip.Length == 0) continue;
                try
                {
                    if (Ban.IsBanned(ip)) continue;
                    // Uses the configured duration with the IP's prior-ban count, so "adaptive"
                    // lengthens repeated manual blocks; the mode is always enforce and the attempt
                    // count 0, whatever cfg.Mode says.
                    DateTime? until = ComputeBanUntil(cfg.BanDuration, Ban.PriorBanCount(ip));
                    Ban.Ban(ip, "Manually blocked (admin)", 0, until, "enforce");
                    _log("[rdp-guard] manual block applied: " + ip);
                }
                catch (Exception ex) { _log("[rdp-guard] manual block " + ip + ": " + ex.Message); }
            }
        }


        /// <summary>
        /// Works by prefix tests on the text form only, so IPv6 addresses other than ::1 never
        /// count as private; a null or empty value counts as local.
        /// </summary>
        private static bool IsLocalOrPrivate(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return true;
            if (ip == "127.0.0.1" || ip == "::1") return true;
            // RFC1918 + IPv4 link-local.
            if (ip.StartsWith("10.", StringComparison.Ordinal)) return true;
            if (ip.StartsWith("192.168.", StringComparison.Ordinal)) return true;
            if (ip.StartsWith("169.254.", StringComparison.Ordinal)) return true;
            // 172.16.0.0 - 172.31.255.255
            if (ip.StartsWith("172.", StringComparison.Ordinal))
            {
                string[] p = ip.Split('.');
                int b; if (p.Length == 4 && int.TryParse(p[1], out b) && b >= 16 && b <= 31) return true;
            }
            return false;
        }

        private static string BlocklistPath()
        {
            // A fixed path under the machine-wide application data folder, shared by every
            // RdpGuard through the static cache below.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "EAgent", "IpGuard", "blocklists", "ip.txt");
        }
        /// <summary>
        /// Guards publishing of the parsed sets and the mtime; readers copy the set references
        /// while holding it.
        /// </summary>
        private static readonly object _blLock = new object();
        /// <summary>
        /// Replaced whole on reload and never changed afterwards, so references taken under the
        /// lock can be read without it.
        /// </summary>
        private static HashSet<string> _blExact = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Each pair is (mask, network ANDed with mask); an address matches when its value ANDed
        /// with the mask equals the network.
        /// </summary>
        private static List<KeyValuePair<uint, uint>> _blCidr = new List<KeyValuePair<uint, uint>>();
        /// <summary>
        /// MinValue means never loaded and lets the first check bypass the throttle; 0 stands for a
        /// missing or unreadable file.
        /// </summary>
        private static long _blMtimeTicks = long.MinValue;
        private static int _blNextCheckTick;   // Environment.TickCount throttle for MaybeReloadBlocklist

        /// <summary>
        /// True when ip is in the local ip.txt blocklist. Exact entries are matched directly;
        /// CIDR entries by IPv4 masking. The file is cached and re-parsed only when its mtime
        /// changes. Fail-safe: a missing file or any parse problem just means "not listed".
        /// </summary>
        private static bool IsMaliciousIp(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            try { MaybeReloadBlocklist(); } catch { }
            HashSet<string> exact; List<KeyValuePair<uint, uint>> cidr;
            lock (_blLock) { exact = _blExact; cidr = _blCidr; }
            // Exact entries match the literal text only, so the address must be written the same
            // way as in the file.
            if (exact.Contains(ip)) return true;
            // CIDR entries are IPv4-only.
            IPAddress addr; if (cidr.Count > 0 && IPAddress.TryParse(ip, out addr) && addr.AddressFamily == AddressFamily.InterNetwork)
            {
                uint u = ToUint(addr);
                for (int i = 0; i < cidr.Count; i++) if ((u & cidr[i].Key) == cidr[i].Value) return true;
            }
            return false;
        }

        private static void MaybeReloadBlocklist()
        {
            // TickCount throttle: the file's mtime is checked at most every 30s.
            int nowTick = Environment.TickCount;
            // Subtracting the ticks keeps the comparison correct when Environment.TickCount wraps,
            // roughly every 24.9 days.
            if (_blMtimeTicks != long.MinValue && nowTick - _blNextCheckTick < 0) return;
            _blNextCheckTick = nowTick + 30000;
            string path = BlocklistPath();
            long mtimeTicks;
            try { mtimeTicks = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0; }
            catch { mtimeTicks = 0; }
            // An unchanged mtime skips parsing. A file that disappears yields 0, which differs
            // from a loaded mtime, so the cache reloads to empty sets.
            if (mtimeTicks == _blMtimeTicks) return;
            HashSet<string> exact = new HashSet<string>(StringComparer.Ordinal);
            List<KeyValuePair<uint, uint>> cidr = new List<KeyValuePair<uint, uint>>();
            try
            {
                if (File.Exists(path))
                {
                    foreach (string raw in File.ReadAllLines(path))
                    {
                        string e = (raw ?? "").Trim();
                        // Blank lines and lines starting with # are ignored. An exact entry must
                        // parse as an IPv4 or IPv6 address but is stored as its trimmed text.
                        if (e.Length == 0 || e[0] == '#') continue;
                        int slash = e.IndexOf('/');
                        // Requiring slash > 0 sends a line that starts with '/' down the exact
                        // branch, where TryParse rejects it; IPv6 ranges and prefixes outside 0 to
                        // 32 are dropped.
                        if (slash > 0)
                        {
                            IPAddress net; int bits;
                            if (IPAddress.TryParse(e.Substring(0, slash), out net)
                                && net.AddressFamily == AddressFamily.InterNetwork
                                && int.TryParse(e.Substring(slash + 1), out bits) && bits >= 0 && bits <= 32)
                            {
                                uint m = bits == 0 ? 0U : (uint)(-1 << (32 - bits));
                                cidr.Add(new KeyValuePair<uint, uint>(m, ToUint(net) & m));
                            }
                        }
                        else { IPAddress a; if (IPAddress.TryParse(e, out a)) exact.Add(e); }
                    }
                }
            }
            catch { return; }   // fail-safe: keep last-known set, no exceptions
            // Sets and mtime are published together. After a failed read the old mtime stays, so
            // the file is parsed again on the next check 30 s later.
            lock (_blLock) { _blExact = exact; _blCidr = cidr; _blMtimeTicks = mtimeTicks; }
        }

        private static uint ToUint(IPAddress a)
        {
            byte[] b = a.GetAddressBytes();
            return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        }

        private string BuildRdpAttackJson(RdpAttempt a, string reason, int attemptCount, DateTime? until, string mode)
        {
            // Mode is compared without regard to case; anything other than enforce is reported as
            // alerted.
            bool enforce = string.Equals(mode, "enforce", StringComparison.OrdinalIgnoreCase);
            // A missing until means the ban has no end; it is written as an empty string.
            bool sticky = !until.HasValue;
            StringBuilder sb = new StringBuilder(320);
            sb.Append('{');
            // A fresh 32-hex-digit id for each event, so each ban yields a distinct event.
            sb.Append("\"event_id\":\"").Append(RdpJson.Esc(Guid.NewGuid().ToString("N"))).Append('"');
            sb.Append(",\"ts\":\"").Append(RdpJson.IsoDate(DateTime.UtcNow)).Append('"');
            sb.Append(",\"kind\":\"rdp-attack\"");
            sb.Append(",\"severity\":\"high\"");
            sb.Append(",\"action\":\"").Append(enforce ? "blocked" : "alerted").Append('"');
            sb.Append(",\"source\":\"rdp\"");
            sb.Append(",\"data\":{");
            sb.Append("\"ip\":\"").Append(RdpJson.Esc(a.Ip)).Append('"');
            sb.Append(",\"country\":\"\"");   // RDP poller has no GeoIP backend
            sb.Append(",\"attempt_count\":").Append(attemptCount.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"target_user\":\"").Append(RdpJson.Esc(a.User)).Append('"');
            sb.Append(",\"reason\":\"").Append(RdpJson.Esc(reason)).Append('"');
            sb.Append(",\"until\":\"").Append(sticky ? "" : RdpJson.IsoDate(until.Value)).Append('"');
            // With LanWhitelist on, private sources never reach here, so internal appears only
            // when that option is off.
            sb.Append(",\"scope\":\"").Append(IsLocalOrPrivate(a.Ip) ? "internal" : "external").Append('"');
            sb.Append(",\"mode\":\"").Append(RdpJson.Esc(mode)).Append('"');
            sb.Append("}}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Minimal standalone JSON helpers for the RDP-guard persistence files.
    /// </summary>
    internal static class RdpJson
    {
        internal static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// The round-trip "o" format keeps the Kind, so UTC values end in Z, and ParseDate restores
        /// them through RoundtripKind.
        /// </summary>
        internal static string IsoDate(DateTime dt) { return dt.ToString("o", CultureInfo.InvariantCulture); }
        internal static DateTime ParseDate(string s)
        {
            DateTime dt;
            if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture,
                                                              DateTimeStyles.RoundtripKind, out dt)) return dt;
            // An empty or unparsable value falls back to the current local time, so a damaged row
            // still loads.
            return DateTime.Now;
        }

        /// <summary>
        /// Returns the index of the first character after the colon that follows the quoted key,
        /// skipping spaces and tabs, or -1. This is a text search, not a parse, so it takes the
        /// first place the quoted key text appears in the line.
        /// </summary>
        private static int ValStart(string t, string key)
        {
            int i = t.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (i < 0) return -1;
            int c = t.IndexOf(':', i + key.Length + 2);
            if (c < 0) return -1;
            int p = c + 1;
            while (p < t.Length && (t[p] == ' ' || t[p] == '\t')) p++;
            return p;
        }
        internal static string StrOf(string t, string key)
        {
            int p = ValStart(t, key);
            // Values that are not strings, such as null or a number, read as empty.
            if (p < 0 || p >= t.Length || t[p] != '"') return "";
            StringBuilder sb = new StringBuilder();
            p++;
            while (p < t.Length)
            {
                char ch = t[p];
                if (ch == '\\' && p + 1 < t.Length)
                {
                    char n = t[p + 1];
                    switch (n)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            {
                                int cp;
                                if (p + 5 < t.Length &&
                                    int.TryParse(t.Substring(p + 2, 4), NumberStyles.HexNumber,
                                                 CultureInfo.InvariantCulture, out cp))
                                { sb.Append((char)cp); p += 4; }
                                break;
                            }
                        // An unknown escape letter is kept without its backslash.
                        default: sb.Append(n); break;
                    }
                    p += 2;
                }
                else if (ch == '"') break;
                else { sb.Append(ch); p++; }
            }
            // An unterminated string returns whatever was read up to the end of the line.
            return sb.ToString();
        }
        internal static bool IsNull(string t, string key)
        {
            int p = ValStart(t, key);
            // True only when the value starts with the literal null; a missing key gives false.
            return p >= 0 && p + 3 < t.Length && t[p] == 'n' && t[p + 1] == 'u' &&
                   t[p + 2] == 'l' && t[p + 3] == 'l';
        }
        internal static int IntOf(string t, string key)
        {
            int p = ValStart(t, key);
            if (p < 0) return 0;
            int s = p;
            while (p < t.Length && (char.IsDigit(t[p]) || t[p] == '-')) p++;
            int v;
            if (p <= s || !int.TryParse(t.Substring(s, p - s), out v)) return 0;
            return v;
        }

        /// <summary>
        /// Writes one object with keys matching ParseAttempt; Esc turns newlines into escapes, so
        /// each record stays on one line.
        /// </summary>
        internal static string Serialize(RdpAttempt a)
        {
            StringBuilder sb = new StringBuilder(160);
            sb.Append('{');
            sb.Append("\"Time\":\"").Append(IsoDate(a.Time)).Append('"');
            sb.Append(",\"Ip\":\"").Append(Esc(a.Ip)).Append('"');
            sb.Append(",\"User\":\"").Append(Esc(a.User)).Append('"');
            sb.Append(",\"LogonType\":\"").Append(Esc(a.LogonType)).Append('"');
            sb.Append(",\"Workstation\":\"").Append(Esc(a.Workstation)).Append('"');
            sb.Append(",\"Reason\":\"").Append(Esc(a.Reason)).Append('"');
            sb.Append('}');
            return sb.ToString();
        }
        /// <summary>
        /// Missing keys become empty strings and a bad Time becomes the current time, so a damaged
        /// line still yields an attempt.
        /// </summary>
        internal static RdpAttempt ParseAttempt(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            return new RdpAttempt
            {
                Time = ParseDate(StrOf(line, "Time")),
                Ip = StrOf(line, "Ip"),
                User = StrOf(line, "User"),
                LogonType = StrOf(line, "LogonType"),
                Workstation = StrOf(line, "Workstation"),
                Reason = StrOf(line, "Reason")
            };
        }

        internal static string Serialize(RdpSessionRecord r)
        {
            StringBuilder sb = new StringBuilder(256);
            sb.Append('{');
            sb.Append("\"User\":\"").Append(Esc(r.User)).Append('"');
            sb.Append(",\"Domain\":\"").Append(Esc(r.Domain)).Append('"');
            sb.Append(",\"SourceIp\":\"").Append(Esc(r.SourceIp)).Append('"');
            sb.Append(",\"SourceCountry\":\"").Append(Esc(r.SourceCountry)).Append('"');
            // Numeric fields are written without quotes and read back with IntOf.
            sb.Append(",\"SessionId\":").Append(r.SessionId.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"LogonTime\":\"").Append(IsoDate(r.LogonTime)).Append('"');
            // A missing logoff is written as JSON null, which ParseSession detects with IsNull
            // before it reads the string.
            sb.Append(",\"LogoffTime\":"); if (r.LogoffTime.HasValue) sb.Append('"').Append(IsoDate(r.LogoffTime.Value)).Append('"'); else sb.Append("null");
            sb.Append(",\"DisconnectCount\":").Append(r.DisconnectCount.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"ReconnectCount\":").Append(r.ReconnectCount.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"EndType\":\"").Append(Esc(r.EndType)).Append('"');
            sb.Append('}');
            return sb.ToString();
        }
        internal static RdpSessionRecord ParseSession(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            // LogonTime falls back to the current time when unparsable, while LogoffTime stays
            // null only when the stored value is the literal null.
            return new RdpSessionRecord
            {
                User = StrOf(line, "User"),
                Domain = StrOf(line, "Domain"),
                SourceIp = StrOf(line, "SourceIp"),
                SourceCountry = StrOf(line, "SourceCountry"),
                SessionId = IntOf(line, "SessionId"),
                LogonTime = ParseDate(StrOf(line, "LogonTime")),
                LogoffTime = IsNull(line, "LogoffTime") ? (DateTime?)null : ParseDate(StrOf(line, "LogoffTime")),
                DisconnectCount = IntOf(line, "DisconnectCount"),
                ReconnectCount = IntOf(line, "ReconnectCount"),
                EndType = StrOf(line, "EndType")
            };
        }

        /// <summary>
        /// Successful (4624) logon row.
        /// </summary>
        internal static string Serialize(SuccessfulLogon s)
        {
            StringBuilder sb = new StringBuilder(180);
            sb.Append('{');
            sb.Append("\"Time\":\"").Append(IsoDate(s.Time)).Append('"');
            sb.Append(",\"Ip\":\"").Append(Esc(s.Ip)).Append('"');
            sb.Append(",\"User\":\"").Append(Esc(s.User)).Append('"');
            sb.Append(",\"LogonType\":\"").Append(Esc(s.LogonType)).Append('"');
            sb.Append(",\"Workstation\":\"").Append(Esc(s.Workstation)).Append('"');
            sb.Append(",\"AuthPackage\":\"").Append(Esc(s.AuthPackage)).Append('"');
            sb.Append('}');
            return sb.ToString();
        }
        /// <summary>
        /// Uses the same key names as the serializer above, with the same fallbacks as
        /// ParseAttempt.
        /// </summary>
        internal static SuccessfulLogon ParseSuccess(string line)
        {
            if (string.IsNullOrEmpty(line)) return null;
            return new SuccessfulLogon
            {
                Time = ParseDate(StrOf(line, "Time")),
                Ip = StrOf(line, "Ip"),
                User = StrOf(line, "User"),
                LogonType = StrOf(line, "LogonType"),
                Workstation = StrOf(line, "Workstation"),
                AuthPackage = StrOf(line, "AuthPackage")
            };
        }
    }
}
