namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.Domain
{
    /// <summary>
    /// The status of an upload.
    /// </summary>
    public enum FirmwareUploadStatus
    {
        /// <summary>
        /// Connecting to the device.
        /// </summary>
        Connecting,
        /// <summary>
        /// The upload has finished successfully.
        /// </summary>
        UploadFinished,
        /// <summary>
        /// The upload failed.
        /// </summary>
        Error
    }
}
