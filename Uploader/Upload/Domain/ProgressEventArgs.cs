using System;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.Domain
{
    /// <summary>
    /// A changed upload progress.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Initialise an instance of ProgressEventArgs.
        /// </summary>
        public ProgressEventArgs(OcpComponent component, string hostOrIpAddress, int port, double progress)
        {
            // Progress is a percentage. OAPUploader reports data transport within 0 to 80 and
            // reports 100 only after a successful upload. Port is an int here, though discovery
            // reports a ushort.
            Component = component;
            HostOrIpAddress = hostOrIpAddress;
            Port = port;
            Progress = progress;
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
        /// Gets the progress in percent.
        /// </summary>
        public double Progress { get; }
    }
}
