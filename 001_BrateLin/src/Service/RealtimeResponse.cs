using System;
using BrateLin.Engine;

namespace BrateLin.Service
{
    // Shared realtime reaction: a file just got detected (by the realtime watch OR the
    // hybrid engine's continuous ETW feed) — first make it file-guard–aware (don't touch
    // trusted/whitelisted apps), then KILL the related processes FIRST so they release
    // the file, then per the configured RealtimeAction (default: quarantine). Without the kill,
    // quarantining a running process's image leaves it alive — it holds memory + the open handle —
    // so it isn't really gone; killing first means the quarantine move can even succeed on a file
    // it had locked. Keep this coupling thin: it only reads the policy + calls the Quarantine and
    // the process killer.
    internal static partial class RealtimeResponse
    {
        /// <summary>
        /// Entry point for one realtime detection; every step is wrapped so a failure in one stage
        /// is logged or swallowed and never escapes to the caller's watch loop.
        /// </summary>
        public static void Handle(string path, ScanResult r, Quarantine quarantine,
                                  BrateLinSettings policy, Action<string> log, string source,
                                  PublisherGuard guard = null)
        {
            // Without a result, a path or a quarantine there is nothing to act on, so the call is
            // a silent no-op.
            if (r == null || string.IsNullOrEmpty(path) || quarantine == null) return;
            // A null logger becomes a no-op delegate so every later say call can skip its own null
            // check.
            Action<string> say = log ?? delegate(string _) {};
            // 1) File-guard: never quarantine (or kill) a file that the publisher guard
            //    considers trusted or whitelisted.
            try
            {
                string guardReason;
                // This check runs before any kill or quarantine, so a suppressed file leaves its
                // processes running and writes no detection record.
                if (guard != null && guard.ShouldSuppress(r, out guardReason))
                { say("[file-guard] allowed (trusted/whitelisted): " + path); return; }
            }
            catch { /* best effort */ }
            try
            {
                // Built once here and reused by the kill step and by persistence remediation so
                // both follow the same policy.
                RemediationPolicy pol = RemediationPolicy.FromSettings(policy, true);
                string brief = null; int nKilled = 0;
                if (pol.DoKillProc)
                {
                    try
                    {
                        // The kill must come before the quarantine move: a running image keeps the
                        // file locked and stays in memory even after its file is gone.
                        KillResult kr = ProcessKiller.KillTreeForFile(path);
                        // The kill note and count are kept so they reach the quarantine entry and
                        // the remediation summary later on.
                        if (kr.AnyKilled) { brief = kr.Note(); nKilled = kr.Killed.Count; say("[killed] stopped " + kr.Killed.Count + " process(es): " + brief); }
                        if (kr.AnyResisted) say("[warn] " + kr.Resisted.Count + " process(es) resisted termination (protected?)");
                    }
                    catch (Exception ke) { say("[kill error] " + ke.Message); }
                }
                // With no settings object the action falls back to quarantine, which also permits
                // persistence removal further down.
                string action = policy != null ? policy.RealtimeAction : "quarantine";
                // System-file protection: a legit Windows file naming a malware is the "most
                // destructive" false positive. Rather than blindly quarantining it, first TRY to
                // cure it in place. If the cure fails, only in-place infectors are still
                // quarantined; any other protected file is merely alerted on.
                try
                {
                    string sysReason;
                    // Protected system files take a cure-first path; every branch but the
                    // in-place-infector one returns before the quarantine.
                    if (SystemFileProtectionGate.ShouldSkipQuarantine(path, r.MalwareName, out sysReason))
                    {
                        bool cured;
                        // A throwing cure counts as a failed cure, so it falls into the alert or
                        // quarantine branch instead of aborting the whole handler.
                        try { cured = CureScanner.TryCure(path, r.MalwareName, "sysfile-" + source); }
                        catch { cured = false; }
                        if (cured)
                        {
                            say("[sysprotect] CURED in place " + path + " -> " + r.MalwareName);
                            Detections.Log(source, r.MalwareName, Detections.Category(r.MalwareName), path, "Cured");
                            return;
                        }
                        // The cure failed.
                        if (!SystemFileProtectionGate.IsInPlaceInfector(r.MalwareName))
                        {
                            // Non-infector detections on protected files are only alerted on,
                            // because removing a genuine system file would harm the machine more
                            // than the detection itself.
                            say("[sysprotect] ALERT (not quarantined) " + path + " -> " + r.MalwareName + " . " + sysReason);
                            try { quarantine.LogAlert("SysFile.Infected", path, r.MalwareName, "sysprotect"); } catch { }
                            Detections.Log(source, r.MalwareName, Detections.Category(r.MalwareName), path, "Alert (sfc)");
                            return;
                        }
                        say("[sysprotect] CURE FAILED on in-place infector — quarantining (reversible): " + path + " -> " + r.MalwareName);
                        // fall through to quarantine below.
                    }
                }
                catch { /* best effort */ }
                // Map a local saved path to its UNC for the "Restore to network" — via the
                // loopback share map, else the ETW share map when network scanning is on.
                string restoreUnc = null;
                // The UNC is needed only for a later restore to the network share; failing to find
                // one just leaves restoreUnc null.
                try { restoreUnc = LoopbackShareMap.TryGetUnc(path); } catch { }
                // The ETW share map is consulted only when the loopback map found nothing and
                // network scanning is turned on.
                if (string.IsNullOrEmpty(restoreUnc) && policy != null && policy.RealtimeScanNetwork)
                {
                    try { string u; if (KernelFileEtwWatcher.TryLocalToShareUnc(path, out u)) restoreUnc = u; } catch { }
                }
                // detail being non-null is later read as "quarantined"; note carries the outcome
                // text when the action did something else.
                string detail = quarantine.Apply(r, action, "realtime", out var note, brief, restoreUnc);
                // Still in place after the quarantine: the file is locked (System Guard's force unlock).
                RemoveLocked(path, BrateLinSettings.NormalizeAction(action) == "delete" || detail != null, say);
                // Telemetry: count this realtime detection.
                try { AntivirusCore.TelemetryUploader?.ReportDetection(); } catch { }
                // Kernel-ETW writer attribution — best-effort. The watcher remembers
                // the most recent writer per file; if this detection landed on a path we
                // tagged, look up the writer and kill the dropper's tree.
                try
                {
                    // This targets the process that wrote the file, which may differ from the
                    // processes killed above that held it open.
                    EtwFileWriteWatcher.WriterInfo w = AntivirusCore.AttributionWatcher?.LookupWriter(path);
                    if (w != null && !string.IsNullOrEmpty(w.ImagePath))
                    {
                        say($"[etw-attr] dropped-by pid={w.Pid} image={w.ImagePath}");
                        try
                        {
                            // Killing by the dropper's image path stops every process running that
                            // image, not only the recorded pid.
                            KillResult kr2 = ProcessKiller.KillTreeForFile(w.ImagePath);
                            if (kr2.AnyKilled) say($"[etw-attr] killed dropper tree: {kr2.Note()}");
                        }
                        catch { /* best effort */ }
                        // The dropper image is recorded against the malware name even when its
                        // kill failed.
                        try { BadParentTracker.Track(w.ImagePath, r.MalwareName); } catch { /* best effort */ }
                    }
                }
                catch { /* best effort */ }
                // Persistence remediation runs whenever the master toggle is on; removal
                // is only allowed when the realtime action is quarantine/delete.
                RemediationResult rem = null;
                // A null policy counts as the master toggle being on.
                if (policy == null || policy.RemediationEnabled)
                {
                    try
                    {
                        // For any other action, remediation may report hooks but is not allowed to
                        // remove them.
                        bool remOk = action == "quarantine" || action == "delete";
                        rem = JrRemediate.ForFile(path, r.MalwareName, remOk, pol, say);
                        if (rem.Removed.Count > 0) say("[remediate] cleaned " + rem.Removed.Count + " persistence hook(s): " + rem.Summary());
                        if (rem.RebootNeeded)
                        {
                            say("[remediate] reboot required to finish removal");
                            // Queue the locked file for targeted removal at next start.
                            try { BootRemoveQueue.Add(path, r.MalwareName); say("[boot-remove] queued locked file for targeted removal at next reboot: " + path); } catch { }
                        }
                    }
                    catch (Exception re) { say("[remediate error] " + re.Message); }
                }
                // Surface what remediation did in the quarantine log, so it is visible
                // from one place.
                try
                {
                    // An empty result is used when remediation was skipped or threw, so a kill
                    // count alone can still be logged.
                    var lines = (rem ?? new RemediationResult()).DisplayLines(nKilled, rem != null && rem.RebootNeeded);
                    if (lines.Count > 0) quarantine.LogRemediation(path, string.Join("\n", lines));
                }
                catch { /* best effort */ }
                // The outcome order is Quarantined, then the quarantine note, then plain Detected.
                Detections.Log(source, r.MalwareName, Detections.Category(r.MalwareName), path,
                    detail != null ? "Quarantined" : string.IsNullOrEmpty(note) ? "Detected" : note);
            }
            catch (Exception ex) { try { say("[realtime-response] " + path + ": " + ex.Message); } catch { /* best effort */ } }
        }
    }
}
