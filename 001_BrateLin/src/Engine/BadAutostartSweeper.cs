using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BrateLin.Engine
{
    /// <summary>
    /// Autostarts whose command carries no file to scan but runs code anyway: encoded or
    /// downloading PowerShell, mshta/rundll32 with inline or remote script, regsvr32 loading a
    /// remote scriptlet, certutil/bitsadmin fetching a payload. A signature scan never sees
    /// these, so they are judged by the command line, and the sweep removes such Run entries.
    /// </summary>
    public static class BadAutostartSweeper
    {
        private static readonly Regex Url = new Regex(@"\b(https?|ftp)://", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        // -e / -ec / -enc ... / -encodedcommand followed by a base64 blob.
        private static readonly Regex EncodedArg = new Regex(@"(^|\s)[-/]e(c|n|nc|nco|ncod|ncode|ncoded|ncodedc|ncodedco|ncodedcom|ncodedcomm|ncodedcomma|ncodedcomman|ncodedcommand)?\s+[a-z0-9+/=]{16,}",
                                                             RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>True when the autostart command runs code that is not a file on disk;
        /// <paramref name="reason"/> then says what it does.</summary>
        public static bool IsMaliciousNonFileCommand(string command, out string reason)
        {
            reason = null;
            if (string.IsNullOrWhiteSpace(command)) return false;
            string c;
            try { c = Environment.ExpandEnvironmentVariables(command); } catch { c = command; }
            c = c.ToLowerInvariant();
            bool url = Url.IsMatch(c);

            if (c.Contains("powershell") || c.Contains("pwsh"))
            {
                if (EncodedArg.IsMatch(c)) { reason = "encoded PowerShell command"; return true; }
                bool fetch = c.Contains("downloadstring") || c.Contains("downloadfile") || c.Contains("downloaddata")
                          || c.Contains("invoke-webrequest") || c.Contains("invoke-restmethod") || c.Contains("net.webclient")
                          || c.Contains("start-bitstransfer") || c.Contains("iwr ") || c.Contains("irm ");
                bool exec = c.Contains("iex") || c.Contains("invoke-expression");
                if (fetch && (url || exec)) { reason = "PowerShell downloads code at startup"; return true; }
                if (exec && (c.Contains("frombase64string") || url)) { reason = "PowerShell runs decoded or remote code"; return true; }
            }
            if (c.Contains("mshta") && (url || c.Contains("javascript:") || c.Contains("vbscript:") || c.Contains("about:")))
            { reason = "mshta runs a remote or inline script"; return true; }
            if (c.Contains("rundll32") && (c.Contains("javascript:") || c.Contains("runhtmlapplication")
                || (url && (c.Contains("url.dll") || c.Contains("ieframe.dll") || c.Contains("shdocvw.dll") || c.Contains("shell32.dll")))))
            { reason = "rundll32 runs an inline script or remote content"; return true; }
            if (c.Contains("regsvr32") && (c.Contains("/i:http") || c.Contains("-i:http") || (url && c.Contains("scrobj"))))
            { reason = "regsvr32 loads a remote scriptlet"; return true; }
            if (c.Contains("certutil") && (c.Contains("urlcache") || c.Contains("-decode") || c.Contains("/decode")))
            { reason = "certutil downloads or decodes a payload"; return true; }
            if (c.Contains("bitsadmin") && (c.Contains("/transfer") || c.Contains("/addfile")))
            { reason = "bitsadmin downloads a payload"; return true; }
            if (c.Contains("wmic") && c.Contains("/format:") && url)
            { reason = "wmic runs a remote stylesheet"; return true; }
            if ((c.Contains("curl") || c.Contains("wget")) && url && (c.Contains("cmd") || c.Contains("&&") || c.Contains("|")))
            { reason = "command downloads a payload at startup"; return true; }
            return false;
        }

        /// <summary>Removes Run/RunOnce entries (machine and every loaded user) whose command is a
        /// malicious non-file command.</summary>
        public static void Sweep(RemediationResult r, Action<string> log)
        {
            log = log ?? delegate { };
            JrRemediate.ForEachRunKey((key, label) =>
            {
                foreach (string vn in key.GetValueNames())
                {
                    string cmd = key.GetValue(vn) as string;
                    if (string.IsNullOrWhiteSpace(cmd)) continue;
                    if (r != null) r.AutostartsScanned++;
                    string why;
                    if (!IsMaliciousNonFileCommand(cmd, out why)) continue;
                    try
                    {
                        key.DeleteValue(vn, false);
                        if (r != null) r.Removed.Add("Run key (bad autostart): " + label + "::" + vn);
                        log("[remediate] removed bad autostart " + label + "::" + vn + " (" + why + ")");
                    }
                    catch (Exception ex) { log("[remediate] could not remove bad autostart " + label + "::" + vn + ": " + ex.Message); }
                }
            });
        }
    }
}
