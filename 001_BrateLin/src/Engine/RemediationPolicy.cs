namespace BrateLin.Engine
{
    /// <summary>
    /// What the real-time guards may do beyond the file itself once a threat is confirmed:
    /// stop its processes, remove its persistence, clean hosts redirects, reset browser
    /// hijacks, sweep malicious autostarts, delete a locked file at reboot and drop Defender
    /// exclusions. Read from the real-time (Rt) remediation toggles of the settings.
    /// </summary>
    public sealed class RemediationPolicy
    {
        public bool DoKillProc;
        public bool DoPersistence;
        public bool DoHosts;
        public bool DoBrowser;
        public bool DoBadAutostart;
        public bool DoReboot;
        public bool DoExclusions;

        /// <summary>Builds the real-time policy. The master toggle (remed_master) turns every
        /// step off unless <paramref name="forceOn"/> is set, for callers that have already
        /// checked it or that always remediate; each step still follows its own toggle. Without
        /// settings every step is on, as in the defaults.</summary>
        public static RemediationPolicy FromSettings(BrateLinSettings s, bool forceOn)
        {
            if (s == null)
                return new RemediationPolicy { DoKillProc = true, DoPersistence = true, DoHosts = true, DoBrowser = true,
                                               DoBadAutostart = true, DoReboot = true, DoExclusions = true };
            bool on = forceOn || s.RemediationEnabled;
            return new RemediationPolicy
            {
                DoKillProc = on && s.RemediateKillProcRt,
                DoPersistence = on && s.RemediatePersistenceRt,
                DoHosts = on && s.RemediateHostsRt,
                DoBrowser = on && s.RemediateBrowserRt,
                DoBadAutostart = on && s.RemediateBadAutostartRt,
                DoReboot = on && s.RemediateRebootRt,
                DoExclusions = on && s.RemediateExclusionsRt,
            };
        }
    }
}
