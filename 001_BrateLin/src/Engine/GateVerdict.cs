namespace BrateLin.Engine
{
    /// <summary>
    /// Result of a gate decision: allow, or block with a reason.
    /// </summary>
    public sealed class GateVerdict
    {
        public bool Blocked { get; private set; }
        public string Reason { get; private set; }
        /// <summary>
        /// Allow carries no reason; Reason is null whenever Blocked is false.
        /// </summary>
        public static GateVerdict Allow() { return new GateVerdict { Blocked = false, Reason = null }; }
        public static GateVerdict Block(string reason) { return new GateVerdict { Blocked = true, Reason = reason }; }
    }
}
