namespace Ixdalin.Dalrenex.FirmwareUploadTool.Contracts
{
    /// <summary>
    /// Constants of the firmware upload manager.
    /// </summary>
    public static class FirmwareUploadManagerHelpers
    {
        /// <summary>
        /// Registration type of OCA devices.
        /// </summary>
        public const string REG_TYPE_OCA = "_oca._tcp.";

        /// <summary>
        /// Registration type of secure OCA devices.
        /// </summary>
        public const string REG_TYPE_OCA_SEC = "_ocasec._tcp.";

        /// <summary>
        /// Object number of the upload tool's OCA network.
        /// </summary>
        public const uint FWUT_OCA_NETWORK_ONO = 1;
    }
}
