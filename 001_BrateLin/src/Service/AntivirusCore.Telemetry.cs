namespace BrateLin.Service
{
    public sealed partial class AntivirusCore
    {
        // The telemetry uploader the guards report to (detections, AMSI blocks, ransomware
        // events). Set by Start while the module runs, cleared when it stops.
        internal static Telemetry.TelemetryUploader TelemetryUploader { get; private set; }
    }
}
