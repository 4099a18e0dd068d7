using System;
using System.Management;

namespace BrateLin.Service
{
    /// <summary>
    /// One VSS snapshot of a volume, made through WMI (Win32_ShadowCopy.Create) so files held
    /// open exclusively can still be read as of the snapshot. Disposing deletes the snapshot.
    /// </summary>
    public sealed class VaultVssSession : IDisposable
    {
        private readonly string _volume;     // "C:\"
        private readonly string _shadowId;
        private readonly string _device;     // \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN
        private readonly Action<string> _log;
        private bool _disposed;

        private VaultVssSession(string volume, string shadowId, string device, Action<string> log)
        {
            _volume = volume;
            _shadowId = shadowId;
            _device = device;
            _log = log;
        }

        /// <summary>Snapshot volume (e.g. "C:\"); null when VSS is unavailable or refuses.</summary>
        public static VaultVssSession Create(string volume, Action<string> log)
        {
            if (string.IsNullOrEmpty(volume)) return null;
            string vol = volume.EndsWith("\\") ? volume : volume + "\\";
            try
            {
                string id;
                using (var cls = new ManagementClass(@"\\.\root\cimv2", "Win32_ShadowCopy", null))
                using (var inp = cls.GetMethodParameters("Create"))
                {
                    inp["Volume"] = vol;
                    inp["Context"] = "ClientAccessible";
                    using (var outp = cls.InvokeMethod("Create", inp, null))
                    {
                        uint rc = Convert.ToUInt32(outp["ReturnValue"]);
                        if (rc != 0) { if (log != null) log("[vss] snapshot of " + vol + " refused (code " + rc + ")"); return null; }
                        id = outp["ShadowID"] as string;
                    }
                }
                if (string.IsNullOrEmpty(id) || id.IndexOf('\'') >= 0) return null;

                string device = null;
                using (var q = new ManagementObjectSearcher("SELECT DeviceObject FROM Win32_ShadowCopy WHERE ID='" + id + "'"))
                    foreach (ManagementObject m in q.Get())
                        using (m) device = m["DeviceObject"] as string;
                if (string.IsNullOrEmpty(device)) { if (log != null) log("[vss] snapshot " + id + " has no device"); return null; }
                if (log != null) log("[vss] snapshot of " + vol + " ready: " + device);
                return new VaultVssSession(vol, id, device, log);
            }
            catch (Exception ex)
            {
                if (log != null) log("[vss] snapshot of " + vol + " unavailable: " + ex.Message);
                return null;
            }
        }

        /// <summary>The snapshot path of a live path on this volume, or null.</summary>
        public string MapPath(string livePath)
        {
            if (_disposed || string.IsNullOrEmpty(livePath) || !livePath.StartsWith(_volume, StringComparison.OrdinalIgnoreCase)) return null;
            return _device.TrimEnd('\\') + "\\" + livePath.Substring(_volume.Length);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                using (var m = new ManagementObject(@"\\.\root\cimv2:Win32_ShadowCopy.ID='" + _shadowId + "'"))
                    m.Delete();
            }
            catch (Exception ex) { if (_log != null) _log("[vss] snapshot " + _shadowId + " delete failed: " + ex.Message); }
        }
    }
}
