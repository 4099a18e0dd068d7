/*
 * Records what a remediation pass removed, along with reboot and configuration flags and per-area
 * scan counters, and turns the record into user-facing text. Summary joins the removed entries
 * into one line. DisplayLines sorts each entry into a hooks, hosts or browser bucket by keyword
 * matching and emits one tab-separated tag/text row per bucket. The caller passes the
 * killed-process count and the reboot flag to DisplayLines, so that method does not read
 * RebootNeeded.
 */
using System;
using System.Collections.Generic;

namespace BrateLin.Engine
{
    /// <summary>
    /// Fully concrete record of what the remediation pass did, so the user sees
    /// exactly what was done instead of a blind generic/vague confirmation.
    /// </summary>
    public sealed class RemediationResult
    {
        public readonly List<string> Removed = new List<string>();
        public bool RebootNeeded;
        public bool RescueMediumNeeded;
        public bool ChangedConfiguration;
        public int HostsScanned;
        public int AutostartsScanned;
        public int BrowsersScanned;
        public int PersistenceScanned;
        public int ExclusionsScanned;
        /// <summary>
        /// Only removals or a queued reboot delete count; the scan counters and configuration flags
        /// do not.
        /// </summary>
        public bool Any { get { return Removed.Count > 0 || RebootNeeded; } }

        public string Summary()
        {
            // With no removals, a queued reboot gives "queued delete-on-reboot" and no reboot
            // gives null.
            if (Removed.Count == 0) return RebootNeeded ? "queued delete-on-reboot" : null;
            string list = string.Join("; ", Removed);
            if (RebootNeeded) list += "; + delete-on-reboot";
            return list;
        }

        /// <summary>Each remediation as its own short, human line — renderers show them
        /// one per row so a long combined action stays readable.</summary>
        public List<string> DisplayLines(int killedProcesses, bool reboot)
        {
            var lines = new List<string>();
            // Each row is a tag, a tab, then text; 1 gives "process", 3 gives "processes".
            if (killedProcesses > 0) lines.Add("proc\tStopped " + killedProcesses + " running process" + (killedProcesses > 1 ? "es" : ""));

            int hooks = 0, hosts = 0, browser = 0;
            var hookTypes = new System.Collections.Generic.List<string>();
            void addType(string t) { if (!hookTypes.Contains(t)) hookTypes.Add(t); }
            foreach (var r in Removed)
            {
                // A null entry becomes empty, matches no keyword, and is counted as a hook.
                var l = (r ?? "").ToLowerInvariant();
                // Checks run in order, so an entry containing "hosts" is counted as hosts even if
                // it also mentions "run".
                if (l.Contains("hosts")) hosts++;
                else if (l.Contains("page hijack") || l.Contains("search-scope") || l.Contains("hijack:") || l.Contains(" ie ") || l.Contains("policy ")) browser++;
                else
                {
                    hooks++;
                    // Only the first matching keyword labels the entry, and each label is added
                    // once.
                    if (l.Contains("run")) addType("Run key");
                    else if (l.Contains("startup")) addType("Startup");
                    else if (l.Contains("task")) addType("Task");
                    else if (l.Contains("service")) addType("Service");
                    else if (l.Contains("winlogon")) addType("Winlogon");
                    else if (l.Contains("ifeo")) addType("IFEO");
                    else if (l.Contains("wmi")) addType("WMI");
                    else if (l.Contains("appinit")) addType("AppInit");
                    // unknown buckets stay inside the hook count without clutter
                }
            }
            if (hooks > 0) lines.Add("hook\tRemoved " + hooks + " startup hook" + (hooks > 1 ? "s" : "") + (hookTypes.Count > 0 ? " — " + string.Join(" · ", hookTypes) : ""));
            if (hosts > 0) lines.Add("hosts\tCleaned " + hosts + " hosts redirect" + (hosts > 1 ? "s" : "") + " — AV sites unblocked");
            // The browser count only decides whether this row appears; the number is not shown.
            if (browser > 0) lines.Add("browser\tReset browser home/search hijack");
            if (reboot) lines.Add("reboot\tRestart to delete locked file");
            return lines;
        }
    }
}
