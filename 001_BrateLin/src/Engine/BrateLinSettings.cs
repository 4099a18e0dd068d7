/*
 * Holds every persisted option as one JSON document under the machine-wide application data
 * folder, and turns those options into scan-engine JSON and path decisions. Load reads and
 * deserializes the file, runs Migrate to bring older or partial files up to CurrentVersion, and
 * saves the result back only when the version was bumped. Save writes through a temporary file and
 * a replace, and both Load and Save serialize on the process-wide _io lock. Mutate wraps Load, a
 * caller's change and Save inside a named cross-process mutex, so other processes that use Mutate
 * do not interleave their edits. The remaining members read the loaded values to build scan
 * configs, test extensions and manage the exclusion list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BrateLin.Engine
{
    /// <summary>
    /// Opt-in contract: only properties marked DataMember go into the JSON, and on deserialization
    /// the serializer does not run the constructor, so any member absent from the file keeps its
    /// type default (false, 0 or null) until Migrate repairs it.
    /// </summary>
    [DataContract]
    public sealed class BrateLinSettings
    {
        /// <summary>
        /// Target schema version; Migrate raises any lower stored Version to this value, and a
        /// fresh instance starts at it so none of the upgrade steps apply to new settings.
        /// </summary>
        private const int CurrentVersion = 66;

        /// <summary>
        /// Name is the JSON key written to disk and Order sets where the member is emitted (sorted
        /// by Order, then by name), so renaming a key orphans the value already stored under the
        /// old key.
        /// </summary>
        [DataMember(Name = "realtime_enabled", Order = 0)] public bool RealtimeEnabled { get; set; }
        [DataMember(Name = "watch_folders", Order = 1)] public List<string> WatchFolders { get; set; }
        /// <summary>
        /// Entries are matched by IsExcluded either as exact paths or as folder prefixes,
        /// case-insensitively.
        /// </summary>
        [DataMember(Name = "exclusions", Order = 2)] public List<string> Exclusions { get; set; }
        [DataMember(Name = "rt_scan_mode", Order = 3)] public string RealtimeScanMode { get; set; }
        /// <summary>
        /// Compared by ExtensionAllowed against a lowercased extension without its dot, so entries
        /// must be lowercase and dot-free to match.
        /// </summary>
        [DataMember(Name = "rt_extensions", Order = 4)] public List<string> RealtimeExtensions { get; set; }
        [DataMember(Name = "rt_archives", Order = 5)] public bool RealtimeScanArchives { get; set; }
        [DataMember(Name = "rt_max_mb", Order = 6)] public int RealtimeMaxMB { get; set; }
        [DataMember(Name = "rt_network", Order = 7)] public bool RealtimeScanNetwork { get; set; }
        /// <summary>
        /// No DataMember, so this value is never written or read; after a load it is false until
        /// Migrate or code sets it.
        /// </summary>
        public bool RealtimeUsnLocal { get; set; }
        /// <summary>
        /// Also not serialized; it exists only in memory and resets to false on every load.
        /// </summary>
        public bool FullScanUseMft { get; set; }
        [DataMember(Name = "od_archives", Order = 8)] public bool OnDemandScanArchives { get; set; }
        [DataMember(Name = "od_max_mb", Order = 9)] public int OnDemandMaxMB { get; set; }
        [DataMember(Name = "rescue_archives", Order = 269)] public bool RescueScanArchives { get; set; }
        [DataMember(Name = "rescue_max_mb", Order = 270)] public int RescueMaxMB { get; set; }
        [DataMember(Name = "rescue_extract_mb", Order = 271)] public int RescueExtractMB { get; set; }
        [DataMember(Name = "rescue_intensity", Order = 272)] public string RescueIntensity { get; set; }
        [DataMember(Name = "rescue_targets", Order = 273)] public string RescueTargets { get; set; }
        [DataMember(Name = "webprotect_enabled", Order = 274)] public bool WebProtectEnabled { get; set; }
        [DataMember(Name = "ipreputation_enabled", Order = 275)] public bool IpReputationEnabled { get; set; }
        [DataMember(Name = "ipreputation_strict", Order = 276)] public bool IpReputationStrict { get; set; }
        [DataMember(Name = "ipreputation_enforce_cloud", Order = 277)] public bool IpReputationEnforceCloud { get; set; }
        [DataMember(Name = "adware_scan", Order = 11)] public bool AdwareScan { get; set; }
        [DataMember(Name = "eng_exe32", Order = 12)] public bool EngineExe32 { get; set; }
        [DataMember(Name = "eng_exe64", Order = 13)] public bool EngineExe64 { get; set; }
        [DataMember(Name = "eng_js", Order = 14)] public bool EngineJs { get; set; }
        [DataMember(Name = "eng_dotnet", Order = 15)] public bool EngineDotNet { get; set; }
        [DataMember(Name = "eng_pcode", Order = 16)] public bool EnginePcode { get; set; }
        [DataMember(Name = "eng_boot", Order = 17)] public bool EngineBoot { get; set; }
        [DataMember(Name = "eng_dotnet_unpack", Order = 22)] public bool EngineDotNetUnpack { get; set; }
        [DataMember(Name = "ps_mz_suspicious", Order = 23)] public bool PsBareExeSuspicious { get; set; }
        [DataMember(Name = "ps_enc_archive_bad", Order = 24)] public bool PsEncArchiveBad { get; set; }
        [DataMember(Name = "ps_enc_archive_badname", Order = 25)] public bool PsEncArchiveBadName { get; set; }
        [DataMember(Name = "ps_damaged_mz", Order = 26)] public bool PsDamagedExe { get; set; }
        [DataMember(Name = "ps_autoopen_macros", Order = 27)] public bool PsAutoOpenMacros { get; set; }
        [DataMember(Name = "ps_enc_doc_bad", Order = 28)] public bool PsEncDocBad { get; set; }
        [DataMember(Name = "ps_mail_item", Order = 29)] public bool PsMailItem { get; set; }
        [DataMember(Name = "rt_action", Order = 30)] public string RealtimeAction { get; set; }
        [DataMember(Name = "od_action", Order = 31)] public string OnDemandAction { get; set; }
        [DataMember(Name = "od_adware_scan", Order = 40)] public bool OdAdwareScan { get; set; }
        [DataMember(Name = "od_eng_exe32", Order = 41)] public bool OdEngineExe32 { get; set; }
        [DataMember(Name = "od_eng_exe64", Order = 42)] public bool OdEngineExe64 { get; set; }
        [DataMember(Name = "od_eng_js", Order = 43)] public bool OdEngineJs { get; set; }
        [DataMember(Name = "od_eng_dotnet", Order = 44)] public bool OdEngineDotNet { get; set; }
        [DataMember(Name = "od_eng_pcode", Order = 45)] public bool OdEnginePcode { get; set; }
        [DataMember(Name = "od_eng_boot", Order = 46)] public bool OdEngineBoot { get; set; }
        [DataMember(Name = "od_eng_dotnet_unpack", Order = 47)] public bool OdEngineDotNetUnpack { get; set; }
        /// <summary>
        /// Seconds; BuildScanConfig omits the key entirely when this is 0 or less.
        /// </summary>
        [DataMember(Name = "od_stream_timeout", Order = 48)] public int OdStreamTimeoutSec { get; set; }
        /// <summary>
        /// A value of 0 (the default) leaves global_timeout out of the on-demand config.
        /// </summary>
        [DataMember(Name = "od_global_timeout", Order = 49)] public int OdGlobalTimeoutSec { get; set; }
        /// <summary>
        /// Megabytes; converted to bytes in BuildScanConfig and omitted when 0 or less.
        /// </summary>
        [DataMember(Name = "od_extract_cap_mb", Order = 50)] public int OdMaxExtractMB { get; set; }
        [DataMember(Name = "od_low_memory", Order = 51)] public bool OdLowMemoryMode { get; set; }
        [DataMember(Name = "od_ps_mz_suspicious", Order = 52)] public bool OdPsBareExeSuspicious { get; set; }
        [DataMember(Name = "od_ps_enc_archive_bad", Order = 53)] public bool OdPsEncArchiveBad { get; set; }
        [DataMember(Name = "od_ps_enc_archive_badname", Order = 54)] public bool OdPsEncArchiveBadName { get; set; }
        [DataMember(Name = "od_ps_damaged_mz", Order = 55)] public bool OdPsDamagedExe { get; set; }
        [DataMember(Name = "od_ps_autoopen_macros", Order = 56)] public bool OdPsAutoOpenMacros { get; set; }
        [DataMember(Name = "od_ps_enc_doc_bad", Order = 57)] public bool OdPsEncDocBad { get; set; }
        [DataMember(Name = "od_ps_mail_item", Order = 58)] public bool OdPsMailItem { get; set; }
        [DataMember(Name = "trust_publishers", Order = 59)] public bool TrustPublishers { get; set; }
        [DataMember(Name = "added_publishers", Order = 60)] public List<string> AddedPublishers { get; set; }
        [DataMember(Name = "disabled_publishers", Order = 61)] public List<string> DisabledPublishers { get; set; }
        [DataMember(Name = "whitelist_sha256", Order = 322)] public List<string> WhitelistSha256 { get; set; }
        [DataMember(Name = "whitelist_thumbprints", Order = 323)] public List<string> WhitelistThumbprints { get; set; }
        [DataMember(Name = "amsi_enabled", Order = 62)] public bool AmsiEnabled { get; set; }
        [DataMember(Name = "amsi_mode", Order = 63)] public string AmsiMode { get; set; }
        [DataMember(Name = "amsi_host_powershell", Order = 64)] public bool AmsiHostPowerShell { get; set; }
        [DataMember(Name = "amsi_host_wsh", Order = 65)] public bool AmsiHostWsh { get; set; }
        [DataMember(Name = "amsi_host_office", Order = 66)] public bool AmsiHostOffice { get; set; }
        [DataMember(Name = "amsi_host_other", Order = 67)] public bool AmsiHostOther { get; set; }
        [DataMember(Name = "amsi_max_mb", Order = 68)] public int AmsiMaxMB { get; set; }
        [DataMember(Name = "amsi_script_heuristics", Order = 69)] public bool AmsiScriptHeuristics { get; set; }
        [DataMember(Name = "show_notifications", Order = 70)] public bool ShowNotifications { get; set; }
        [DataMember(Name = "theme", Order = 200)] public string Theme { get; set; }
        [DataMember(Name = "weekly_sweep", Order = 210)] public bool WeeklyRootSweepEnabled { get; set; }
        [DataMember(Name = "scan_cache_enabled", Order = 211)] public bool ScanCacheEnabled { get; set; }
        [DataMember(Name = "usb_protection_enabled", Order = 220)] public bool UsbProtectionEnabled { get; set; }
        [DataMember(Name = "usb_vaccine_enabled", Order = 221)] public bool UsbVaccineEnabled { get; set; }
        [DataMember(Name = "usb_unhide_enabled", Order = 222)] public bool UsbUnhideEnabled { get; set; }
        [DataMember(Name = "usb_root_launcher_enabled", Order = 223)] public bool UsbRootLauncherEnabled { get; set; }
        [DataMember(Name = "usb_lnk_analyzer_enabled", Order = 224)] public bool UsbLnkAnalyzerEnabled { get; set; }
        [DataMember(Name = "usb_auto_scan_on_insertion", Order = 225)] public bool UsbAutoScanOnInsertion { get; set; }
        [DataMember(Name = "usb_remediation_enabled", Order = 226)] public bool UsbRemediationEnabled { get; set; }
        [DataMember(Name = "usb_dlp_enabled", Order = 227)] public bool UsbDlpEnabled { get; set; }
        [DataMember(Name = "usb_dlp_super_lock", Order = 228)] public bool UsbDlpSuperLock { get; set; }
        [DataMember(Name = "usb_dlp_default_mode", Order = 229)] public string UsbDlpDefaultMode { get; set; }
        [DataMember(Name = "usb_dlp_block_execute", Order = 231)] public bool UsbDlpBlockExecute { get; set; }
        [DataMember(Name = "usb_dlp_block_autorun", Order = 232)] public bool UsbDlpBlockAutorun { get; set; }
        [DataMember(Name = "usb_dlp_require_password", Order = 233)] public bool UsbDlpRequirePassword { get; set; }
        [DataMember(Name = "usb_dlp_device_policy", Order = 234)] public List<string> UsbDlpDevicePolicy { get; set; }
        [DataMember(Name = "usb_insert_behavior", Order = 320)] public string UsbInsertBehavior { get; set; }
        [DataMember(Name = "usb_max_mb", Order = 321)] public int UsbMaxMB { get; set; }
        [DataMember(Name = "remed_master", Order = 230)] public bool RemediationEnabled { get; set; }
        [DataMember(Name = "remed_kill_rt", Order = 231)] public bool RemediateKillProcRt { get; set; }
        [DataMember(Name = "remed_kill_od", Order = 232)] public bool RemediateKillProcOd { get; set; }
        [DataMember(Name = "remed_pers_rt", Order = 233)] public bool RemediatePersistenceRt { get; set; }
        [DataMember(Name = "remed_pers_od", Order = 234)] public bool RemediatePersistenceOd { get; set; }
        [DataMember(Name = "remed_hosts_rt", Order = 235)] public bool RemediateHostsRt { get; set; }
        [DataMember(Name = "remed_hosts_od", Order = 236)] public bool RemediateHostsOd { get; set; }
        [DataMember(Name = "remed_browser_rt", Order = 237)] public bool RemediateBrowserRt { get; set; }
        [DataMember(Name = "remed_browser_od", Order = 238)] public bool RemediateBrowserOd { get; set; }
        [DataMember(Name = "remed_bad_rt", Order = 239)] public bool RemediateBadAutostartRt { get; set; }
        [DataMember(Name = "remed_bad_od", Order = 240)] public bool RemediateBadAutostartOd { get; set; }
        [DataMember(Name = "remed_reboot_rt", Order = 241)] public bool RemediateRebootRt { get; set; }
        [DataMember(Name = "remed_reboot_od", Order = 242)] public bool RemediateRebootOd { get; set; }
        [DataMember(Name = "remed_excl_rt", Order = 243)] public bool RemediateExclusionsRt { get; set; }
        [DataMember(Name = "remed_excl_od", Order = 244)] public bool RemediateExclusionsOd { get; set; }
        [DataMember(Name = "kill_running_malware", Order = 71)] public bool KillRunningMalware { get; set; }
        [DataMember(Name = "remove_persistent_at_reboot", Order = 72)] public bool RemovePersistentAtReboot { get; set; }
        [DataMember(Name = "process_guard", Order = 73)] public bool ProcessGuard { get; set; }
        [DataMember(Name = "scan_process_memory", Order = 74)] public bool ScanProcessMemory { get; set; }
        [DataMember(Name = "scan_modules", Order = 75)] public bool ScanModules { get; set; }
        /// <summary>
        /// Realtime counterpart of OdStreamTimeoutSec, selected when BuildScanConfig is called with
        /// realtime true.
        /// </summary>
        [DataMember(Name = "stream_timeout", Order = 18)] public int StreamTimeoutSec { get; set; }
        [DataMember(Name = "global_timeout", Order = 19)] public int GlobalTimeoutSec { get; set; }
        /// <summary>
        /// Realtime extraction cap in megabytes; older files are clamped to 200 by the version 18
        /// migration.
        /// </summary>
        [DataMember(Name = "extract_cap_mb", Order = 20)] public int MaxExtractMB { get; set; }
        [DataMember(Name = "low_memory", Order = 21)] public bool LowMemoryMode { get; set; }
        [DataMember(Name = "vdb_auto_update", Order = 22)] public bool VdbAutoUpdate { get; set; }
        [DataMember(Name = "vdb_update_hours", Order = 23)] public int VdbUpdateHours { get; set; }
        [DataMember(Name = "vdb_boot_delay_minutes", Order = 280)] public int VdbBootDelayMinutes { get; set; }
        [DataMember(Name = "log_retention_days", Order = 281)] public int LogRetentionDays { get; set; }
        [DataMember(Name = "quarantine_retention_days", Order = 282)] public int QuarantineRetentionDays { get; set; }
        [DataMember(Name = "vdb_sources", Order = 283)] public List<string> VdbSources { get; set; }
        [DataMember(Name = "upgrade_url", Order = 284)] public string UpgradeUrl { get; set; }
        [DataMember(Name = "edr_enabled", Order = 285)] public bool EdrEnabled { get; set; }
        [DataMember(Name = "edr_console_url", Order = 286)] public string EdrConsoleUrl { get; set; }
        [DataMember(Name = "edr_license", Order = 287)] public string EdrLicense { get; set; }
        [DataMember(Name = "ui_admin_password", Order = 288)] public string UiAdminPassword { get; set; }
        [DataMember(Name = "web_category_filter_enabled", Order = 288)] public bool WebCategoryFilterEnabled { get; set; }
        [DataMember(Name = "web_blocked_categories", Order = 289)] public string WebBlockedCategories { get; set; }
        /// <summary>
        /// Stored as a string rather than a DateTime; the version 25 migration resets all three of
        /// these to an empty string.
        /// </summary>
        [DataMember(Name = "file_guard_disabled_at", Order = 24)] public string FileGuardDisabledAtIso { get; set; }
        [DataMember(Name = "process_guard_disabled_at", Order = 25)] public string ProcessGuardDisabledAtIso { get; set; }
        [DataMember(Name = "script_guard_disabled_at", Order = 26)] public string ScriptGuardDisabledAtIso { get; set; }
        /// <summary>
        /// Read by OdShouldScanExtension: "thorough" scans everything, "custom" uses OdIncludeExts,
        /// and any other value uses SmartModeExtensions.
        /// </summary>
        [DataMember(Name = "od_scan_mode", Order = 27)] public string OdScanMode { get; set; }
        /// <summary>
        /// Only consulted when OdScanMode is "custom"; an empty or null list makes every file
        /// eligible.
        /// </summary>
        [DataMember(Name = "od_include_exts", Order = 28)] public List<string> OdIncludeExts { get; set; }
        [DataMember(Name = "cure_engine_enabled", Order = 212)] public bool CureEngineEnabled { get; set; }
        [DataMember(Name = "auto_cure", Order = 213)] public bool AutoCure { get; set; }
        /// <summary>
        /// Written with the rest of the file and compared by Load before and after Migrate to
        /// decide whether a save is needed; a file without this key reads as 0, so every migration
        /// step runs for it.
        /// </summary>
        [DataMember(Name = "version", Order = 10)] public int Version { get; set; }
        [DataMember(Name = "ransom_guard_enabled", Order = 76)] public bool RansomGuardEnabled { get; set; }
        /// <summary>
        /// Not serialized, and Migrate sets it to true on every load regardless of the stored
        /// version.
        /// </summary>
        public bool RansomGuardV2 { get; set; }
        [DataMember(Name = "ransom_guard_sensitivity", Order = 77)] public string RansomGuardSensitivity { get; set; }
        [DataMember(Name = "ransom_guard_mode", Order = 78)] public string RansomGuardMode { get; set; }
        [DataMember(Name = "ransom_vault_enabled", Order = 260)] public bool RansomVaultEnabled { get; set; }
        [DataMember(Name = "ransom_vault_interval_hours", Order = 261)] public int RansomVaultIntervalHours { get; set; }
        [DataMember(Name = "ransom_vault_time", Order = 289)] public string RansomVaultTime { get; set; }
        [DataMember(Name = "ransom_vault_day", Order = 290)] public int RansomVaultDay { get; set; }
        [DataMember(Name = "ransom_vault_use_vss", Order = 262)] public bool RansomVaultUseVss { get; set; }
        [DataMember(Name = "ransom_vault_use_vhdx", Order = 263)] public bool RansomVaultUseVhdx { get; set; }
        [DataMember(Name = "ransom_vault_quota_gb", Order = 264)] public int RansomVaultQuotaGB { get; set; }
        [DataMember(Name = "ransom_vault_encrypt", Order = 265)] public bool RansomVaultEncrypt { get; set; }
        [DataMember(Name = "ransom_vault_categories", Order = 266)] public string RansomVaultCategories { get; set; }
        [DataMember(Name = "ransom_vault_custom_paths", Order = 267)] public string RansomVaultCustomPaths { get; set; }
        [DataMember(Name = "ransom_vault_custom_ext", Order = 268)] public string RansomVaultCustomExt { get; set; }
        [DataMember(Name = "ransom_vault_all_drives", Order = 269)] public bool RansomVaultAllDrives { get; set; }
        [DataMember(Name = "ransom_vault_location", Order = 291)] public string RansomVaultLocation { get; set; }
        [DataMember(Name = "ransom_vault_exclude_paths", Order = 292)] public string RansomVaultExcludePaths { get; set; }
        [DataMember(Name = "ransom_vault_max_file_mb", Order = 293)] public int RansomVaultMaxFileMB { get; set; }
        [DataMember(Name = "bmig_auto_enabled", Order = 300)] public bool BmigAutoEnabled { get; set; }
        [DataMember(Name = "bmig_auto_dest", Order = 301)] public string BmigAutoDest { get; set; }
        [DataMember(Name = "bmig_auto_interval_hours", Order = 302)] public int BmigAutoIntervalHours { get; set; }
        [DataMember(Name = "bmig_auto_time", Order = 303)] public string BmigAutoTime { get; set; }
        [DataMember(Name = "bmig_auto_day", Order = 304)] public int BmigAutoDay { get; set; }
        [DataMember(Name = "bmig_auto_encrypt", Order = 305)] public bool BmigAutoEncrypt { get; set; }
        [DataMember(Name = "bmig_auto_protect", Order = 306)] public bool BmigAutoProtect { get; set; }
        [DataMember(Name = "bmig_auto_appdata", Order = 307)] public bool BmigAutoAppData { get; set; }
        [DataMember(Name = "bmig_max_file_mb", Order = 308)] public int BmigMaxFileMB { get; set; }
        [DataMember(Name = "kill_malicious_process", Order = 290)] public bool KillMaliciousProcess { get; set; }
        [DataMember(Name = "sg_enabled", Order = 245)] public bool SysGuardEnabled { get; set; }
        [DataMember(Name = "sg_deep_file", Order = 246)] public bool SysGuardDeepFile { get; set; }
        [DataMember(Name = "sg_force_unlock", Order = 247)] public bool SysGuardForceUnlock { get; set; }
        [DataMember(Name = "sg_persistence", Order = 249)] public bool SysGuardPersistence { get; set; }
        [DataMember(Name = "sg_rootkit", Order = 251)] public bool SysGuardRootkit { get; set; }
        [DataMember(Name = "sg_driver_guard", Order = 252)] public bool SysGuardDriverGuard { get; set; }
        [DataMember(Name = "startup_notify_new", Order = 253)] public bool StartupNotifyNew { get; set; }
        [DataMember(Name = "startup_scan_targets", Order = 254)] public bool StartupScanTargets { get; set; }
        [DataMember(Name = "startup_trusted", Order = 255)] public List<string> StartupTrusted { get; set; }
        [DataMember(Name = "regdb_scan", Order = 256)] public bool RegDbScanEnabled { get; set; }
        [DataMember(Name = "regdb_realtime", Order = 257)] public bool RegDbRealtimeEnabled { get; set; }
        [DataMember(Name = "autorun_heur", Order = 258)] public bool SuspiciousAutostartScanEnabled { get; set; }
        [DataMember(Name = "appservice_policy_enabled", Order = 310)] public bool AppServicePolicyEnabled { get; set; }
        [DataMember(Name = "appservice_policy_services", Order = 311)] public List<string> AppServicePolicyServices { get; set; }
        [DataMember(Name = "appservice_local_enabled", Order = 312)] public bool AppServiceLocalEnabled { get; set; }
        [DataMember(Name = "appservice_local_block_services", Order = 313)] public List<string> AppServiceLocalBlockServices { get; set; }
        [DataMember(Name = "appservice_local_block_domains", Order = 314)] public List<string> AppServiceLocalBlockDomains { get; set; }
        [DataMember(Name = "appservice_local_allow_services", Order = 315)] public List<string> AppServiceLocalAllowServices { get; set; }
        [DataMember(Name = "appservice_local_allow_domains", Order = 316)] public List<string> AppServiceLocalAllowDomains { get; set; }

        /// <summary>
        /// Case-insensitive, with only "audit" kept: "Audit" gives "audit", while null, empty or
        /// any other text gives "enforce".
        /// </summary>
        public static string NormalizeAmsiMode(string m)
        {
            m = (m ?? "").ToLowerInvariant();
            return (m == "audit") ? "audit" : "enforce";
        }

        /// <summary>
        /// Checks for amsi.dll in the system directory on each access, with no caching; any
        /// exception from the folder lookup or the existence check is reported as unavailable.
        /// </summary>
        public static bool AmsiAvailable
        {
            get
            {
                try { return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "amsi.dll")); }
                catch { return false; }
            }
        }

        /// <summary>
        /// Lowercases the input and keeps it only if it appears in ThreatActions: "Delete" becomes
        /// "delete", while null or "remove" falls back to "quarantine".
        /// </summary>
        public static string NormalizeAction(string a)
        {
            a = (a ?? "").ToLowerInvariant();
            return (Array.IndexOf(ThreatActions, a) < 0) ? "quarantine" : a;
        }

        /// <summary>
        /// Same pattern over UsbInsertBehaviors: "FULL" becomes "full", and null or an unknown
        /// value falls back to "quick".
        /// </summary>
        public static string NormalizeInsertBehavior(string b)
        {
            b = (b ?? "").ToLowerInvariant();
            return (Array.IndexOf(UsbInsertBehaviors, b) < 0) ? "quick" : b;
        }

        /// <summary>
        /// Defaults for a brand-new settings object only; deserialized instances bypass this
        /// constructor, which is why Migrate repeats many of these values for older files.
        /// </summary>
        public BrateLinSettings()
        {
            RealtimeEnabled = true;
            WatchFolders = new List<string>();
            Exclusions = new List<string>();
            RealtimeScanMode = "recommended";
            // Copies the static array into a new list so edits to the instance list never change
            // DefaultExtensions.
            RealtimeExtensions = new List<string>(DefaultExtensions);
            RealtimeScanArchives = false;
            RealtimeMaxMB = 150;
            RealtimeScanNetwork = false;
            RealtimeUsnLocal = false;
            FullScanUseMft = false;
            ScanCacheEnabled = true;
            WeeklyRootSweepEnabled = true;
            UsbProtectionEnabled = true;
            UsbVaccineEnabled = true;
            UsbUnhideEnabled = true;
            UsbRootLauncherEnabled = true;
            UsbLnkAnalyzerEnabled = true;
            UsbAutoScanOnInsertion = true;
            UsbRemediationEnabled = true;
            UsbInsertBehavior = "quick";
            UsbMaxMB = 150;
            UsbDlpEnabled = false;
            UsbDlpSuperLock = false;
            UsbDlpDefaultMode = "allow";
            UsbDlpBlockExecute = false;
            UsbDlpBlockAutorun = true;
            UsbDlpRequirePassword = false;
            UsbDlpDevicePolicy = new List<string>();
            RemediationEnabled = true;
            // Chained assignment sets the realtime and on-demand flag of each remediation pair to
            // the same value.
            RemediateKillProcRt = RemediateKillProcOd = true;
            RemediatePersistenceRt = RemediatePersistenceOd = true;
            RemediateHostsRt = RemediateHostsOd = true;
            RemediateBrowserRt = RemediateBrowserOd = true;
            RemediateBadAutostartRt = RemediateBadAutostartOd = true;
            RemediateRebootRt = RemediateRebootOd = true;
            RemediateExclusionsRt = RemediateExclusionsOd = true;
            OnDemandScanArchives = false;
            OnDemandMaxMB = 200;
            RescueScanArchives = true;
            RescueMaxMB = 1024;
            RescueExtractMB = 1024;
            RescueIntensity = "thorough";
            RescueTargets = "process,memory,registry,drivers,files";
            WebProtectEnabled = true;
            IpReputationEnabled = true;
            IpReputationStrict = false;
            IpReputationEnforceCloud = true;
            AdwareScan = true;
            EngineExe32 = true;
            EngineExe64 = true;
            EngineJs = true;
            EngineDotNet = true;
            EnginePcode = true;
            EngineBoot = true;
            EngineDotNetUnpack = true;
            // Realtime engine limits: a 60 s stream timeout, no global timeout (0 is omitted from
            // the built config) and a 200 MB extraction cap.
            StreamTimeoutSec = 60;
            GlobalTimeoutSec = 0;
            MaxExtractMB = 200;
            LowMemoryMode = true;
            PsBareExeSuspicious = false;
            PsEncArchiveBad = false;
            PsEncArchiveBadName = false;
            PsDamagedExe = false;
            PsAutoOpenMacros = false;
            PsEncDocBad = false;
            PsMailItem = false;
            // Both actions are values from ThreatActions, so NormalizeAction leaves them unchanged
            // on the next load.
            RealtimeAction = "quarantine";
            OnDemandAction = "quarantine";
            OdAdwareScan = true;
            OdEngineExe32 = true;
            OdEngineExe64 = true;
            OdEngineJs = true;
            OdEngineDotNet = true;
            OdEnginePcode = true;
            OdEngineBoot = true;
            OdEngineDotNetUnpack = true;
            // On-demand runs get a longer stream timeout than realtime (120 s against 60 s) and do
            // not use low-memory mode.
            OdStreamTimeoutSec = 120;
            OdGlobalTimeoutSec = 0;
            OdMaxExtractMB = 200;
            OdLowMemoryMode = false;
            OdPsBareExeSuspicious = false;
            OdPsEncArchiveBad = false;
            OdPsEncArchiveBadName = false;
            OdPsDamagedExe = false;
            OdPsAutoOpenMacros = false;
            OdPsEncDocBad = false;
            OdPsMailItem = false;
            TrustPublishers = true;
            AddedPublishers = new List<string>();
            DisabledPublishers = new List<string>();
            WhitelistSha256 = new List<string>();
            WhitelistThumbprints = new List<string>();
            AmsiEnabled = true;
            AmsiMode = "enforce";
            AmsiHostPowerShell = true;
            AmsiHostWsh = true;
            AmsiHostOffice = true;
            AmsiHostOther = false;
            AmsiMaxMB = 4;
            AmsiScriptHeuristics = false;
            ShowNotifications = true;
            KillRunningMalware = true;
            RemovePersistentAtReboot = true;
            ProcessGuard = true;
            ScanProcessMemory = true;
            ScanModules = false;
            RansomGuardEnabled = true;
            RansomGuardV2 = true;
            RansomGuardSensitivity = "med";
            RansomGuardMode = "behavior";
            VdbAutoUpdate = true;
            VdbUpdateHours = 1;
            VdbBootDelayMinutes = 60;
            LogRetentionDays = 30;
            QuarantineRetentionDays = 30;
            VdbSources = new List<string>();
            UpgradeUrl = "";
            EdrEnabled = false;
            EdrConsoleUrl = "";
            EdrLicense = "";
            UiAdminPassword = "admin";
            RansomVaultEnabled = true;
            RansomVaultAllDrives = true;
            KillMaliciousProcess = true;
            WebCategoryFilterEnabled = false;
            WebBlockedCategories = "1,3,6,11,18,22,39,41,47,48,49,50,53,55,57,60,62,63,64,65";
            SysGuardEnabled = true;
            SysGuardDeepFile = false;
            SysGuardForceUnlock = true;
            SysGuardPersistence = true;
            SysGuardRootkit = true;
            SysGuardDriverGuard = true;
            StartupNotifyNew = true;
            StartupScanTargets = true;
            if (StartupTrusted == null) StartupTrusted = new List<string>();
            RegDbScanEnabled = true;
            RegDbRealtimeEnabled = true;
            SuspiciousAutostartScanEnabled = true;
            CureEngineEnabled = false;
            AutoCure = false;
            RansomVaultIntervalHours = 24;
            RansomVaultTime = "13:30";
            RansomVaultDay = 0;
            BmigAutoEnabled = false;
            BmigAutoDest = "";
            BmigAutoIntervalHours = 24;
            BmigAutoTime = "13:30";
            BmigAutoDay = 0;
            BmigAutoEncrypt = false;
            BmigAutoProtect = false;
            BmigAutoAppData = false;
            BmigMaxFileMB = 1024;
            RansomVaultUseVss = true;
            RansomVaultUseVhdx = false;
            RansomVaultQuotaGB = 20;
            RansomVaultLocation = "";
            RansomVaultExcludePaths = "";
            RansomVaultMaxFileMB = 1024;
            RansomVaultEncrypt = false;
            if (string.IsNullOrEmpty(RansomVaultCategories))
                RansomVaultCategories = "Financial,Documents,Email,Artwork";
            AppServicePolicyEnabled = false;
            AppServiceLocalEnabled = true;
            AppServicePolicyServices = new List<string>();
            AppServiceLocalBlockServices = new List<string>();
            AppServiceLocalBlockDomains = new List<string>();
            AppServiceLocalAllowServices = new List<string>();
            AppServiceLocalAllowDomains = new List<string>();
            // Marks fresh settings as current, so a later Load of a file saved from this object
            // runs none of the version-gated steps.
            Version = CurrentVersion;
        }

        /// <summary>
        /// Upgrades a deserialized instance in place: it first fills null collections, then applies
        /// each version-gated step whose threshold exceeds the stored Version, then repairs values
        /// for every version, and finally bumps Version and normalizes enumerated strings. The
        /// gates test the original Version throughout, because Version is only raised near the end,
        /// so an old file passes through every later step too.
        /// </summary>
        private void Migrate()
        {
            // Collections absent from the JSON arrive as null because no constructor ran;
            // replacing them here keeps IsExcluded, AddExclusion and the publisher lists from
            // hitting null.
            WatchFolders = WatchFolders ?? new List<string>();
            Exclusions = Exclusions ?? new List<string>();
            AddedPublishers = AddedPublishers ?? new List<string>();
            DisabledPublishers = DisabledPublishers ?? new List<string>();
            WhitelistSha256 = WhitelistSha256 ?? new List<string>();
            WhitelistThumbprints = WhitelistThumbprints ?? new List<string>();
            VdbSources = VdbSources ?? new List<string>();
            if (UpgradeUrl == null) UpgradeUrl = "";
            // When the file lacks the newer string setting, it is derived from the older boolean:
            // auto-scan on gives "quick", off gives "off".
            if (string.IsNullOrEmpty(UsbInsertBehavior))
                UsbInsertBehavior = UsbAutoScanOnInsertion ? "quick" : "off";
            // Only negative sizes are reset here; a 0 is left for the version 65 step, which also
            // treats 0 as unset.
            if (UsbMaxMB < 0) UsbMaxMB = 150;
            // Files older than version 2 get the realtime scope reset to the same values the
            // constructor uses, except on-demand archives start true here and are turned off again
            // by the version 16 step.
            if (Version < 2)
            {
                RealtimeScanMode = "recommended";
                RealtimeExtensions = new List<string>(DefaultExtensions);
                RealtimeScanArchives = false;
                RealtimeMaxMB = 150;
                RealtimeScanNetwork = false;
                OnDemandScanArchives = true;
                OnDemandMaxMB = 200;
            }
            // Sets MaxExtractMB to 2048, but later steps shrink it for the same file: the version
            // 14 step turns 2048 into 512 and the version 18 step clamps it to 200, so a version 1
            // file ends at 200.
            if (Version < 3)
            {
                AdwareScan = EngineExe32 = EngineExe64 = EngineJs = EngineDotNet
                    = EnginePcode = EngineBoot = EngineDotNetUnpack = true;
                StreamTimeoutSec = 60;
                GlobalTimeoutSec = 0;
                MaxExtractMB = 2048;
                LowMemoryMode = false;
                PsBareExeSuspicious = false;
                PsEncArchiveBad = false;
                PsEncArchiveBadName = false;
                // These pseudo-signature values do not survive for files this old, because the
                // version 5 step below clears all of them.
                PsDamagedExe = true;
                PsAutoOpenMacros = true;
                PsEncDocBad = true;
                PsMailItem = false;
            }
            if (Version < 4)
            {
                // Both actions start as "ask"; the version 13 step later moves only the realtime
                // action to "quarantine", so an old file keeps "ask" for on-demand, which
                // NormalizeAction accepts.
                RealtimeAction = "ask";
                OnDemandAction = "ask";
                OdAdwareScan = OdEngineExe32 = OdEngineExe64 = OdEngineJs
                    = OdEngineDotNet = OdEnginePcode = OdEngineBoot
                    = OdEngineDotNetUnpack = true;
                OdStreamTimeoutSec = 120;
                OdGlobalTimeoutSec = 0;
                // Traced for an old file: 4096 here, 1024 after the version 14 step, then 200
                // after the version 18 clamp.
                OdMaxExtractMB = 4096;
                OdLowMemoryMode = false;
                OdPsBareExeSuspicious = false;
                OdPsEncArchiveBad = false;
                OdPsEncArchiveBadName = false;
                OdPsDamagedExe = true;
                OdPsAutoOpenMacros = true;
                OdPsEncDocBad = true;
                OdPsMailItem = false;
            }
            if (Version < 5)
            {
                // Clears every realtime and on-demand pseudo-signature flag through two chained
                // assignments of the same local false value.
                bool f = false;
                PsBareExeSuspicious = PsEncArchiveBad = PsEncArchiveBadName = PsDamagedExe
                    = PsAutoOpenMacros = PsEncDocBad = PsMailItem = f;
                OdPsBareExeSuspicious = OdPsEncArchiveBad = OdPsEncArchiveBadName
                    = OdPsDamagedExe = OdPsAutoOpenMacros = OdPsEncDocBad = OdPsMailItem = f;
            }
            if (Version < 6)
                TrustPublishers = true;
            if (Version < 7)
            {
                AmsiEnabled = true;
                AmsiMode = "enforce";
                AmsiHostPowerShell = true;
                AmsiHostWsh = true;
                AmsiHostOffice = true;
                AmsiHostOther = false;
                AmsiMaxMB = 4;
                AmsiScriptHeuristics = false;
            }
            if (Version < 8)
                ShowNotifications = true;
            if (Version < 9)
                KillRunningMalware = RemovePersistentAtReboot = true;
            if (Version < 10)
                ProcessGuard = true;
            if (Version < 11)
                ScanProcessMemory = true;
            if (Version < 12)
                ScanModules = true;
            if (Version < 13)
            {
                // Only the realtime action is changed, and only when it is empty or "ask"; a
                // deliberate "delete" or "log" is kept.
                if (string.IsNullOrEmpty(RealtimeAction) || RealtimeAction == "ask")
                    RealtimeAction = "quarantine";
            }
            if (Version < 14)
            {
                // Exact-value checks: only the 2048 and 4096 that the version 3 and 4 steps wrote
                // are lowered, so a user's own value such as 1000 is left for the version 18
                // clamp.
                if (MaxExtractMB == 2048)
                    MaxExtractMB = 512;
                // Low-memory mode is forced on for realtime scanning only; the on-demand flag is
                // untouched.
                if (!LowMemoryMode)
                    LowMemoryMode = true;
                if (OdMaxExtractMB == 4096)
                    OdMaxExtractMB = 1024;
            }
            // Fills only an empty theme, though Load overwrites Theme with "light" after every
            // migration anyway.
            if (Version < 15 && string.IsNullOrEmpty(Theme))
                Theme = "light";
            if (Version < 16 && OnDemandScanArchives)
                OnDemandScanArchives = false;
            if (Version < 17)
            {
                // Drops any realtime extension that appears in _prunedExts_v17 after trimming
                // spaces and a leading dot, case-insensitively, so " .ZIP" and "zip" are both
                // removed; null entries are kept.
                if (RealtimeExtensions != null && RealtimeExtensions.Count > 0)
                    RealtimeExtensions.RemoveAll(delegate (string e)
                    {
                        return e != null && _prunedExts_v17.Contains(
                            e.Trim().TrimStart('.'));
                    });
                // Only the exact value 500 is lowered to 200; any other on-demand size stays.
                if (OnDemandMaxMB == 500)
                    OnDemandMaxMB = 200;
            }
            if (Version < 18)
            {
                // Upper clamp only: values at or below 200, including 0, are kept as they are.
                if (MaxExtractMB > 200) MaxExtractMB = 200;
                if (OdMaxExtractMB > 200) OdMaxExtractMB = 200;
            }
            if (Version < 19)
            {
                ScanCacheEnabled = true;
                WeeklyRootSweepEnabled = true;
            }
            if (Version < 20)
            {
                UsbProtectionEnabled = true;
                UsbVaccineEnabled = true;
                UsbUnhideEnabled = true;
                UsbRootLauncherEnabled = true;
                UsbLnkAnalyzerEnabled = true;
                UsbAutoScanOnInsertion = true;
            }
            if (Version < 21)
                UsbRemediationEnabled = true;
            if (Version < 24)
            {
                VdbAutoUpdate = true;
                // Sets a 6-hour interval, which the version 45 step then changes to 1 for any file
                // that still holds 6, so a version 20 file ends with hourly updates.
                VdbUpdateHours = 6;
            }
            if (Version < 25)
            {
                // Clears all three guard-disabled timestamps to an empty string rather than
                // leaving them null.
                FileGuardDisabledAtIso = ProcessGuardDisabledAtIso =
                    ScriptGuardDisabledAtIso = "";
            }
            if (Version < 26)
            {
                // Keeps an existing on-demand mode but always replaces the include list with a
                // fresh copy of the smart-mode extensions.
                OdScanMode = string.IsNullOrEmpty(OdScanMode) ? "smart" : OdScanMode;
                OdIncludeExts = new List<string>(SmartModeExtensions);
            }
            if (Version < 27)
            {
                // Moves "thorough" to "smart", so upgraded files no longer scan every extension on
                // demand unless the user picks it again.
                if (OdScanMode == "thorough")
                    OdScanMode = "smart";
            }
            if (Version < 28)
            {
                RansomGuardEnabled = true;
                if (string.IsNullOrEmpty(RansomGuardSensitivity))
                    RansomGuardSensitivity = "med";
            }
            if (Version < 29 && string.IsNullOrEmpty(RansomGuardMode))
                RansomGuardMode = "behavior";
            // Repeats the version 28 and 29 work so files at version 28 or 29 also end with the
            // guard on and both strings filled.
            if (Version < 30)
            {
                RansomGuardEnabled = true;
                if (string.IsNullOrEmpty(RansomGuardSensitivity))
                    RansomGuardSensitivity = "med";
                if (string.IsNullOrEmpty(RansomGuardMode))
                    RansomGuardMode = "behavior";
            }
            // Turns every system-guard feature on, and the next step switches deep-file off again
            // for any file below version 33, so a version 31 file ends with SysGuardDeepFile
            // false.
            if (Version < 32)
            {
                SysGuardEnabled = true;
                SysGuardDeepFile = true;
                SysGuardForceUnlock = true;
                SysGuardPersistence = true;
                SysGuardRootkit = true;
                SysGuardDriverGuard = true;
            }
            if (Version < 33)
                SysGuardDeepFile = false;
            // Appears after the version 32 and 33 steps, but it touches only the update fields, so
            // its position does not change the result.
            if (Version < 31)
            {
                // Re-enables auto-update and repairs a non-positive interval; a positive custom
                // interval is kept.
                if (!VdbAutoUpdate)
                    VdbAutoUpdate = true;
                if (VdbUpdateHours <= 0)
                    VdbUpdateHours = 6;
            }
            if (Version < 39)
            {
                if (RansomVaultIntervalHours <= 0)
                    RansomVaultIntervalHours = 24;
                // Forces the snapshot method back to VSS without VHDX, while non-positive interval
                // and quota values and an empty category list get defaults.
                RansomVaultUseVss = true;
                RansomVaultUseVhdx = false;
                if (RansomVaultQuotaGB <= 0)
                    RansomVaultQuotaGB = 20;
                if (string.IsNullOrEmpty(RansomVaultCategories))
                    RansomVaultCategories = "Financial,Documents,Email,Artwork";
            }
            // Derives the split remediation flags from the two older booleans. For example,
            // KillRunningMalware false and RemovePersistentAtReboot true give RemediationEnabled
            // true, both kill flags false and every persistence, hosts, browser, autostart and
            // reboot flag true.
            if (Version < 22)
            {
                RemediationEnabled = KillRunningMalware || RemovePersistentAtReboot;
                RemediateKillProcOd = RemediateKillProcRt = KillRunningMalware;
                bool remPers = RemovePersistentAtReboot;
                RemediatePersistenceOd = RemediatePersistenceRt = remPers;
                RemediateHostsOd = RemediateHostsRt = remPers;
                RemediateBrowserOd = RemediateBrowserRt = remPers;
                RemediateBadAutostartOd = RemediateBadAutostartRt = remPers;
                RemediateRebootOd = RemediateRebootRt = remPers;
            }
            // Must run after the version 22 step, since it copies the persistence flags that step
            // may just have derived.
            if (Version < 23)
            {
                RemediateExclusionsRt = RemediatePersistenceRt;
                RemediateExclusionsOd = RemediatePersistenceOd;
            }
            if (Version < 34)
            {
                StartupNotifyNew = true;
                StartupScanTargets = true;
                // The constructor did not run on load, so a missing trusted-startup list is still
                // null at this point.
                if (StartupTrusted == null) StartupTrusted = new List<string>();
            }
            if (Version < 35)
            {
                RegDbScanEnabled = true;
                RegDbRealtimeEnabled = true;
            }
            if (Version < 36)
                SuspiciousAutostartScanEnabled = true;
            if (Version < 37)
                CureEngineEnabled = false;
            if (Version < 38)
                AutoCure = false;
            // Forces the rescue archive settings and size limits back to their defaults, while
            // intensity and targets are filled only when empty.
            if (Version < 40)
            {
                RescueScanArchives = true;
                RescueMaxMB = 1024;
                RescueExtractMB = 1024;
                if (string.IsNullOrEmpty(RescueIntensity))
                    RescueIntensity = "thorough";
                if (string.IsNullOrEmpty(RescueTargets))
                    RescueTargets = "process,memory,registry,drivers,files";
            }
            if (Version < 41)
                WebProtectEnabled = true;
            if (Version < 42)
            {
                IpReputationEnabled = true;
                IpReputationStrict = false;
            }
            if (Version < 43)
                IpReputationEnforceCloud = true;
            // Fills only a non-positive delay; any positive delay the file already has is kept.
            if (Version < 44 && VdbBootDelayMinutes <= 0)
                VdbBootDelayMinutes = 60;
            // Changes only an interval of exactly 6 hours, which the version 24 or 31 steps may
            // have written, to 1 hour; other intervals stay as they are.
            if (Version < 45 && VdbUpdateHours == 6)
                VdbUpdateHours = 1;
            if (Version < 46)
            {
                // Non-positive retention periods are treated as unset and become 30 days.
                if (LogRetentionDays <= 0) LogRetentionDays = 30;
                if (QuarantineRetentionDays <= 0) QuarantineRetentionDays = 30;
                if (VdbSources == null) VdbSources = new List<string>();
                if (UpgradeUrl == null) UpgradeUrl = "";
            }
            if (Version < 47)
            {
                // EDR is switched off for files below version 47, while null strings become empty
                // so later reads need no null check.
                EdrEnabled = false;
                if (EdrConsoleUrl == null) EdrConsoleUrl = "";
                if (EdrLicense == null) EdrLicense = "";
            }
            if (Version < 48)
            {
                WebCategoryFilterEnabled = false;
                // Blocked categories are filled only when empty, and the filter itself stays off.
                if (string.IsNullOrEmpty(WebBlockedCategories))
                    WebBlockedCategories = "1,3,6,11,18,22,39,41,47,48,49,50,53,55,57,60,62,63,64,65";
            }
            if (Version < 49)
            {
                RansomVaultEnabled = true;
                RansomVaultAllDrives = true;
            }
            if (Version < 50)
                KillMaliciousProcess = true;
            // Fills an empty password for files below version 51; the same fill repeats for every
            // version further down.
            if (Version < 51 && string.IsNullOrEmpty(UiAdminPassword))
                UiAdminPassword = "admin";
            if (Version < 52 && string.IsNullOrWhiteSpace(RansomVaultTime))
                RansomVaultTime = "13:30";
            // Non-positive backup intervals, a blank time and a null destination get defaults.
            if (Version < 53)
            {
                if (BmigAutoIntervalHours <= 0) BmigAutoIntervalHours = 24;
                if (string.IsNullOrWhiteSpace(BmigAutoTime)) BmigAutoTime = "13:30";
                if (BmigAutoDest == null) BmigAutoDest = "";
            }
            if (Version < 54 && BmigMaxFileMB <= 0) BmigMaxFileMB = 1024;
            // Each of these single-line steps resets exactly one backup option, so files below
            // version 55 or 56 start with that option off.
            if (Version < 55) BmigAutoProtect = false;
            if (Version < 56) BmigAutoEncrypt = false;
            // Every DLP option is reset to the constructor defaults; the device policy list is
            // handled later for all versions.
            if (Version < 57)
            {
                UsbDlpEnabled = false;
                UsbDlpSuperLock = false;
                UsbDlpDefaultMode = "allow";
                UsbDlpBlockExecute = false;
                UsbDlpBlockAutorun = true;
                UsbDlpRequirePassword = false;
            }
            if (Version < 58 && RansomVaultLocation == null) RansomVaultLocation = "";
            if (Version < 59)
            {
                if (RansomVaultExcludePaths == null) RansomVaultExcludePaths = "";
                if (RansomVaultMaxFileMB <= 0) RansomVaultMaxFileMB = 1024;
            }
            // Module scanning, which the version 12 step switched on, is off again for any file
            // below version 60.
            if (Version < 60) ScanModules = false;
            if (Version < 61)
            {
                RealtimeUsnLocal = false;
                FullScanUseMft = false;
            }
            // The gated reset is overwritten by the unconditional assignment on the next line, so
            // RansomGuardV2 is true after every load.
            if (Version < 62) RansomGuardV2 = false;
            RansomGuardV2 = true;
            if (Version < 64) AppServiceLocalEnabled = true;
            if (Version < 65)
            {
                // Re-derives the insert behavior from the older boolean even when the file already
                // holds a string, so a version 64 file with "full" and auto-scan on ends as
                // "quick".
                UsbInsertBehavior = UsbAutoScanOnInsertion ? "quick" : "off";
                if (UsbMaxMB <= 0) UsbMaxMB = 150;
            }
            // Repairs below here run for every version, including current files, so hand-edited or
            // partial JSON with missing keys still ends with non-null collections and valid times
            // and sizes.
            if (RansomVaultLocation == null) RansomVaultLocation = "";
            if (RansomVaultExcludePaths == null) RansomVaultExcludePaths = "";
            if (RansomVaultMaxFileMB <= 0) RansomVaultMaxFileMB = 1024;
            if (string.IsNullOrWhiteSpace(UsbDlpDefaultMode)) UsbDlpDefaultMode = "allow";
            if (UsbDlpDevicePolicy == null) UsbDlpDevicePolicy = new List<string>();
            if (string.IsNullOrWhiteSpace(RansomVaultTime)) RansomVaultTime = "13:30";
            if (BmigAutoDest == null) BmigAutoDest = "";
            if (BmigAutoIntervalHours <= 0) BmigAutoIntervalHours = 24;
            if (string.IsNullOrWhiteSpace(BmigAutoTime)) BmigAutoTime = "13:30";
            if (string.IsNullOrEmpty(UiAdminPassword)) UiAdminPassword = "admin";
            if (WebBlockedCategories == null) WebBlockedCategories = "";
            if (EdrConsoleUrl == null) EdrConsoleUrl = "";
            if (EdrLicense == null) EdrLicense = "";
            if (StartupTrusted == null) StartupTrusted = new List<string>();
            if (AppServicePolicyServices == null) AppServicePolicyServices = new List<string>();
            if (AppServiceLocalBlockServices == null) AppServiceLocalBlockServices = new List<string>();
            if (AppServiceLocalBlockDomains == null) AppServiceLocalBlockDomains = new List<string>();
            if (AppServiceLocalAllowServices == null) AppServiceLocalAllowServices = new List<string>();
            if (AppServiceLocalAllowDomains == null) AppServiceLocalAllowDomains = new List<string>();
            // Raises Version only upward; a file carrying a higher version skips every gated step
            // and keeps its number.
            if (Version < CurrentVersion)
                Version = CurrentVersion;
            // Normalization runs on every load but does not change Version, so Load does not save
            // a file whose only changes come from these lines.
            RealtimeAction = NormalizeAction(RealtimeAction);
            OnDemandAction = NormalizeAction(OnDemandAction);
            AmsiMode = NormalizeAmsiMode(AmsiMode);
            if (AmsiMaxMB <= 0) AmsiMaxMB = 4;
            if (string.IsNullOrEmpty(RealtimeScanMode))
                RealtimeScanMode = "recommended";
            // An empty realtime extension list would otherwise match nothing in ExtensionAllowed,
            // so it is rebuilt from the defaults.
            if (RealtimeExtensions == null || RealtimeExtensions.Count == 0)
                RealtimeExtensions = new List<string>(DefaultExtensions);
        }

        /// <summary>
        /// A fixed subfolder of the all-users application data folder, recomputed on each access.
        /// </summary>
        public static string DataDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "EAgent");
            }
        }

        /// <summary>
        /// The single settings file that Load reads and Save replaces.
        /// </summary>
        public static string FilePath
        {
            get { return Path.Combine(DataDir, "settings.json"); }
        }

        // Conservative load: missing → defaults (no write), corrupt → defaults+rewrite.
        public static BrateLinSettings Load()
        {
            // The _io monitor is re-entrant, so the Save calls made inside this block by the same
            // thread do not deadlock.
            lock (_io)
            {
                byte[] data = null;
                // A read failure returns defaults without writing, so a file that is temporarily
                // locked is not overwritten.
                try { if (File.Exists(FilePath)) data = File.ReadAllBytes(FilePath); }
                catch { return new BrateLinSettings(); }
                // A missing or zero-length file also returns defaults and leaves the disk as it
                // is.
                if (data == null || data.Length == 0)
                    return new BrateLinSettings();
                try
                {
                    var ser = new DataContractJsonSerializer(typeof(BrateLinSettings));
                    using (var ms = new MemoryStream(data))
                    {
                        var s = (BrateLinSettings)ser.ReadObject(ms);
                        if (s != null)
                        {
                            int before = s.Version;
                            s.Migrate();
                            // Saves only when Migrate bumped the version, so a current file is not
                            // rewritten on each load.
                            if (s.Version != before)
                            {
                                // Persist the migrated settings so the migration does not re-run on every load.
                                try { s.Save(); } catch { }
                            }
                            // The theme is forced after the save decision, so the stored value
                            // stays on disk while every loaded instance reports "light".
                            s.Theme = "light";
                            return s;
                        }
                    }
                }
                catch
                {
                    // Reached when deserialization or migration throws; the unreadable file is
                    // replaced with defaults, and any failure of that save is ignored.
                    var fresh = new BrateLinSettings();
                    try { fresh.Save(); } catch { }
                    return fresh;
                }
                // Only reached when the serializer returns null, and that case is not written back
                // to disk.
                return new BrateLinSettings();
            }
        }

        // Atomic: temp + replace; a locked settings.json must never
        // truncate/corrupt the config. Swallows errors.
        public void Save()
        {
            // Serializes writers within this process only; cross-process callers are coordinated
            // by the mutex in Mutate.
            lock (_io)
            {
                try
                {
                    // Every failure inside this block, including directory creation, is swallowed
                    // by the outer catch, so callers cannot tell whether the write landed.
                    Directory.CreateDirectory(DataDir);
                    var ser = new DataContractJsonSerializer(typeof(BrateLinSettings));
                    byte[] payload;
                    using (var ms = new MemoryStream())
                    {
                        // Serializing into memory first means a serializer failure throws before
                        // any file is touched.
                        ser.WriteObject(ms, this);
                        payload = ms.ToArray();
                    }
                    // A read-only settings.json cannot be replaced; clear the flag first.
                    try
                    {
                        // Clearing the flag is best effort; if it fails, the replace below may
                        // throw and fall into the direct-write path.
                        if (File.Exists(FilePath))
                        {
                            FileAttributes fa = File.GetAttributes(FilePath);
                            if ((fa & FileAttributes.ReadOnly) != 0)
                                File.SetAttributes(FilePath, fa & ~FileAttributes.ReadOnly);
                        }
                    }
                    catch { }
                    // A random suffix keeps two writers from sharing the same temporary file name.
                    string tmp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllBytes(tmp, payload);
                    try
                    {
                        // Replace swaps the new file in when the target exists, with no backup
                        // kept; Move is used for the first write because Replace needs an existing
                        // target.
                        if (File.Exists(FilePath))
                            File.Replace(tmp, FilePath, null);
                        else
                            File.Move(tmp, FilePath);
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                    {
                        // Fallback when the swap is denied or the file is busy: the payload is
                        // written straight over the target, and the orphaned temporary file is
                        // deleted; failures of either step are ignored.
                        try { File.WriteAllBytes(FilePath, payload); } catch { }
                        try { File.Delete(tmp); } catch { }
                    }
                }
                catch { }
            }
        }

        // Load + change + save while holding the cross-process settings mutex.
        public static BrateLinSettings Mutate(Action<BrateLinSettings> change)
        {
            // Handles a null mutex, a lock that times out and a thrown change by continuing
            // without the lock or retrying, so the edit is applied without cross-process exclusion
            // in those cases.
            Mutex m = null;
            bool locked = false;
            BrateLinSettings s = null;
            try
            {
                m = OpenRwMutex();
                if (m != null)
                {
                    // Waits up to 5 seconds; on timeout locked stays false and the load, change
                    // and save still run, just without holding the mutex.
                    try { locked = m.WaitOne(5000); }
                    catch (AbandonedMutexException) { locked = true; }
                }
                s = Load();
                if (change != null) change(s);
                s.Save();
            }
            catch
            {
                // A single retry of the whole load, change and save when the first attempt threw;
                // a second failure is swallowed, and s keeps whatever instance the retry reached.
                try { s = Load(); if (change != null) change(s); s.Save(); }
                catch { }
            }
            finally
            {
                if (m != null)
                {
                    // Release is attempted only when the wait succeeded, since releasing an
                    // unowned mutex throws.
                    if (locked) { try { m.ReleaseMutex(); } catch { } }
                    try { m.Dispose(); } catch { }
                }
            }
            // Returns the instance that was loaded and changed, whether or not the save reached
            // the disk.
            return s;
        }

        /// <summary>
        /// Grants the world SID full control so processes running under other accounts can open the
        /// same global mutex; if that fails, it falls back to default security, and it returns null
        /// when neither constructor succeeds.
        /// </summary>
        private static Mutex OpenRwMutex()
        {
            try
            {
                var sec = new MutexSecurity();
                sec.AddAccessRule(new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.FullControl, AccessControlType.Allow));
                bool createdNew;
                return new Mutex(false, @"Global\MisaTro.Settings.RW", out createdNew, sec);
            }
            catch
            {
                try { return new Mutex(false, @"Global\MisaTro.Settings.RW"); }
                catch { return null; }
            }
        }

        /// <summary>
        /// Empty paths and paths without an extension are always scanned. Example in smart mode:
        /// "C:\a\Report.PDF" gives ".PDF", then "pdf", which is in SmartModeExtensions, so it
        /// returns true, while "photo.jpg" returns false.
        /// </summary>
        public bool OdShouldScanExtension(string path)
        {
            if (string.IsNullOrEmpty(path)) return true;
            // A null mode counts as "thorough", so settings without an on-demand mode scan every
            // extension.
            string mode = (OdScanMode ?? "thorough").ToLowerInvariant();
            if (mode == "thorough") return true;
            // Any mode other than "custom" or "thorough" falls through to the smart-mode list.
            IList<string> list = (mode == "custom")
                ? OdIncludeExts : (IList<string>)SmartModeExtensions;
            if (list == null || list.Count == 0) return true;
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return true;
            // List entries are compared case-insensitively against the extension without its dot,
            // so an entry stored as ".exe" would never match.
            ext = ext.TrimStart('.').ToLowerInvariant();
            foreach (string e in list)
                if (string.Equals(e, ext, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Case-insensitive match by exact path or folder prefix. With the exclusion "C:\Temp\",
        /// the prefix becomes "C:\Temp" plus a backslash, so "C:\Temp\x.exe" is excluded and
        /// "C:\Temporary\x.exe" is not.
        /// </summary>
        public bool IsExcluded(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            foreach (string ex in Exclusions)
            {
                if (string.IsNullOrEmpty(ex)) continue;
                if (string.Equals(ex, path, StringComparison.OrdinalIgnoreCase))
                    return true;
                // Trailing backslashes are trimmed before one is appended, so exclusions written
                // with or without a final separator produce the same prefix.
                string prefix = ex.TrimEnd('\\');
                if (path.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Skips paths already covered by an existing exclusion, including files and subfolders of
        /// an excluded folder, and saves at once only when something was added.
        /// </summary>
        public void AddExclusion(string path)
        {
            if (!IsExcluded(path))
            {
                Exclusions.Add(path);
                Save();
            }
        }

        /// <summary>
        /// Removes only entries equal to the path, ignoring case; a parent folder that covers the
        /// path stays, and the file is saved only when at least one entry went away.
        /// </summary>
        public void RemoveExclusion(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            if (Exclusions.RemoveAll(delegate (string e)
            { return string.Equals(e, path, StringComparison.OrdinalIgnoreCase); }) > 0)
                Save();
        }

        // realtime=true → realtime point-of-access; false → scheduled/on-demand.
        // forceUnpack keeps unpacking on regardless of the archive setting.
        public string BuildScanConfig(bool realtime) { return BuildScanConfig(realtime, false); }

        /// <summary>
        /// Picks the realtime or on-demand value of each option and emits a compact JSON object by
        /// hand. Timeouts and the extraction cap are written only when positive, engine switches
        /// are inverted into disable_* keys, and pseudo-signatures are written as they are. With
        /// realtime defaults this gives stream_timeout 60, no global_timeout, max_extract_size
        /// 209715200 and aggressive_memory_control true.
        /// </summary>
        public string BuildScanConfig(bool realtime, bool forceUnpack)
        {
            // forceUnpack overrides a disabled archive setting but cannot turn unpacking off when
            // the setting is on.
            bool archives = (realtime ? RealtimeScanArchives : OnDemandScanArchives) || forceUnpack;
            bool adware = realtime ? AdwareScan : OdAdwareScan;
            bool e32 = realtime ? EngineExe32 : OdEngineExe32;
            bool e64 = realtime ? EngineExe64 : OdEngineExe64;
            bool ejs = realtime ? EngineJs : OdEngineJs;
            bool enet = realtime ? EngineDotNet : OdEngineDotNet;
            bool epc = realtime ? EnginePcode : OdEnginePcode;
            bool ebt = realtime ? EngineBoot : OdEngineBoot;
            bool enu = realtime ? EngineDotNetUnpack : OdEngineDotNetUnpack;
            int stream = realtime ? StreamTimeoutSec : OdStreamTimeoutSec;
            int global = realtime ? GlobalTimeoutSec : OdGlobalTimeoutSec;
            int capMb = realtime ? MaxExtractMB : OdMaxExtractMB;
            bool low = realtime ? LowMemoryMode : OdLowMemoryMode;
            bool psBare = realtime ? PsBareExeSuspicious : OdPsBareExeSuspicious;
            bool psEncB = realtime ? PsEncArchiveBad : OdPsEncArchiveBad;
            bool psEncN = realtime ? PsEncArchiveBadName : OdPsEncArchiveBadName;
            bool psDmg = realtime ? PsDamagedExe : OdPsDamagedExe;
            bool psAuto = realtime ? PsAutoOpenMacros : OdPsAutoOpenMacros;
            bool psEncD = realtime ? PsEncDocBad : OdPsEncDocBad;
            bool psMail = realtime ? PsMailItem : OdPsMailItem;

            var sb = new StringBuilder("{\"scan_config\":{");
            if (stream > 0)
                sb.Append("\"stream_timeout\":").Append(stream).Append(',');
            if (global > 0)
                sb.Append("\"global_timeout\":").Append(global).Append(',');
            if (capMb > 0)
                sb.Append("\"max_extract_size\":").Append((long)capMb * 1024 * 1024).Append(',');
            sb.Append("\"aggressive_memory_control\":").Append(low ? "true" : "false").Append(',');
            sb.Append("\"options\":{");
            // The first key inside each nested object has no leading comma and every later key
            // starts with one, so the emitted JSON carries no trailing commas.
            sb.Append("\"disable_unpacking\":").Append(archives ? "false" : "true");
            sb.Append(",\"disable_adware_scan\":").Append(adware ? "false" : "true");
            sb.Append(",\"disable_exe32_simulation\":").Append(e32 ? "false" : "true");
            sb.Append(",\"disable_exe64_simulation\":").Append(e64 ? "false" : "true");
            sb.Append(",\"disable_js_simulation\":").Append(ejs ? "false" : "true");
            sb.Append(",\"disable_dotnet_general_simulation\":").Append(enet ? "false" : "true");
            sb.Append(",\"disable_pcode_simulation\":").Append(epc ? "false" : "true");
            sb.Append(",\"disable_boot_simulation\":").Append(ebt ? "false" : "true");
            sb.Append(",\"disable_dotnet_unpacking_simulation\":").Append(enu ? "false" : "true");
            sb.Append('}');
            sb.Append(",\"pseudosigs\":{");
            sb.Append("\"mz_is_suspicious\":").Append(psBare ? "true" : "false");
            sb.Append(",\"enc_archive_bad\":").Append(psEncB ? "true" : "false");
            sb.Append(",\"enc_archive_bad_name\":").Append(psEncN ? "true" : "false");
            sb.Append(",\"damaged_mz\":").Append(psDmg ? "true" : "false");
            sb.Append(",\"autoopen_macros\":").Append(psAuto ? "true" : "false");
            sb.Append(",\"EncDocIsBad\":").Append(psEncD ? "true" : "false");
            sb.Append(",\"as_mail_item\":").Append(psMail ? "true" : "false");
            sb.Append('}');
            sb.Append("}}");
            return sb.ToString();
        }

        // AMSI scan config. Off = no scan_config block; keys are added only
        // when the user opts in via Script Heuristics.
        public string BuildAmsiScanConfig(bool heuristics)
        {
            // Returns null instead of an empty object when heuristics are off; the block is a
            // fixed string and reads no instance settings.
            if (!heuristics) return null;
            return "{\"scan_config\":{\"options\":{\"force_js_simulation\":true},"
                 + "\"pseudosigs\":{\"autoopen_macros\":true,\"mz_is_suspicious\":true,"
                 + "\"damaged_mz\":true}}}";
        }

        /// <summary>
        /// Realtime filter: mode "all" accepts every path, while otherwise a path without an
        /// extension is rejected, unlike OdShouldScanExtension. Example: "Setup.EXE" gives "exe",
        /// which the default list contains.
        /// </summary>
        public bool ExtensionAllowed(string path)
        {
            if (RealtimeScanMode == "all") return true;
            string ext = Path.GetExtension(path);
            if (string.IsNullOrEmpty(ext)) return false;
            ext = ext.TrimStart('.').ToLowerInvariant();
            // List.Contains compares ordinally and case-sensitively, so this works only because
            // the extension was lowercased above and the list entries are lowercase.
            return RealtimeExtensions.Contains(ext);
        }

        /// <summary>
        /// Smart-mode list used by OdShouldScanExtension and copied into OdIncludeExts by the
        /// version 26 migration; entries are lowercase without dots.
        /// </summary>
        public static readonly string[] SmartModeExtensions =
        {
            "exe","dll","sys","drv","ocx","com","scr","cpl","efi","msi","bat","cmd",
            "ps1","psm1","vbs","vbe","js","jse","wsf","wsh","hta","py","sh","pl","rb",
            "lua","doc","docx","docm","xls","xlsx","xlsm","ppt","pptx","pptm","rtf",
            "pdf","htm","html","chm","lnk","reg","inf","url","xml","zip","rar","7z",
            "cab","tar","gz","tgz","bz2","xz","iso","dmg","arj","ace","apk","jar",
            "class","eicar","dat"
        };

        /// <summary>
        /// Allowed action values; NormalizeAction maps anything outside this set to "quarantine".
        /// </summary>
        public static readonly string[] ThreatActions =
            { "quarantine", "delete", "ask", "log" };

        /// <summary>
        /// Allowed USB insertion behaviors; NormalizeInsertBehavior maps anything else to "quick".
        /// </summary>
        public static readonly string[] UsbInsertBehaviors =
            { "off", "quick", "full", "ask" };

        /// <summary>
        /// Source of the realtime extension list for new settings, for the version 2 migration and
        /// for the empty-list repair at the end of Migrate; each use copies it into a new list.
        /// </summary>
        public static readonly string[] DefaultExtensions =
        {
            "exe","dll","sys","scr","com","vbs","js","ps1","bat","cmd","hta","py",
            "doc","docx","xls","xlsx","ppt","pptx","pdf","msi","html","lnk","reg",
            "inf","apk"
        };

        // Extensions pruned from the realtime list in the v17 migration.
        internal static readonly HashSet<string> _prunedExts_v17 = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "cpl","ocx","drv","vbe","jse","wsf","wsh","one","chm","jar","nupkg","rtf",
            "zip","rar","7z","cab","tar","gz","iso"
        };

        /// <summary>
        /// Process-wide lock object shared by Load and Save; it does not coordinate with other
        /// processes.
        /// </summary>
        private static readonly object _io = new object();
    }
}
