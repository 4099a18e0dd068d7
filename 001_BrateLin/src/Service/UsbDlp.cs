using System;
using System.IO;
using System.Text;
using BrateLin.Engine;
using Microsoft.Win32;

namespace BrateLin.Service
{
    /// <summary>
    /// USB device control (the console's USB Protection page), engine side of the command pipe's
    /// usbdlp-list and usbdlp-apply. The global policy in settings is enforced through Windows'
    /// removable-storage policy for the removable-disk class: "block" denies read and write,
    /// "readonly" denies write, block-execute denies execute; block-autorun turns AutoRun off for
    /// removable drives (Explorer's NoDriveTypeAutoRun). With USB device control off, none of it
    /// is set. The per-device rules ("SERIAL:mode") are kept in settings and listed; nothing
    /// enforces them per device yet.
    /// </summary>
    public static class UsbDlp
    {
        // Removable Disks class of the RemovableStorageDevices policy.
        internal const string ClassKey = @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}";
        internal const string ExplorerKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer";
        private const int RemovableDrive = 0x04;   // NoDriveTypeAutoRun bit for DRIVE_REMOVABLE

        /// <summary>The policy from settings, the managed flag, the device rules and what the registry holds now.</summary>
        public static string List()
        {
            BrateLinSettings s = BrateLinSettings.Load();
            var devs = new StringBuilder();
            foreach (string t in s.UsbDlpDevicePolicy ?? new System.Collections.Generic.List<string>())
            {
                int i = (t ?? "").IndexOf(':');
                if (i <= 0) continue;
                if (devs.Length > 0) devs.Append(',');
                devs.Append("{\"serial\":").Append(EdrAgent.J(t.Substring(0, i).Trim()))
                    .Append(",\"mode\":").Append(EdrAgent.J(t.Substring(i + 1).Trim())).Append('}');
            }
            bool managed;
            try { managed = File.Exists(Path.Combine(BrateLinSettings.DataDir, "usb-dlp-managed.flag")); } catch { managed = false; }
            return "{\"type\":\"usbdlp\",\"enabled\":" + B(s.UsbDlpEnabled) + ",\"superlock\":" + B(s.UsbDlpSuperLock)
                 + ",\"defaultmode\":" + EdrAgent.J(s.UsbDlpDefaultMode) + ",\"blockexecute\":" + B(s.UsbDlpBlockExecute)
                 + ",\"blockautorun\":" + B(s.UsbDlpBlockAutorun) + ",\"requirepassword\":" + B(s.UsbDlpRequirePassword)
                 + ",\"managed\":" + B(managed) + ",\"live\":" + Live() + ",\"devices\":[" + devs + "]}";
        }

        /// <summary>Writes the global policy from settings into the Windows policy values.</summary>
        public static string Apply(Action<string> log)
        {
            BrateLinSettings s = BrateLinSettings.Load();
            string mode = s.UsbDlpEnabled ? s.UsbDlpDefaultMode : "allow";
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ClassKey))
            {
                Deny(k, "Deny_Read", mode == "block");
                Deny(k, "Deny_Write", mode == "block" || mode == "readonly");
                Deny(k, "Deny_Execute", s.UsbDlpEnabled && s.UsbDlpBlockExecute);
            }
            bool noAutorun = s.UsbDlpEnabled && s.UsbDlpBlockAutorun;
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(ExplorerKey))
            {
                object v = k.GetValue("NoDriveTypeAutoRun");
                if (v is int) k.SetValue("NoDriveTypeAutoRun", noAutorun ? (int)v | RemovableDrive : (int)v & ~RemovableDrive, RegistryValueKind.DWord);
                else if (noAutorun) k.SetValue("NoDriveTypeAutoRun", 0x91 | RemovableDrive, RegistryValueKind.DWord);   // 0x91: Windows' default
            }
            log?.Invoke("[usb-dlp] policy applied (enabled=" + s.UsbDlpEnabled + ", default=" + s.UsbDlpDefaultMode + ").");
            return "{\"type\":\"usbdlp-apply\",\"ok\":true,\"live\":" + Live() + "}";
        }

        // The deny values and AutoRun state as the registry holds them.
        private static string Live()
        {
            bool r = false, w = false, x = false, noAutorun = false;
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ClassKey))
                if (k != null) { r = On(k, "Deny_Read"); w = On(k, "Deny_Write"); x = On(k, "Deny_Execute"); }
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ExplorerKey))
                if (k != null) { object v = k.GetValue("NoDriveTypeAutoRun"); noAutorun = v is int && ((int)v & RemovableDrive) != 0; }
            return "{\"denyread\":" + B(r) + ",\"denywrite\":" + B(w) + ",\"denyexecute\":" + B(x) + ",\"noautorun\":" + B(noAutorun) + "}";
        }

        private static void Deny(RegistryKey k, string name, bool on)
        {
            if (on) k.SetValue(name, 1, RegistryValueKind.DWord);
            else k.DeleteValue(name, false);
        }

        private static bool On(RegistryKey k, string name)
        {
            object v = k.GetValue(name);
            return v is int && (int)v != 0;
        }

        private static string B(bool b) { return b ? "true" : "false"; }
    }
}
