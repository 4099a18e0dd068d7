/*
 * Cuts the host off the network through Windows Firewall, keeping only the management console,
 * DNS, DHCP and loopback reachable, and undoes this later. Isolate installs named allow rules and
 * then switches every profile to block inbound and outbound traffic. Restore switches outbound
 * back to allow and removes the rules. A flag file in the data directory records the isolated
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace BrateLin.Service
{
    public static class HostIsolation
    {
        private const string Group = "EndpointAgent-Isolate";
        private const string LegacyGroup = "MisaTro-Isolate";
        /// <summary>
        /// The file holds the UTC time of isolation in round-trip format. Only its existence is
        /// used.
        /// </summary>
        private static string FlagPath { get { return Path.Combine(BrateLin.Engine.BrateLinSettings.DataDir, "isolated.flag"); } }
        /// <summary>
        /// Reports only whether the flag file exists. The firewall is not queried, so a manual
        /// firewall change is not reflected here.
        /// </summary>
        public static bool IsIsolated { get { try { return File.Exists(FlagPath); } catch { return false; } } }

        public static string Isolate(string consoleUrl, System.Action<string> log)
        {
            log = log ?? (_ => { });
            try
            {
                // Resolving happens before any firewall change. An unresolvable console throws
                // here, so the method returns "failed" with the network untouched.
                var consoleIps = ResolveConsoleIps(consoleUrl);
                // Deleting existing rules first keeps repeated isolation from piling up duplicate
                // rules under the same names.
                DeleteRules(log);
                foreach (var ip in consoleIps)
                {
                    Netsh("advfirewall firewall add rule name=\"" + Group + "-Console-Out\" dir=out action=allow remoteip=" + ip + " profile=any", log);
                    Netsh("advfirewall firewall add rule name=\"" + Group + "-Console-In\" dir=in action=allow remoteip=" + ip + " profile=any", log);
                }
                Netsh("advfirewall firewall add rule name=\"" + Group + "-DNS\" dir=out action=allow protocol=UDP remoteport=53 profile=any", log);
                Netsh("advfirewall firewall add rule name=\"" + Group + "-DNS-TCP\" dir=out action=allow protocol=TCP remoteport=53 profile=any", log);
                Netsh("advfirewall firewall add rule name=\"" + Group + "-DHCP\" dir=out action=allow protocol=UDP localport=68 remoteport=67 profile=any", log);
                Netsh("advfirewall firewall add rule name=\"" + Group + "-Loopback\" dir=out action=allow remoteip=127.0.0.1 profile=any", log);
                // The block policy is applied last. If any allow-rule command fails, Netsh throws
                // before this point and the host is not cut off without a console path.
                Netsh("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound", log);
                try { File.WriteAllText(FlagPath, DateTime.UtcNow.ToString("o")); } catch { }
                log("[edr] host ISOLATED (console allowed: " + string.Join(",", consoleIps) + ")");
                return "isolated";
            }
            catch (Exception ex) { log("[edr] isolate error: " + ex.Message); return "failed"; }
        }

        public static string Restore(System.Action<string> log)
        {
            log = log ?? (_ => { });
            try
            {
                // Outbound is set to allow and inbound stays blocked, whatever the policy was
                // before isolation.
                Netsh("advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound", log);
                DeleteRules(log);
                try { if (File.Exists(FlagPath)) File.Delete(FlagPath); } catch { }
                log("[edr] host network RESTORED");
                return "restored";
            }
            catch (Exception ex) { log("[edr] restore error: " + ex.Message); return "failed"; }
        }

        private static void DeleteRules(System.Action<string> log)
        {
            // These suffixes must match the rule names created in Isolate, or stale rules would
            // survive Restore. Both group prefixes are deleted quietly, because removing a missing
            // rule fails.
            foreach (var suf in new string[] { "Console-Out", "Console-In", "DNS", "DNS-TCP", "DHCP", "Loopback" })
            {
                Netsh("advfirewall firewall delete rule name=\"" + Group + "-" + suf + "\"", log, quiet: true);
                Netsh("advfirewall firewall delete rule name=\"" + LegacyGroup + "-" + suf + "\"", log, quiet: true);
            }
        }

        private static List<string> ResolveConsoleIps(string consoleUrl)
        {
            var ips = new List<string>();
            try
            {
                string host = new Uri(consoleUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? consoleUrl : "https://" + consoleUrl).Host;
                foreach (var a in Dns.GetHostAddresses(host))
                {
                    // Only distinct IPv4 addresses are kept, so a console reachable only over IPv6
                    // cannot be allowed through.
                    if (a.AddressFamily == AddressFamily.InterNetwork && !ips.Contains(a.ToString())) ips.Add(a.ToString());
                }
            }
            catch { }
            if (ips.Count == 0) throw new InvalidOperationException("console address could not be resolved");
            return ips;
        }

        /// <summary>
        /// With quiet set, failures are swallowed without logging. Otherwise they are logged and
        /// rethrown, so the caller's steps stop at the first failed command.
        /// </summary>
        private static void Netsh(string args, System.Action<string> log, bool quiet = false)
        {
            try
            {
                var si = new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(si))
                {
                    // Both streams are drained before waiting so that netsh cannot block on a full
                    // pipe. A timeout or a non-zero exit code counts as a failure.
                    p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(8000)) throw new TimeoutException("netsh timed out");
                    if (p.ExitCode != 0) throw new InvalidOperationException("netsh exit code " + p.ExitCode);
                }
            }
            catch (Exception ex) { if (!quiet) { log("[edr] netsh failed (" + args + "): " + ex.Message); throw; } }
        }
    }
}
