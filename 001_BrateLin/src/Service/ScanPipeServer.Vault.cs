using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using BrateLin.Engine;
using BrateLin.Service.BackupMigrate;

namespace BrateLin.Service
{
    // The vault and profile-backup ops of the command pipe. Each handler's JSON goes back as it
    // is, with "type" put first when the handler's reply has none.
    public sealed partial class ScanPipeServer
    {
        partial void DispatchVault(string op, Dictionary<string, object> req, ref string reply)
        {
            Action<string> log = _log;
            switch (op)
            {
                case "vault-backup":
                {
                    VaultOrchestrator v = AntivirusCore.Vault;
                    if (v == null) { reply = "{\"type\":\"vault-backup\",\"ok\":false,\"error\":\"vault is off\"}"; return; }
                    string state = v.StartManualBackup();
                    reply = "{\"type\":\"vault-backup\",\"ok\":" + (state == "busy" ? "false" : "true") + ",\"state\":" + EdrAgent.J(state) + "}";
                    return;
                }
                case "vault-apply":        reply = VaultApply(); return;
                case "vault-versions":     reply = Typed("vault-versions", VaultServiceOps.VersionsJson(log, Str(req, "path") ?? "")); return;
                case "vault-clear":        reply = Typed("vault-clear", VaultServiceOps.ClearAllJson(log)); return;
                case "vault-purge-encrypted": reply = Typed("vault-purge", VaultServiceOps.PurgeEncryptedJson(log)); return;
                case "vault-location":     reply = Typed("vault-location", VaultServiceOps.ChangeLocationJson(Str(req, "base") ?? "", log)); return;
                case "vault-ext-scan":     reply = Typed("vault-ext-scan", VaultServiceOps.ExternalScanJson(Str(req, "root") ?? "", log)); return;
                case "vault-ext-files":    reply = Typed("vault-ext-files", VaultServiceOps.ExternalFilesJson(log, Str(req, "parent") ?? "", Str(req, "query") ?? "")); return;
                case "vault-ext-versions": reply = Typed("vault-ext-versions", VaultServiceOps.ExternalVersionsJson(log, Str(req, "parent") ?? "", Str(req, "path") ?? "")); return;
                case "vault-ext-restore":
                    reply = Typed("vault-ext-restore", VaultServiceOps.ExternalRestoreJson(log, Str(req, "parent") ?? "", Str(req, "path") ?? "",
                                                                                     Str(req, "hash") ?? "", Str(req, "dest") ?? ""));
                    return;
                case "vault-page":
                {
                    int sort, offset, limit;
                    int.TryParse(Str(req, "sort"), out sort);
                    int.TryParse(Str(req, "offset"), out offset);
                    if (!int.TryParse(Str(req, "limit"), out limit)) limit = 200;
                    reply = Typed("vault-page", VaultServiceOps.PageJson(Str(req, "parent") ?? "", Str(req, "query") ?? "",
                                                                       Str(req, "cat") ?? "All", sort, offset, limit, log));
                    return;
                }
                // Long jobs: acknowledged at once; the UI polls the progress and result files.
                case "vault-restore-batch":
                {
                    string rid = Str(req, "rid") ?? "";
                    string dest = Str(req, "dest") ?? "";
                    bool trust = Str(req, "trust") == "1";
                    var items = new List<string[]>();
                    object raw;
                    // The page's rows as the vault lists them: {"path":...,"hash":...}.
                    if (req.TryGetValue("items", out raw) && raw is IEnumerable list)
                        foreach (object it in list)
                        {
                            var d = it as Dictionary<string, object>;
                            if (d != null) items.Add(new[] { Str(d, "path") ?? "", Str(d, "hash") ?? "" });
                        }
                    VaultServiceOps.MarkRestoreBatchStarted(rid, items.Count);
                    Task.Run(() =>
                    {
                        try { VaultServiceOps.RestoreBatchToResultFile(rid, log, items, dest, trust); }
                        catch (Exception ex) { VaultServiceOps.AppendBatchFailure(rid, items.Count, dest, ex.Message); }
                    });
                    reply = "{\"type\":\"vault-restore-batch\",\"ok\":true,\"rid\":" + EdrAgent.J(rid) + ",\"total\":" + items.Count + "}";
                    return;
                }
                case "vault-export-list":
                {
                    string parent = Str(req, "parent") ?? "";
                    VaultServiceOps.MarkExportStarted();
                    Task.Run(() => VaultServiceOps.ExportFileListToResult(parent, log));
                    reply = "{\"type\":\"vault-export-list\",\"ok\":true,\"started\":true}";
                    return;
                }
            }
        }

        // Settings changed in the UI: the running orchestrator is re-armed with them, or stopped and
        // cleared as at service stop when the vault was switched off (schedule time and day are read live on each tick);
        // with none running, the vault switched on starts as it does at service start.
        private string VaultApply()
        {
            BrateLinSettings s = BrateLinSettings.Load();
            VaultOrchestrator v = AntivirusCore.Vault;
            if (v != null) v.Stop();
            if (v == null && s.RansomVaultEnabled) AntivirusCore.StartVault(s, _log);
            else if (s.RansomVaultEnabled)
                v.Start(BrateLinSettings.DataDir, s.RansomVaultUseVss, s.RansomVaultUseVhdx, s.RansomVaultIntervalHours);
            else AntivirusCore.StopVault();
            _log("[scan-pipe] vault settings applied (enabled=" + s.RansomVaultEnabled + ").");
            return "{\"type\":\"vault-apply\",\"ok\":true,\"enabled\":" + (s.RansomVaultEnabled ? "true" : "false") + "}";
        }

        partial void DispatchBackupMigrate(string op, Dictionary<string, object> req, ref string reply)
        {
            switch (op)
            {
                case "bmig-history":     reply = Typed("bmig-history", BackupPackage.HistoryJson()); return;
                case "bmig-auto-run":    reply = Typed("bmig-backup", BackupMigrateOps.StartAutoBackup(_log)); return;
                case "bmig-auto-unlock": reply = Typed("bmig-auto-unlock", BackupMigrateOps.AutoUnlockJson(_log)); return;
                case "bmig-accounts":    reply = Typed("bmig-accounts", BackupMigrateOps.AccountsJson(string.Equals(Str(req, "includeAppData"), "true", StringComparison.OrdinalIgnoreCase), _log)); return;
                // The request's own fields are the job (name, dest, accounts, ...) or the restore (package, items).
                case "bmig-backup":      reply = Typed("bmig-backup", BackupMigrateOps.StartBackup(new JavaScriptSerializer().Serialize(req), _log)); return;
                case "bmig-restore":     reply = Typed("bmig-restore", BackupMigrateOps.StartRestore(new JavaScriptSerializer().Serialize(req), _log)); return;
                case "bmig-status":      reply = Typed("bmig-status", BackupMigrateOps.StatusJson()); return;
                case "bmig-open":        reply = Typed("bmig-open", BackupMigrateOps.OpenJson(Str(req, "package"))); return;
                case "bmig-delete":      reply = Typed("bmig-delete", BackupMigrateOps.DeleteJson(Str(req, "package"), _log)); return;
            }
        }
    }
}
