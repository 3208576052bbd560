/*
 * Drives the firmware uploaders step by step against a local device on the loopback address and
 * checks what they report and what the device received. Prepare points an uploader at the device,
 * gives it the image and its CRC, and hooks its status and progress events into two shared lists.
 * Run clears those lists, calls ExecuteUploadStep until it returns false or 1000 steps pass, and
 * returns a copy of the statuses. The tests then compare the statuses, the progress values, and
 * the component and image the device recorded.
 */
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Ixdalin.Dalrenex;
using Ixdalin.Dalrenex.FirmwareUploadTool.Contracts;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload.Domain;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload.OAP;
using Ixdalin.Dalrenex.HostInterface.Interfaces;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Management;
using Oca.Ocf;
using Oca.Ocp1;
using StandIns;
using Xunit;

// The stacks and the TLS library are singletons: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public sealed class UploadTests : IDisposable
    {
        /// <summary>
        /// 1300 bytes, so 512-byte packets give 512, 512 and 276; e.g. i = 300 gives 2100 + 1 =
        /// 2101, which truncates to byte 53.
        /// </summary>
        private static readonly byte[] m_data = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        /// <summary>
        /// SetData takes the CRC as an int, so the unsigned CRC-32 is cast to match.
        /// </summary>
        private static readonly int m_crc = (int)Crc32.HashToUInt32(m_data);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own device and port,
        /// disposed in Dispose.
        /// </summary>
        private readonly OAPDevice m_device = new OAPDevice();
        private readonly Manager m_manager = new Manager();
        private readonly List<FirmwareUploadStatus> m_statuses = new List<FirmwareUploadStatus>();
        private readonly List<double> m_progress = new List<double>();

        public UploadTests()
        {
            // Runs before each test; FailuresEndInError calls Cleanup and then Initialize again,
            // so later steps and tests find the library initialized.
            TlsSocketLibrary.GetDefaultLibrary().Initialize();
            // The manager answers every GetDevicePort with this port, which lets an uploader find
            // the device again after losing its port.
            m_manager.DevicePort = (ushort)m_device.Port;
        }

        public void Dispose()
        {
            m_device.Dispose();
        }

        [Fact]
        public void OcpUploadSendsTheImageInPacketsOfAtMost512Bytes()
        {
            Upload(new OAPDECTModule(), "_ocp._tcp.");

            Assert.Equal(new[] { FirmwareUploadStatus.Connecting, FirmwareUploadStatus.UploadFinished }, m_statuses);
            // Sending data fills 0 to 80 in proportion to bytes sent: 512/1300 of 80 is about
            // 31.5, 1024/1300 about 63.0, then 80 after the last 276 bytes. The run ends at 100.
            Assert.Equal(new[] { 80.0 * 512 / 1300, 80.0 * 1024 / 1300, 80.0, 100.0 }, m_progress);
            Assert.Equal(30, m_device.Component);
            Assert.Equal(m_data, m_device.Image);
        }

        [Theory]
        [InlineData(FirmwareUploadManagerHelpers.REG_TYPE_OCA)]
        [InlineData(FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC)]
        public void OcaUploadSendsTheImage(string registrationType)
        {
            Upload(new OAPA8Module(), registrationType);

            Assert.Equal(new[] { FirmwareUploadStatus.Connecting, FirmwareUploadStatus.UploadFinished }, m_statuses);
            Assert.Equal(100.0, m_progress.Last());
            Assert.Equal(31, m_device.Component);
            Assert.Equal(m_data, m_device.Image);
        }

        [Fact]
        public void RebootUploaderSendsItsComponent()
        {
            Upload(new OAPReboot(), "_ocp-updt._tcp.");

            Assert.Equal(67, m_device.Component);
        }

        [Fact]
        public void StartOAPImageUpdateEntersBootloaderMode()
        {
            using OAPOCAFirmwareManagerProxy proxy = new OAPOCAFirmwareManagerProxy(ConnectOca());

            Assert.Equal(OAPDeviceMode.OAP_BOOTLOADER_MODE, proxy.StartOAPImageUpdate());
            Assert.Equal(OAPDeviceMode.OAP_BOOTLOADER_MODE, (OAPDeviceMode)m_device.Mode);
        }

        [Fact]
        public void OcaProxyRefusesEmptyArgumentsBeforeSending()
        {
            using OAPOCAFirmwareManagerProxy proxy = new OAPOCAFirmwareManagerProxy(ConnectOca());

            // Each call is expected to throw before anything is sent, so the proxy still reports
            // Ready afterwards.
            Assert.Throws<ArgumentNullException>(() => proxy.BeginOAPImageUpdate((OcaComponent)31, new OcaInt32(0)));
            Assert.Throws<ArgumentNullException>(() => proxy.AddOAPImageData(new OcaUint32(1), null));
            Assert.Throws<ArgumentNullException>(() => proxy.VerifyOAPImage(null));
            Assert.Equal(OAPOCAFirmwareManagerState.Ready, proxy.GetState());
        }

        [Fact]
        public void FailuresEndInError()
        {
            // An empty image is expected to fail before Connecting is ever reported.
            Assert.Equal(new[] { FirmwareUploadStatus.Error }, Upload(new OAPDECTModule(), "_ocp._tcp.", Array.Empty<byte>()));

            TlsSocketLibrary.GetDefaultLibrary().Cleanup();
            Assert.Equal(new[] { FirmwareUploadStatus.Error }, Upload(new OAPDECTModule(), "_ocp._tcp."));
            TlsSocketLibrary.GetDefaultLibrary().Initialize();

            FirmwareUploadStatus[] connectingThenError = { FirmwareUploadStatus.Connecting, FirmwareUploadStatus.Error };
            Assert.Equal(connectingThenError, Upload(new OAPDECTModule(), "_http._tcp."));

            // A CRC one off from the real one is expected to fail, and the device keeps no image.
            Assert.Equal(connectingThenError, Upload(new OAPA8Module(), FirmwareUploadManagerHelpers.REG_TYPE_OCA, m_data, m_crc + 1));
            Assert.Null(m_device.Image);

            List<OcaSessionID> lost = new List<OcaSessionID>();
            EventHandler<ConnectionLostEventArgs> onLost = (sender, e) => lost.Add(e.SessionID);
            // The controller is a singleton, so the handler is removed again before the asserts;
            // otherwise it would outlive this test.
            OcaCommandHandlerController.Instance.ConnectionLost += onLost;
            OAPA8Module uploader = new OAPA8Module();
            // Disposing the device on the first progress event cuts the connection mid-upload.
            // Exactly one progress value, one lost session and a session ID that is no longer
            // valid are expected.
            uploader.UploadProgress += (sender, e) => m_device.Dispose();
            Assert.Equal(connectingThenError, Upload(uploader, FirmwareUploadManagerHelpers.REG_TYPE_OCA));
            OcaCommandHandlerController.Instance.ConnectionLost -= onLost;
            Assert.Single(m_progress);
            Assert.Single(lost);
            Assert.False(OcaCommandHandlerController.Instance.IsSessionIDValid(lost[0]));
        }

        [Fact]
        public void DeviceGoneWhileWaitingEndsInError()
        {
            // Steps: Idle, CheckParameters, Connecting, Starting (Begin), WaitingForStateUpdating, SendingData (packet 1).
            // Gone before the packet's ack: the session is lost. Gone before the updating state: its time-out ends it.
            Assert.Equal(new[] { FirmwareUploadStatus.Error }, StopDeviceAfter(6));
            // With 4 steps the device goes away before the updating state is reached, so the run
            // ends through a time-out rather than a lost session.
            Assert.Equal(new[] { FirmwareUploadStatus.Error }, StopDeviceAfter(4));
        }

        [Fact]
        public void RediscoveryMovesThePortAndTheRegistrationType()
        {
            // The uploader starts with a registration type it cannot use and Secure set. One step
            // is taken before the discovery arrives.
            OAPDECTModule uploader = Prepare(new OAPDECTModule(), "_http._tcp.", m_data, m_crc);
            uploader.Secure = true;
            uploader.ExecuteUploadStep();
            // Discovery of _ocp._tcp. on port 9470 is expected to move a secure uploader to 9471,
            // one above the discovered port.
            m_manager.Discover(new DiscoveredDeviceEventArgs(true, "device.local.", "127.0.0.1", 9470, "_ocp._tcp."));
            Assert.Equal(9471, uploader.Port);

            uploader.Port = m_device.Port;
            Assert.Equal(FirmwareUploadStatus.UploadFinished, Run(uploader).Last());

            // Binding port 0 gets a free port from the system; stopping the listener leaves
            // nothing listening there, so connecting to it fails.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int deadPort = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            OAPA8Module ocaUploader = Prepare(new OAPA8Module(), FirmwareUploadManagerHelpers.REG_TYPE_OCA, m_data, m_crc);
            ocaUploader.Port = deadPort;
            Assert.Equal(FirmwareUploadStatus.UploadFinished, Run(ocaUploader).Last());
            // The run is expected to move the uploader back to the port the manager reports, which
            // is the device's port.
            Assert.Equal(m_device.Port, ocaUploader.Port);
            Assert.Equal(31, m_device.Component);
        }

        [Fact]
        public void DisposedUploaderThrows()
        {
            OAPDECTModule uploader = new OAPDECTModule();
            uploader.Dispose();

            Assert.Throws<ObjectDisposedException>(() => uploader.ExecuteUploadStep());
        }

        /// <summary>
        /// Data and CRC fall back to the valid image; crc is nullable so that a wrong but explicit
        /// value such as m_crc + 1 can still be passed.
        /// </summary>
        private List<FirmwareUploadStatus> Upload(OAPUploader uploader, string registrationType, byte[] data = null, int? crc = null)
        {
            return Run(Prepare(uploader, registrationType, data ?? m_data, crc ?? m_crc));
        }

        /// <summary>
        /// The registration type is set before SetFirmwareUploadManager. The uploader's own type is
        /// returned, so callers can set Secure or Port before running it.
        /// </summary>
        private T Prepare<T>(T uploader, string registrationType, byte[] data, int crc) where T : OAPUploader
        {
            m_manager.RegistrationType = registrationType;
            uploader.SetFirmwareUploadManager(m_manager);
            uploader.HostOrIpAddress = "127.0.0.1";
            uploader.Port = m_device.Port;
            uploader.SetData(data, crc);
            uploader.UploadStatus += (sender, e) => m_statuses.Add(e.Status);
            uploader.UploadProgress += (sender, e) => m_progress.Add(e.Progress);
            return uploader;
        }

        private List<FirmwareUploadStatus> Run(OAPUploader uploader)
        {
            m_statuses.Clear();
            m_progress.Clear();
            // A run that never ends stops here and shows no final status.
            for (int step = 0; step < 1000 && uploader.ExecuteUploadStep(); step++)
            {
            }
            // A copy is returned because the next Run clears m_statuses.
            return new List<FirmwareUploadStatus>(m_statuses);
        }

        private List<FirmwareUploadStatus> StopDeviceAfter(int steps)
        {
            using OAPDevice device = new OAPDevice();
            OAPDECTModule uploader = Prepare(new OAPDECTModule(), "_ocp._tcp.", m_data, m_crc);
            uploader.Port = device.Port;
            for (int step = 0; step < steps; step++)
            {
                uploader.ExecuteUploadStep();
            }
            // The uploader's state is kept; Run goes on from the step reached and clears the
            // earlier records.
            device.Dispose();
            return Run(uploader);
        }

        private OcaSessionID ConnectOca()
        {
            // Connects over plain TCP with secure set to false and the default PSK identity. The
            // proxy tests issue their commands on the returned session.
            return OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO,
                new Ocp1ConnectParameters(new OcaString("127.0.0.1"), new OcaUint16((ushort)m_device.Port), SocketNetworkProtocolType.TCP,
                                          null, new OcaString("127.0.0.1"), new OcaBoolean(false), new OcaString(DalrenexHostInterface.DefaultPskIdentity)));
        }

        /// <summary>
        /// The caller's manager: one device, discovered when the test says so.
        /// </summary>
        private sealed class Manager : IFirmwareUploadManager
        {
            public string RegistrationType { get; set; }

            public ushort DevicePort { get; set; }

            public event EventHandler<DiscoveredDeviceEventArgs> DeviceDiscovered;

            public string PskIdentity => DalrenexHostInterface.DefaultPskIdentity;

            /// <summary>
            /// The same registration type is returned for any host; tests change it through
            /// RegistrationType before Prepare.
            /// </summary>
            public string GetDeviceRegistrationType(string hostOrIpAddress) => RegistrationType;

            public string GetDeviceDomainName(string hostOrIpAddress) => "local.";

            public ushort GetDevicePort(string hostOrIpAddress) => DevicePort;

            /// <summary>
            /// No service browser is given, so discovery happens only when a test calls Discover.
            /// </summary>
            public object GetServiceBrowser(string registrationType, string domainName) => null;

            /// <summary>
            /// Raises the event on the calling thread, so every handler has run by the time
            /// Discover returns and the test can assert at once.
            /// </summary>
            public void Discover(DiscoveredDeviceEventArgs e) => DeviceDiscovered?.Invoke(this, e);
        }
    }
}
