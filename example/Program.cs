/*
 * Reads a firmware image file, computes its CRC-32, and uploads it to a local OAPDevice through an
 * uploader picked by the second argument. A Manager supplies the registration type from the third
 * argument and the device's port. The upload runs step by step until it finishes, then the program
 * prints what the device holds. The exit code comes from the last status the uploader reported.
 */
using System;
using System.IO;
using System.IO.Hashing;
using Ixdalin.Dalrenex.FirmwareUploadTool.Contracts;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload.Domain;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload.OAP;
using Ixdalin.Dalrenex.HostInterface.Interfaces;
using StandIns;

namespace Example
{
    /// <summary>
    /// Uploads an image to the device stand-in: Example IMAGE (DECT|A8|Reboot) REGISTRATION_TYPE
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any argument count other than three exits with 2, which keeps usage errors apart
            // from a failed upload (1).
            if (3 != args.Length)
            {
                Console.Error.WriteLine("usage: Example IMAGE (DECT|A8|Reboot) REGISTRATION_TYPE, e.g. _ocp._tcp. or _oca._tcp.");
                return 2;
            }

            // The TLS library is initialized before the device and uploader are created and
            // cleaned up only after the upload loop ends.
            TlsSocketLibrary.GetDefaultLibrary().Initialize();
            byte[] data = File.ReadAllBytes(args[0]);
            // In the default unchecked context the cast keeps the bits, so 0xFFFFFFFF becomes -1.
            int crc = (int)Crc32.HashToUInt32(data);

            using OAPDevice device = new OAPDevice();
            using OAPUploader uploader = args[1] switch
            {
                "DECT" => new OAPDECTModule(),
                "A8" => new OAPA8Module(),
                _ => new OAPReboot()
            };
            // Error is the starting value, so if no status event fires the exit code is 1.
            FirmwareUploadStatus status = FirmwareUploadStatus.Error;

            uploader.SetFirmwareUploadManager(new Manager(args[2], (ushort)device.Port));
            uploader.HostOrIpAddress = "127.0.0.1";
            uploader.Port = device.Port;
            uploader.SetData(data, crc);
            // The handler prints each status and also stores it, so only the last reported status
            // decides the exit code.
            uploader.UploadStatus += (sender, e) => Console.WriteLine("status {0}", status = e.Status);
            uploader.UploadProgress += (sender, e) => Console.WriteLine("progress {0:0.#}", e.Progress);

            // Each call performs one step, and the loop stops when a call returns false.
            while (uploader.ExecuteUploadStep())
            {
            }

            // If the device never received an image, both its length and its CRC print as 0.
            Console.WriteLine("device holds component {0}, {1} bytes, CRC {2:x8}", device.Component,
                              device.Image?.Length ?? 0, device.Image == null ? 0 : Crc32.HashToUInt32(device.Image));
            TlsSocketLibrary.GetDefaultLibrary().Cleanup();
            return FirmwareUploadStatus.Error == status ? 1 : 0;
        }

        /// <summary>
        /// The upload tool's manager: knows the one device on this machine.
        /// </summary>
        private sealed class Manager : IFirmwareUploadManager
        {
            private readonly string m_registrationType;
            private readonly ushort m_port;

            public Manager(string registrationType, ushort port)
            {
                m_registrationType = registrationType;
                m_port = port;
            }

#pragma warning disable CS0067 // The one device here is never rediscovered.
            public event EventHandler<DiscoveredDeviceEventArgs> DeviceDiscovered;
#pragma warning restore CS0067

            public string PskIdentity => DalrenexHostInterface.DefaultPskIdentity;

            public string GetDeviceRegistrationType(string hostOrIpAddress) => m_registrationType;

            public string GetDeviceDomainName(string hostOrIpAddress) => "local.";

            public ushort GetDevicePort(string hostOrIpAddress) => m_port;

            /// <summary>
            /// Returning null means no service browser is offered, because the single device's
            /// address and port are already fixed.
            /// </summary>
            public object GetServiceBrowser(string registrationType, string domainName) => null;
        }
    }
}
