namespace BrateLin.Service
{
    public sealed partial class AntivirusCore
    {
        // The EDR agent (console link and event outbox) for modules that send through it: the
        // RDP guard's attack events and the telemetry bundles. Set by Start, cleared by Dispose.
        internal static EdrAgent EdrAgentInstance { get; private set; }
    }
}
