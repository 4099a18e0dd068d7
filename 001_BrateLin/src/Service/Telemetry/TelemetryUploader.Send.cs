using System.IO;

namespace BrateLin.Service.Telemetry
{
    // The sending half of the uploader: bundles go to the EDR management console through the
    // running EDR agent, signed as the registered device like its events.
    public sealed partial class TelemetryUploader
    {
        partial void CanSend(ref bool yes)
        {
            EdrAgent a = AntivirusCore.EdrAgentInstance;
            yes = a != null && a.Active;
        }

        partial void Send(string bundlePath, ref bool sent)
        {
            EdrAgent a = AntivirusCore.EdrAgentInstance;
            if (a == null) return;
            // The bundle is named <yyyyMMdd>_<HHmmss>_<reason>.zip.
            string name = Path.GetFileNameWithoutExtension(bundlePath);
            string[] parts = name.Split(new[] { '_' }, 3);
            sent = a.SendBundle(parts.Length == 3 ? parts[2] : name, File.ReadAllBytes(bundlePath));
        }
    }
}
