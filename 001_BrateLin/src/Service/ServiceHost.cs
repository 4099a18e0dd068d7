using System;
using System.IO;
using System.ServiceProcess;
using BrateLin.Engine;

namespace BrateLin.Service
{
    /// <summary>
    /// Windows-service mode: the service control manager starts and stops the same
    /// <see cref="AntivirusCore"/> that console mode runs. Also the one entry point for
    /// signature reloads, which the updater calls whether or not a service is running.
    /// </summary>
    public sealed class ServiceHost : ServiceBase
    {
        public const string SvcName = "BrateLinService";

        private readonly string _baseDir;
        private AntivirusCore _core;

        private static readonly object _reloadLock = new object();

        public ServiceHost(string baseDir)
        {
            _baseDir = baseDir;
            ServiceName = SvcName;
            CanStop = true;
            CanShutdown = true;
            AutoLog = false;
        }

        protected override void OnStart(string[] args)
        {
            Logger.Info("[service] OnStart");
            _core = new AntivirusCore();
            _core.Start(_baseDir, extraWatchRoots: null);
        }

        protected override void OnStop()
        {
            Logger.Info("[service] OnStop");
            try { _core?.Dispose(); } catch (Exception ex) { Logger.Warn("[service] stop: " + ex.Message); }
            _core = null;
        }

        protected override void OnShutdown() { OnStop(); }

        /// <summary>
        /// Promotes a staged database (tiq.db.new) if there is one, then reloads the running
        /// engine's signatures. Safe to call from any thread; calls are serialised.
        /// </summary>
        public static void RequestSignatureReload(string reason)
        {
            lock (_reloadLock)
            {
                string engineDir = Path.Combine(BrateLinSettings.DataDir, "engine");
                Logger.Info("[reload] signature reload requested (" + reason + ").");
                bool promoted = PromoteStagedSignatures(engineDir, Logger.Info);
                try
                {
                    if (!AntivirusCore.ReloadEngine())
                    {
                        Logger.Info("[reload] no running engine — " + (promoted ? "new database used on next start." : "nothing to reload."));
                        return;
                    }
                    Logger.Info("[reload] engine signatures reloaded (" + reason + ").");
                    VdbUpdater.AppendEvent(engineDir, "active", ReadTrim(Path.Combine(engineDir, "vdb-version.txt")));
                }
                catch (Exception ex) { Logger.Error("[reload] reload failed (" + reason + "): " + ex.Message); }
            }
        }

        /// <summary>
        /// Moves a verified staged database into place: tiq.db.new becomes tiq.db, the pending
        /// checksum becomes the installed one and the staged build becomes the local build.
        /// Returns true when something was promoted.
        /// </summary>
        internal static bool PromoteStagedSignatures(string engineDir, Action<string> log)
        {
            string staged = Path.Combine(engineDir, "tiq.db.new");
            if (!File.Exists(staged)) return false;
            try
            {
                string live = Path.Combine(engineDir, "tiq.db");
                if (File.Exists(live)) File.Delete(live);
                File.Move(staged, live);
                MoveOver(Path.Combine(engineDir, "vdb-pending.md5"), Path.Combine(engineDir, "vdb-installed.md5"));
                MoveOver(Path.Combine(engineDir, "vdb-staged.txt"), Path.Combine(engineDir, "vdb-build.txt"));
                log?.Invoke("[reload] staged database promoted to " + live);
                return true;
            }
            catch (Exception ex) { log?.Invoke("[reload] promote failed: " + ex.Message); return false; }
        }

        private static void MoveOver(string from, string to)
        {
            if (!File.Exists(from)) return;
            if (File.Exists(to)) File.Delete(to);
            File.Move(from, to);
        }

        private static string ReadTrim(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; } catch { return ""; }
        }
    }
}
