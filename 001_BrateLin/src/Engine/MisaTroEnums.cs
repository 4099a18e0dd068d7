/*
 * Declares the engine's shared enumerations: numbered feature identifiers, destructive actions,
 * scan outcomes, evidence kinds, byte-sized edition tiers, and two registry-database enums in a
 * nested namespace.
 */
namespace BrateLin.Engine
{
    /// <summary>
    /// Every member has an explicit number, grouped in blocks with gaps (1–6, 20–24, 40–42, 60–67,
    /// 80–87, 90–97, 110). Converting a FeatureId to or from an integer therefore depends only on
    /// these assignments, not on member order.
    /// </summary>
    public enum FeatureId
    {
        FileGuard            = 1,
        ProcessGuard         = 2,
        AmsiGuard            = 3,
        VdbAutoUpdate        = 4,
        OnDemandScan         = 5,
        QuarantineVault      = 6,
        UsbGuard             = 20,
        BootScan             = 21,
        ScanCache            = 22,
        WeeklyRootSweep      = 23,
        HardenWizard         = 24,
        RansomGuardBehavior  = 40,
        RansomGuardProHunt   = 41,
        RansomRollback       = 42,
        Firewall             = 60,
        WebProtection        = 61,
        AntiPhishing         = 63,
        NetworkInspector     = 64,
        RansomAlertWindow    = 65,
        IpReputation         = 66,
        WebProtectionFull    = 67,
        WSL2Vault            = 80,
        ParentalControls     = 81,
        CloudBackup          = 82,
        PasswordManager      = 83,
        VPN                  = 84,
        Optimizer            = 85,
        AntiTheft            = 86,
        ProfileBackup        = 87,
        SystemGuard          = 90,
        SysGuardDeepFileInspect = 91,
        SysGuardForceUnlock  = 92,
        SysGuardPersistence  = 94,
        SysGuardRootkit      = 96,
        SysGuardDriverGuard  = 97,
        ThreatIntel          = 110,
    }

    public enum DestructiveAction
    {
        Kill,
        Quarantine,
        ForceUnlock,
        StartupRemove,
    }

    public enum ScanVerdict
    {
        /// <summary>
        /// Clean is the first member and so the zero value. An unset ScanVerdict field, or
        /// default(ScanVerdict), reads as Clean.
        /// </summary>
        Clean,
        Infected,
        Error,
        Fatal,
    }

    // Heuristic-vs-engine evidence flag.
    public enum ActionEvidence
    {
        HeuristicGuess,
        EngineDetection,
    }

    // Edition tiers.
    public enum LicenseTier : byte
    {
        /// <summary>
        /// The byte backing keeps each tier in one byte. Free is 0 and so is also the default tier.
        /// </summary>
        Free               = 0,
        AV                 = 1,
        InternetSecurity   = 2,
        TotalSecurity      = 3,
        Enterprise         = 4,
        Mobile             = 5,
        Business           = 6,
        Edr                = 7,
        EdrEnterprise      = 8,
    }

    namespace RegDb
    {
        public enum RegDbTier { High, Medium }
        public enum RegDbType { Registry, Clsid, Bho }
    }
}
