using System;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Contracts
{
    /// <summary>
    /// The upload tool's manager, as an uploader sees it. Its caller implements it and hands it to the uploader.
    /// </summary>
    public interface IFirmwareUploadManager
    {
        /// <summary>
        /// Signalled when a device is discovered on the network.
        /// </summary>
        event EventHandler<DiscoveredDeviceEventArgs> DeviceDiscovered;

        /// <summary>
        /// Gets the PSK identity for secure connections.
        /// </summary>
        string PskIdentity { get; }

        /// <summary>
        /// Gets the registration type the device was discovered with, e.g. <c>_ocp._tcp.</c>.
        /// </summary>
        string GetDeviceRegistrationType(string hostOrIpAddress);

        /// <summary>
        /// Gets the domain the device was discovered in.
        /// </summary>
        string GetDeviceDomainName(string hostOrIpAddress);

        /// <summary>
        /// Gets the port the device was last discovered on.
        /// </summary>
        ushort GetDevicePort(string hostOrIpAddress);

        /// <summary>
        /// Gets the service browser for a registration type and domain, or <see langword="null"/>.
        /// </summary>
        object GetServiceBrowser(string registrationType, string domainName);
    }
}
