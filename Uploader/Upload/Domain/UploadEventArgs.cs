using System;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.Domain
{
    /// <summary>
    /// A changed upload status.
    /// </summary>
    public class UploadEventArgs : EventArgs
    {
        /// <summary>
        /// Initialise an instance of UploadEventArgs.
        /// </summary>
        public UploadEventArgs(OcpComponent component, string hostOrIpAddress, int port, FirmwareUploadStatus status)
        {
            // OAPUploader raises this with Connecting once its parameter checks pass, then at the
            // end with UploadFinished or Error. A failed parameter check skips Connecting.
            Component = component;
            HostOrIpAddress = hostOrIpAddress;
            Port = port;
            Status = status;
        }

        /// <summary>
        /// Gets the uploaded component.
        /// </summary>
        public OcpComponent Component { get; }

        /// <summary>
        /// Gets the IP address or host name of the device.
        /// </summary>
        public string HostOrIpAddress { get; }

        /// <summary>
        /// Gets the port of the device.
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// Gets the upload status.
        /// </summary>
        public FirmwareUploadStatus Status { get; }
    }
}
