namespace BrateLin.Engine
{
    // =============== Paid-only feature IDs (parity with licensing-module/entitlements.mjs) ===============
    /// <summary>Gated feature IDs. Numbers MUST stay in lockstep with
    /// licensing-module/entitlements.mjs (FEATURES table) — the LICENSE server is the single
    /// source of truth; the client enum just mirrors the IDs so call sites are readable.</summary>
    public enum FeatureId
    {
        FileGuard              =   1,
        ProcessGuard           =   2,
        AmsiGuard              =   3,
        VdbAutoUpdate          =   4,
        OnDemandScan           =   5,
        QuarantineVault        =   6,
        /// <summary>
        /// Values leave gaps between groups, so IDs must be copied exactly, never renumbered in
        /// sequence.
        /// </summary>
        UsbGuard               =  20,
        BootScan               =  21,
        ScanCache              =  22,
        WeeklyRootSweep        =  23,
        HardenWizard           =  24,
        RansomGuardBehavior    =  40,
        RansomGuardProHunt     =  41,
        RansomRollback         =  42,
        Firewall               =  60,
        WebProtection          =  61,
        /// <summary>
        /// 62 and the gaps at 93 and 95 are unused here; keep them free so IDs still match the
        /// server table.
        /// </summary>
        AntiPhishing           =  63,
        NetworkInspector       =  64,
        RansomAlertWindow      =  65,
        IpReputation           =  66,
        WebProtectionFull      =  67,
        WSL2Vault              =  80,
        ParentalControls       =  81,
        CloudBackup            =  82,
        PasswordManager        =  83,
        VPN                    =  84,
        Optimizer              =  85,
        AntiTheft              =  86,
        ProfileBackup          =  87,
        SystemGuard            =  90,
        SysGuardDeepFileInspect=  91,
        SysGuardForceUnlock    =  92,
        SysGuardPersistence    =  94,
        SysGuardRootkit        =  96,
        SysGuardDriverGuard    =  97,
        ThreatIntel            = 110,
    }

    /// <summary>Edition tiers — parity with entitlements.mjs TIERS. Byte values are STABLE:
    /// they ride inside the LD v2 blob's tierByte. Never renumber; only append.</summary>
    public enum LicenseTier : byte
    {
        /// <summary>
        /// Stored as a single byte, so at most 256 tiers; new tiers go at the end with the next
        /// free value.
        /// </summary>
        Free = 0, AV = 1, InternetSecurity = 2, TotalSecurity = 3, Enterprise = 4,
        Mobile = 5, Business = 6, Edr = 7, EdrEnterprise = 8,
    }

    /// <summary>Per-file / batch verdict.</summary>
    public enum ScanVerdict
    {
        /// <summary>
        /// Clean is 0, so a default or uninitialised verdict reads as Clean.
        /// </summary>
        Clean    = 0,
        Infected = 1,
        Error    = 2,     // file missing, I/O error, etc.
        Fatal    = 3,     // engine couldn't complete (should not normally occur)
    }
}
