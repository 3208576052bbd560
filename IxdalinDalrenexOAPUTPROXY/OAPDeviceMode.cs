namespace Ixdalin.Dalrenex
{
    /// <summary>
    /// Device mode
    /// </summary>
    public enum OAPDeviceMode : byte
    {
        /// <summary>
        /// Device is in bootloader mode
        /// </summary>
        OAP_BOOTLOADER_MODE = 0,
        /// <summary>
        /// Device is in application mode
        /// </summary>
        OAP_APPLICATION_MODE,
        /// <summary>
        /// Device is in an error state
        /// </summary>
        OAP_ERROR_MODE
    }
}
