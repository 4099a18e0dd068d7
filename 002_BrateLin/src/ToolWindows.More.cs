using System.Windows;

namespace MisaTro.AntiMalware
{
    // The two tool windows ToolWindows opens by name besides those in ToolWindows.cs:
    // "app-service" and "backup-migrate".
    public sealed class AppServiceWindow : Window
    {
        public AppServiceWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — App & Service control";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1040; Height = 720; MinWidth = 820; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "app-service.htm");
        }
    }
    public sealed class BackupMigrateWindow : Window
    {
        public BackupMigrateWindow()
        {
            Title = Bridge.ResolveDisplayName() + " — Backup & Migrate";
            BrateLin.Engine.WindowChromeHelper.AutoSync(this, () =>
            {
                try { return BrateLin.Engine.BrateLinSettings.Load().Theme == "carbon"; } catch { return false; }
            });
            Width = 1040; Height = 740; MinWidth = 860; MinHeight = 540;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ToolWindowHost.Attach(this, "backup-migrate.htm");
        }
    }
}
