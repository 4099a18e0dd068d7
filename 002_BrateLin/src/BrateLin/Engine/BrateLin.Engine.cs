// ============================================================
// FILE: libs/Engine.Abstractions/Destructive.cs
// ============================================================
namespace BrateLin.Engine
{
    /// <summary>
    /// Destructive aksiyonlar — Kill, Quarantine, ForceUnlock, StartupRemove.
    /// </summary>
    public enum DestructiveAction
    {
        /// <summary>
        /// Members carry implicit values from zero in declaration order, so inserting or reordering
        /// entries shifts every later value.
        /// </summary>
        Kill,
        Quarantine,
        ForceUnlock,
        StartupRemove,
    }

    /// <summary>
    /// Destructive aksiyon delil kategorisi.
    /// </summary>
    public enum ActionEvidence
    {
        /// <summary>
        /// Evidence kind behind a destructive action; members are implicit values in declaration
        /// order, so keep new kinds at the end.
        /// </summary>
        HeuristicGuess,
        EngineDetection,
    }
}

// ============================================================
// FILE: libs/Engine.Abstractions/Tier.cs
// ============================================================
namespace BrateLin.Engine
{
    /// <summary>
    /// Lisans seviyeleri. Sıralı enum, downgrade compare'ı için doğrudan
    /// kullanılabilir (<c>lastTier &lt; currentTier</c>).
    /// </summary>
    public enum LicenseTier : byte
    {
        /// <summary>
        /// Values are ordered so tiers compare directly as bytes; a new tier needs a value that
        /// keeps that order and fits in a byte (0 to 255).
        /// </summary>
        Free = 0,
        AV = 1,
        InternetSecurity = 2,
        TotalSecurity = 3,
        Enterprise = 4,
        Mobile = 5,
        Business = 6,
        Edr = 7,
        EdrEnterprise = 8,
    }

    /// <summary>
    /// License Matrix feature kimlikleri.
    /// </summary>
    public enum FeatureId
    {
        // Free tier
        FileGuard = 1,
        /// <summary>
        /// Identifiers are explicit and grouped in numeric bands per tier, leaving gaps for later
        /// features; keep existing numbers stable and add new ones inside the band of their group.
        /// </summary>
        ProcessGuard = 2,
        AmsiGuard = 3,
        VdbAutoUpdate = 4,
        OnDemandScan = 5,
        QuarantineVault = 6,

        // AV tier
        UsbGuard = 20,
        BootScan = 21,
        ScanCache = 22,
        WeeklyRootSweep = 23,
        HardenWizard = 24,

        // Ransom Guard ailesi
        RansomGuardBehavior = 40,
        RansomGuardProHunt = 41,
        RansomRollback = 42,

        // Internet Security
        Firewall = 60,
        WebProtection = 61,
        AntiPhishing = 63,
        NetworkInspector = 64,

        // Overlay
        RansomAlertWindow = 65,
        IpReputation = 66,
        WebProtectionFull = 67,

        // Total Security
        WSL2Vault = 80,
        ParentalControls = 81,
        CloudBackup = 82,
        PasswordManager = 83,
        VPN = 84,
        Optimizer = 85,
        AntiTheft = 86,
        ProfileBackup = 87,

        // System Guard
        SystemGuard = 90,
        SysGuardDeepFileInspect = 91,
        SysGuardForceUnlock = 92,
        SysGuardPersistence = 94,
        SysGuardRootkit = 96,
        SysGuardDriverGuard = 97,

        // Threat Intel — Pro+
        ThreatIntel = 110,
    }
}

// ============================================================
// FILE: libs/Engine.Abstractions/Verdict.cs
// ============================================================
namespace BrateLin.Engine
{
    /// <summary>
    /// Tek bir tarama sonucunun evrensel kanonik gösterimi.
    /// </summary>
    public enum ScanVerdict
    {
        /// <summary>
        /// Explicit values keep the numeric meaning of each verdict fixed if members are added or
        /// reordered.
        /// </summary>
        Clean = 0,
        Infected = 1,
        Error = 2,
        Fatal = 3,
    }
}
