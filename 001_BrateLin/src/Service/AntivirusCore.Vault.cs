namespace BrateLin.Service
{
    public sealed partial class AntivirusCore
    {
        /// <summary>
        /// The running backup-vault orchestrator (manual "Back up now" requests go to its
        /// StartManualBackup); null while the vault is off or the core is stopped.
        /// </summary>
        public static VaultOrchestrator Vault { get; private set; }
    }
}
