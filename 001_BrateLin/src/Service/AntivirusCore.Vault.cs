namespace BrateLin.Service
{
    public sealed partial class AntivirusCore
    {
        /// <summary>
        /// The running backup-vault orchestrator (manual "Back up now" requests go to its
        /// StartManualBackup); null while the vault is off or the core is stopped.
        /// </summary>
        public static VaultOrchestrator Vault { get; private set; }

        /// <summary>Starts a backup-vault orchestrator with the given settings and makes it the running one.</summary>
        internal static void StartVault(Engine.BrateLinSettings s, System.Action<string> log)
        {
            VaultServiceOps.PurgeEncryptedOnce(log);
            VaultServiceOps.EncryptDefaultOffIfEmptyOnce(log);
            var v = new VaultOrchestrator(log);
            v.Start(Engine.BrateLinSettings.DataDir, s.RansomVaultUseVss, s.RansomVaultUseVhdx, s.RansomVaultIntervalHours);
            Vault = v;
        }

        internal static void StopVault() { var v = Vault; Vault = null; if (v != null) v.Dispose(); }
    }
}
