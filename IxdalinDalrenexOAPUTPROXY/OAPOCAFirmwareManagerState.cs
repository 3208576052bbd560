namespace Ixdalin.Dalrenex
{
    /// <summary>
    /// OAP states
    /// </summary>
    public enum OAPOCAFirmwareManagerState : byte
    {
        /// <summary>
        /// Currently updating
        /// </summary>
        Updating = 0x40,
        /// <summary>
        /// Error state
        /// </summary>
        Error,
        /// <summary>
        /// Reset
        /// </summary>
        Reset,
        /// <summary>
        /// Ready to start update
        /// </summary>
        Ready,
        /// <summary>
        /// Data received, but not yet operational
        /// </summary>
        Received,
        /// <summary>
        /// Image update complete
        /// </summary>
        Operational
    }
}
