using System;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Contracts
{
    /// <summary>
    /// A device discovered on, or removed from, the network.
    /// </summary>
    public class DiscoveredDeviceEventArgs : EventArgs
    {
        /// <summary>
        /// Initialise an instance of DiscoveredDeviceEventArgs.
        /// </summary>
        public DiscoveredDeviceEventArgs(bool added, string hostName, string hostIpAddress, ushort port, string registrationType)
        {
            // Values are stored as given, with no null checks. OAPUploader.OnDeviceDiscovered
            // compares both HostName and HostIpAddress with its target, so neither may be null for
            // an added device.
            Added = added;
            HostName = hostName;
            HostIpAddress = hostIpAddress;
            Port = port;
            RegistrationType = registrationType;
        }

        /// <summary>
        /// Gets a value indicating if the device was added (otherwise removed).
        /// </summary>
        public bool Added { get; }

        /// <summary>
        /// Gets the host name of the device.
        /// </summary>
        public string HostName { get; }

        /// <summary>
        /// Gets the IP address of the device.
        /// </summary>
        public string HostIpAddress { get; }

        /// <summary>
        /// Gets the port of the device.
        /// </summary>
        public ushort Port { get; }

        /// <summary>
        /// Gets the registration type the device was discovered with.
        /// </summary>
        public string RegistrationType { get; }
    }
}
