/*
 * Uploads one firmware component to one device as a state machine that the caller drives by
 * calling ExecuteUploadStep again and again until it returns false. The steps run in order: check
 * the parameters, connect over the OCP or the OCA stack (chosen by the device's registration
 * type), begin the update, and send the image in packets of at most 512 bytes, waiting for a
 * received acknowledgement after each one. Then the device is asked to verify the CRC, the
 * uploader waits for the device to report operational, and the session is closed. Progress and the
 * final outcome are reported through the UploadProgress and UploadStatus events. Discovery and
 * connection-lost events from shared controllers can change the port, the registration type or the
 * session between steps. Subclasses only say which component is uploaded.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Net.Security;

using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.Proxies;
using Oca.Ocf;
using Oca.Ocp1;
using Oca.HostInterface.Interfaces;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Occ.Interfaces.Framework;
using Oca.Occ.Interfaces.Management;
using Oca.Occ.Proxies;
using Oca.Occ.Proxies.Agents.AudioProcessing;
using Oca.Occ.Proxies.Agents.Management;
using Oca.Occ.Proxies.Managers;

using Ixdalin.Dalrenex;
using Ixdalin.Dalrenex.DataTypes;
using Ixdalin.Dalrenex.Helpers;
using Ixdalin.Dalrenex.HostInterface.Interfaces;
using Ixdalin.CAP.OCP.IBonjourServices;
using Ixdalin.Dalrenex.FirmwareUploadTool.Contracts;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload.Domain;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.OAP
{
    /// <summary>
    /// The state of an OAP uploader.
    /// </summary>
    enum UploadState
    {
        /// <summary>
        /// Idle
        /// </summary>
        Idle = 0,
        /// <summary>
        /// Entered after the Idle step has subscribed to the connection-lost and discovery events;
        /// it checks the data and the TLS library before any network work.
        /// </summary>
        CheckParameters = 1,
        /// <summary>
        /// Repeated on every step until a session opens or 120 s have passed since the first
        /// attempt.
        /// </summary>
        Connecting = 2,
        /// <summary>
        /// Runs once and sends the begin command on the newly opened session.
        /// </summary>
        Starting = 3,
        WaitingForReconnect = 4,
        StartComponentUpdate = 5,
        /// <summary>
        /// Polls the device until it reports the updating state, for at most 10 s.
        /// </summary>
        WaitingForStateUpdating = 6,
        /// <summary>
        /// SendingData and WaitForStatusReceived alternate once per packet until every byte has
        /// been acknowledged.
        /// </summary>
        SendingData = 7,
        WaitForStatusReceived = 8,
        /// <summary>
        /// Runs once after the last acknowledgement and asks the device to check the CRC.
        /// </summary>
        VerifyingData = 9,
        /// <summary>
        /// Polls the device until it reports operational, for at most 60 s.
        /// </summary>
        WaitForStateOperational=10,
        /// <summary>
        /// Closes the proxy and the session. Successful uploads pass through here, and so do
        /// failures that occur after a connection was made.
        /// </summary>
        Ending = 11,
        /// <summary>
        /// Detaches the event handlers, raises the final status and makes ExecuteUploadStep return
        /// false.
        /// </summary>
        Finished = 12
    }

    /// <summary>
    /// This class handles an upload for <see cref="OpenAudioProtocol"/>.
    /// </summary>
    /// <remarks>
    /// This class provides the basic uploader functionality for OAP. Inherited classes defined the uploaded component for the device.
    /// </remarks>
    /// <seealso cref="Uploader"/>
    /// <seealso cref="Amp4Uploader"/>
    /// <seealso cref="Dante4Uploader"/>
    /// <seealso cref="AmpUploader"/>
    /// <seealso cref="DanteUploader"/>
    /// <seealso cref="AmpDspUploader"/>
    /// <seealso cref="DanteDspUploader"/>
    public abstract class OAPUploader : BaseClass
    {
        /// <summary>
        /// The structure holding all needed parameters for the general upload function.
        /// </summary>
        struct UploadParameters
        {
            /// <summary>
            /// The part of the overall progress that is covered by the data transport.
            /// </summary>
            public const double DATA_TRANSPORT_PROGRESS_PART = 80.0;

            /// <summary>
            /// Timeouts in milliseconds, each measured from the first step spent in its state.
            /// Connect allows 120 s to open the connection, the updating state gets 10 s, each
            /// packet acknowledgement gets 20 s, and the operational state gets 60 s.
            /// </summary>
            public const int INITIAL_CONNECT_TIME_OUT = 120000;
            public const int WAIT_RECONNECT_TIME_OUT  =  40000;
            public const int WAIT_UPDATING_TIME_OUT   =  10000;
            public const int WAIT_RECEIVED_TIME_OUT   =  20000;
            public const int ADD_DATA_TIME_OUT        = 600000;
            public const int WAIT_OPERATIONAL_TIME_OUT = 60000;

            /// <summary>
            /// Largest slice of m_data sent per AddOAPImageData call. A 1300-byte image goes out as
            /// packets of 512, 512 and 276 bytes.
            /// </summary>
            public const uint MAX_NUMBER_OF_BYTES_PER_PACKET = 512;
        }

        /// <summary>
        /// The name of this object.
        /// </summary>
        private static readonly string OBJECT_NAME = typeof(OAPUploader).Name;

        /// <summary>
        /// Backing fields for the connection properties. Connect reads them on each attempt, and
        /// m_port can also be rewritten by discovery events or by the OCA port lookup after a
        /// failed connect.
        /// </summary>
        private bool    m_useIpV6;
        private string  m_hostOrIpAddress;
        private int     m_port;
        private IPAddress m_localIPAddress;
        private bool    m_secure;

        /// <summary>
        /// Image bytes and CRC given by SetData. Only the array reference is stored, so changes the
        /// caller makes to the array are seen by packets cut later.
        /// </summary>
        private byte[] m_data;
        private uint   m_crc;

        /// <summary>
        /// Current step of the state machine. It starts at Idle, the enum's zero value, and only
        /// the step methods change it.
        /// </summary>
        private UploadState m_uploadState;

        /// <summary>
        /// Only the session that matches m_registrationType is opened. End and the connection-lost
        /// handlers set it back to its invalid value.
        /// </summary>
        private SessionID m_ocpSessionID;
        private OcaSessionID m_ocaSessionID;

        /// <summary>
        /// Created in Start on the open session and created again on each poll in
        /// WaitforOperational. End ends and disposes whichever proxy the field holds at that
        /// moment.
        /// </summary>
        private OAPFirmwareManagerProxy m_ocpFirmwareManagerProxy;
        private OAPOCAFirmwareManagerProxy m_ocaFirmwareManagerProxy;
        private OcaDeviceManagerProxy m_ocaDeviceManagerProxy;

        /// <summary>
        /// Device service type read from the upload manager in the Idle step, and possibly replaced
        /// later by OnDeviceDiscovered. Every step compares it with the OCP and OCA types to pick
        /// its branch; a null or unknown value makes the upload fail.
        /// </summary>
        private string m_registrationType;
        /// <summary>
        /// m_packetNumber is incremented before each send, so the first packet is number 1.
        /// m_bytesToSend holds the size of the packet waiting for acknowledgement. m_bytesSent
        /// counts the bytes acknowledged so far and is also the offset of the next slice.
        /// </summary>
        private uint m_packetNumber;
        private uint m_bytesToSend;
        private int m_bytesSent;
        /// <summary>
        /// Set by any failing step. Finish turns it into an Error status instead of UploadFinished.
        /// </summary>
        private bool m_bFailed;
        private int m_waitForReconfirmSent;


        /// <summary>
        /// Passed together with m_registrationType to GetServiceBrowser on each connection attempt.
        /// </summary>
        private string m_domainName;

        /// <summary>
        /// Gets or sets the component that is uploaded by this uploader.
        /// </summary>
        public abstract OcpComponent ComponentType
        {
            // Used in log messages, in event arguments and in the begin command. The OCA stack
            // casts it to OcaComponent, and the connect-timeout log casts it to DalrenexComponent.
            get;
            set;
        }

        #region IFirmwareUploadManager Implementation

        /// <summary>
        /// Source of the device's registration type, domain name, current port, service browser and
        /// PSK identity, and of discovery events. It may be null.
        /// </summary>
        private IFirmwareUploadManager m_firmwareUploadManager;

        /// <summary>
        /// Must be called before the first ExecuteUploadStep, because only the Idle step reads from
        /// the manager and subscribes to its discovery event. Without a manager the registration
        /// type stays null and Connect fails the upload.
        /// </summary>
        public void SetFirmwareUploadManager(IFirmwareUploadManager firmwareUploadManager)
        {
            m_firmwareUploadManager = firmwareUploadManager;
        }

        #endregion

        #region Uploader Implementation

        /// <summary>
        /// The event that is signalled if the upload status was changed.
        /// </summary>
        /// <remarks>
        /// The upload status is updated at the following times:
        /// <list type="bullet" >
        /// <item>When this uploader starts connecting to a device (status = <see cref="FirmwareUploadStatus.Connecting"/>).</item>
        /// <item>When the upload has finished successfully (status = <see cref="FirmwareUploadStatus.UploadFinished"/>).</item>
        /// <item>If the upload failed (status = <see cref="FirmwareUploadStatus.Error"/>).</item>
        /// </list>
        /// </remarks>
        /// <seealso cref="UploadEventArgs"/>
        public event EventHandler<UploadEventArgs> UploadStatus;

        /// <summary>
        /// The event that is signalled if the upload progress was changed.
        /// </summary>
        /// <seealso cref="ProgressEventArgs"/>
        public event EventHandler<ProgressEventArgs> UploadProgress;

        /// <summary>
        /// Gets the sender side number of simultaneous transfers this class allows while completing uploads simultaneously.
        /// </summary>
        /// <value>
        /// The number of simultaneous transfers.
        /// </value>
        public int MaximumConcurrentUploads
        {
            // Returns int.MaxValue, so this class sets no limit of its own on concurrent uploads.
            // After disposal it throws, like the other properties.
            get
            {
                if (!Disposed)
                {
                    return int.MaxValue;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if ipV6 should be used to establish communications.
        /// </summary>
        /// <remarks>
        /// If this value is changed while a connection is active, the value is only taken over on the next connection attempt.
        /// </remarks>
        public bool UseIpV6
        {
            get
            {
                if (!Disposed)
                {
                    return m_useIpV6;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            set
            {
                if (!Disposed)
                {
                    m_useIpV6 = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets or sets the IP address or the host name of the target.
        /// </summary>
        /// <remarks>
        /// If this value is changed while a connection is active, the value is only taken over on the next connection attempt.
        /// </remarks>
        public string HostOrIpAddress
        {
            get
            {
                if (!Disposed)
                {
                    return m_hostOrIpAddress;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            // The value is passed to the upload manager lookups and compared with discovered host
            // names and addresses, so it has to be set before the Idle step.
            set
            {
                if (!Disposed)
                {
                    m_hostOrIpAddress = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets or sets the port that should be used to establish communications.
        /// </summary>
        /// <remarks>
        /// If this value is changed while a connection is active, the value is only taken over on the next connection attempt.
        /// </remarks>
        public int Port
        {
            get
            {
                if (!Disposed)
                {
                    return m_port;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            // Written by OnDeviceDiscovered and by Connect after a failed OCA attempt, so the port
            // after an upload may differ from the one the caller set. Connect casts it to ushort,
            // so only values from 0 to 65535 fit.
            set
            {
                if (!Disposed)
                {
                    m_port = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets or sets the local IP address to be used for communications. Can be <see langword="null"/> if no local Ip address shall be
        /// required but this will most probably not work in most windows settings.
        /// </summary>
        /// <remarks>
        /// If this value is changed while a connection is active, the value is only taken over on the next connection attempt.
        /// </remarks>
        public IPAddress LocalIPAddress
        {
            get
            {
                if (!Disposed)
                {
                    return m_localIPAddress;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            set
            {
                if (!Disposed)
                {
                    m_localIPAddress = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if secure connections should be established (only defined as flag here to ease common code).
        /// </summary>
        /// <remarks>
        /// If this value is changed while a connection is active, the value is only taken over on the next connection attempt.
        /// </remarks>
        public bool Secure
        {
            get
            {
                if (!Disposed)
                {
                    return m_secure;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            // Read by Connect for both stacks. OnDeviceDiscovered also reads it and maps an
            // announced port of 9470 to 9471 when it is set.
            set
            {
                if (!Disposed)
                {
                    m_secure = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Sets the upload data and CRC for the file.
        /// </summary>
        /// <param name="data">The data to be uploaded to the device.</param>
        /// <param name="crc">The CRC value over the data to be uploaded.</param>
        public void SetData(byte[] data, int crc)
        {
            // The CRC arrives as an int and is stored as a uint for the verify call. In an
            // unchecked context the bits are kept, so -1 becomes 4294967295. Call this before the
            // CheckParameters step, which fails the upload on a null or empty array.
            if (!Disposed)
            {
                m_data = data;
                m_crc = (uint)crc;
            }
            else
            {
                throw new ObjectDisposedException(OBJECT_NAME);
            }
        }

        /// <summary>
        /// Executes the next step of an ongoing upload or starts a new upload process.
        /// </summary>
        /// <remarks>This method does not block.</remarks>
        /// <returns><see langword="true"/> if the upload is still going, otherwise <see langword="false"/>.</returns>
        public bool ExecuteUploadStep()
        {
            // Each call runs exactly one step for the current state. It returns true until the
            // call that handles Finished, so the caller keeps calling until it gets false.
            if (!Disposed)
            {
                bool bTransferContinues = true;

                switch (m_uploadState)
                {
                    // The handlers subscribed here on the shared controllers are removed only in
                    // the Finished case. Failure paths also reach that case (through Ending or
                    // directly), so the handlers stay attached for the whole upload.
                    case UploadState.Idle:

                        OcpCommandHandlerController.Instance.ConnectionLost += OnOcpConnectionLost;
                        OcaCommandHandlerController.Instance.ConnectionLost += OnOcaConnectionLost;

                        // Reset at the start of every upload.
                        m_waitForReconfirmSent = 0;

                        // Without a manager the registration type and domain name stay unset and
                        // no discovery events arrive, which later makes Connect fail.
                        if (m_firmwareUploadManager != null)
                        {
                            m_registrationType  = m_firmwareUploadManager.GetDeviceRegistrationType(HostOrIpAddress);
                            m_domainName        = m_firmwareUploadManager.GetDeviceDomainName(HostOrIpAddress);
                            m_firmwareUploadManager.DeviceDiscovered += OnDeviceDiscovered;
                        }

                        // The Idle step does no network work; the checks begin on the next call.
                        m_uploadState = UploadState.CheckParameters;
                        break;

                    case UploadState.CheckParameters:
                        CheckParameters();
                        break;

                    case UploadState.Connecting:
                        Connect();
                        break;

                    case UploadState.Starting:
                        Start();
                        break;

                    case UploadState.WaitingForStateUpdating:
                        WaitForStateUpdating();
                        break;

                    case UploadState.SendingData:
                        SendData();
                        break;

                    case UploadState.VerifyingData:
                        VerifyData();
                        break;

                    case UploadState.WaitForStateOperational:
                        WaitforOperational();
                        break;

                    case UploadState.WaitForStatusReceived:
                        WaitForStatusReceived();
                        break;

                    case UploadState.Ending:
                        End();
                        break;

                    // The handlers are detached before Finish raises the final events, so
                    // listeners see the outcome after this uploader has stopped watching the
                    // controllers.
                    case UploadState.Finished:

                        OcpCommandHandlerController.Instance.ConnectionLost -= OnOcpConnectionLost;
                        OcaCommandHandlerController.Instance.ConnectionLost -= OnOcaConnectionLost;

                        if (m_firmwareUploadManager != null)
                        {
                            m_firmwareUploadManager.DeviceDiscovered -= OnDeviceDiscovered;
                        }

                        Finish();
                        // This is the only place the loop stops; Finished is reached from Ending
                        // or directly from a failed check.
                        bTransferContinues = false;
                        break;
                }

                return bTransferContinues;
            }
            else
            {
                throw new ObjectDisposedException(OBJECT_NAME);
            }
        }

        /// <summary>
        /// See <see cref="BaseClass.Dispose(bool)"/>.
        /// </summary>
        /// <remarks>
        /// Releases the unmanaged resources used by this class and optionally releases the managed resources.
        /// </remarks>
        /// <param name="disposing">
        /// <see langword="true"/> to release both managed and unmanaged resources; <see langword="false"/> to release only unmanaged resources.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The proxies are disposed only when disposing is true, but the fields are cleared in
            // both cases. base.Dispose runs in the finally block even if a proxy's Dispose throws.
            try
            {
                if (!Disposed)
                {
                    if (disposing)
                    {
                        if (null != m_ocpFirmwareManagerProxy)
                        {
                            m_ocpFirmwareManagerProxy.Dispose();
                        }

                        if (null != m_ocaDeviceManagerProxy)
                        {
                            m_ocaDeviceManagerProxy.Dispose();
                        }

                        if (null != m_ocaFirmwareManagerProxy)
                        {
                            m_ocaFirmwareManagerProxy.Dispose();
                        }
                    }

                    m_ocpFirmwareManagerProxy = null;
                    m_ocaDeviceManagerProxy   = null;
                    m_ocaFirmwareManagerProxy = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        #endregion

        #region Private Implementations

        /// <summary>
        /// Checks the parameter for the upload process.
        /// </summary>
        private void CheckParameters()
        {
            // The data check comes first, and the TLS library check is skipped if it fails, so
            // only the first problem is logged. The TLS library is checked even when Secure is
            // false.
            bool ok = true;

            if ((null == m_data) || (0 == m_data.Length))
            {
                OcfHostInterface.LogWarning("No data to be sent to {0}:{1} for component {2}",
                                            HostOrIpAddress, Port, ComponentType);

                ok = false;
            }

            if (ok && !TlsSocketLibrary.GetDefaultLibrary().Initialized)
            {
                OcfHostInterface.LogError("TLS Socket library not initialized.");

                ok = false;
            }

            if (ok)
            {
                // Connecting status is raised here, before any attempt, so listeners see it even
                // if Connect later times out.
                NotifyUploadStatus(FirmwareUploadStatus.Connecting);

                m_uploadState = UploadState.Connecting;
            }
            else
            {
                // Parameter failures go straight to Finished, because no connection exists yet
                // that would need closing.
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// DateTime.MinValue marks a timer that has not started. Each waiting step stamps the time
        /// on its first call and then compares the elapsed milliseconds with its timeout.
        /// </summary>
        DateTime m_startInitialConnectTime = DateTime.MinValue;
        List<uint> m_receivedResponses = new List<uint> ();


        DateTime m_startDisconnectTime      = DateTime.MinValue;
        DateTime m_startReconnectTime       = DateTime.MinValue;
        DateTime m_startWaitReconnectTime   = DateTime.MinValue;
        DateTime m_startWaitUpdatingTime    = DateTime.MinValue;
        DateTime m_startWaitReceivedTime    = DateTime.MinValue;
        DateTime m_startAddImageDataCommandTime = DateTime.MinValue;
        DateTime m_startOperationalTime = DateTime.MinValue;

        /// <summary>
        /// Starts a connection to the Dalrenex device.
        /// </summary>
        private void Connect()
        {
            //Start connection timeout
            if (DateTime.MinValue == m_startInitialConnectTime)
            {
                m_startInitialConnectTime = DateTime.Now;
            }

            // The window is measured from the first attempt, not the latest one, so retries stop
            // 120 s after the first Connecting step. A failed attempt leaves the state at
            // Connecting, and the next step retries with no pause.
            if ((DateTime.Now - m_startInitialConnectTime).TotalMilliseconds <= UploadParameters.INITIAL_CONNECT_TIME_OUT)
            {
                OcfHostInterface.LogInfo("Trying to make a{0} connection to {1}:{2}",
                                         m_secure ? " secure" : "n insecure",
                                         HostOrIpAddress,
                                         Port);

                // OCP branch. The manager's service browser is passed as an IServiceBrowser; the
                // as cast gives null if the manager returns another type, and the browser is also
                // null when there is no manager.
                if (("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                    || ("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
                {
                    IServiceBrowser serviceBrowser = null;

                    if (null != m_firmwareUploadManager)
                    {
                        serviceBrowser = m_firmwareUploadManager.GetServiceBrowser(m_registrationType, m_domainName) as IServiceBrowser;
                    }

                    m_ocpSessionID = OcpCommandHandlerController.Instance.Connect(HostOrIpAddress,
                                                                                  (ushort)Port,
                                                                                  m_secure,
                                                                                  false,
                                                                                  serviceBrowser);

                    // Only a valid session advances to Starting; otherwise the state stays
                    // Connecting for another try.
                    if (SessionID.INVALID != m_ocpSessionID)
                    {
                        OcfHostInterface.LogInfo("Connected to {0}:{1}", HostOrIpAddress, Port);

                        m_uploadState = UploadState.Starting;
                    }
                }
                else if ((FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                         || (FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
                {
                    //We assume that this value is not neccesserial but we are cleaning up anayway
                    m_ocaSessionID = OcaSessionID.Invalid;

                    DalrenexServiceBrowser serviceBrowser = null;
                    // The host's default PSK identity is used unless a manager is present, in
                    // which case the manager's identity replaces it.
                    string pskIdentity = DalrenexHostInterface.DefaultPskIdentity;

                    if (null != m_firmwareUploadManager)
                    {
                        serviceBrowser = m_firmwareUploadManager.GetServiceBrowser(m_registrationType, m_domainName) as DalrenexServiceBrowser;
                        pskIdentity = m_firmwareUploadManager.PskIdentity;
                    }
                    else
                    {
                        OcfHostInterface.LogWarning("Firmware manager == NULL");
                    }

                    OcaConnectParameters connectParameters = new Ocp1ConnectParameters(new OcaString(HostOrIpAddress),
                                                                                       new OcaUint16((ushort)Port),
                                                                                       SocketNetworkProtocolType.TCP,
                                                                                       serviceBrowser,
                                                                                       new OcaString(HostOrIpAddress),
                                                                                       new OcaBoolean(m_secure),
                                                                                       new OcaString(pskIdentity));

                    m_ocaSessionID = OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO,
                                                                                  connectParameters);

                    // A valid session moves on to Starting. An invalid one keeps the state at
                    // Connecting, and the OCA branch then refreshes the port.
                    if (OcaSessionID.Invalid != m_ocaSessionID)
                    {
                        OcfHostInterface.LogInfo("Connected to {0}:{1} secure {2} (session = {3})",
                                                 HostOrIpAddress,
                                                 Port,
                                                 m_secure,
                                                 m_ocaSessionID);

                        m_uploadState = UploadState.Starting;
                    }
                    else
                    {
                        // Check whether the configured port for this device is still valid
                        if (null != m_firmwareUploadManager)
                        {
                            // After a failed OCA attempt, the port the manager now reports for the
                            // device replaces Port, so the next retry goes there. The 120 s window
                            // is not restarted.
                            ushort newPort = m_firmwareUploadManager.GetDevicePort(m_hostOrIpAddress);
                            if (newPort != Port)
                            {
                                OcfHostInterface.LogInfo("Device {0} detected a port change from port {1} to port {2}",
                                                         HostOrIpAddress,
                                                         Port,
                                                         newPort);

                                Port = newPort;
                            }
                        }
                    }   
                }
                else
                {
                    // A registration type that matches neither stack, including null when no
                    // manager was set, fails at once without retrying.
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                    OcfHostInterface.LogError("Unknown registration type {0} during Connect on {1}:{2}",
                                              m_registrationType,
                                              HostOrIpAddress,
                                              Port);
                }
            }
            else
            {
                // Reached on the first step after 120 s have passed since the first attempt,
                // whichever stack was being tried.
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Could not connect to upload {0} on {1}:{2}",
                                          (DalrenexComponent)ComponentType,
                                          HostOrIpAddress,
                                          Port);
            }
        }

        /// <summary>
        /// Starts the upload on the device.
        /// </summary>
        private void Start()
        {
            // Runs once per upload. The OCP begin call gets the whole image array, while the OCA
            // begin call gets only its length. On both stacks the packets are then sent by
            // SendData.
            if (("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                || ("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                m_ocpFirmwareManagerProxy = new OAPFirmwareManagerProxy(m_ocpSessionID);

                //Starting sending the data

                OcpStatus status = m_ocpFirmwareManagerProxy.BeginOAPComponentUpdate(ComponentType, m_data);

                // A rejected begin fails straight to Finished, while an accepted one moves to
                // polling for the updating state.
                if (OcpStatus.STATUS_OK == status)
                {
                    OcfHostInterface.LogInfo("BeginOAPComponentUpdate sent successfully for {0} and  size {1}", ComponentType, m_data.Length);

                    m_uploadState = UploadState.WaitingForStateUpdating;
                }
                else
                {
                    OcfHostInterface.LogInfo("BeginOAPComponentUpdate sent failed for {0}", ComponentType);

                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                }
            }
            else if ((FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || (FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                m_ocaFirmwareManagerProxy = new OAPOCAFirmwareManagerProxy (m_ocaSessionID);

                //Starting sending the data
                OcaStatus status = m_ocaFirmwareManagerProxy.BeginOAPImageUpdate((OcaComponent)ComponentType, new OcaInt32(m_data.Length));

                if (OcaStatus.OK == status)
                {
                    OcfHostInterface.LogInfo("BeginOAPComponentUpdate sent successfully for {0} and  size {1}", ComponentType, m_data.Length);

                    m_uploadState = UploadState.WaitingForStateUpdating;
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                    OcfHostInterface.LogError("Starting upload {0} on {1}:{2} failed", ComponentType,
                                              HostOrIpAddress,
                                              Port);
                }
            }
        }

        /// <summary>
        /// Waits until the proper updating state is reached on the device.
        /// </summary>
        private void WaitForStateUpdating()
        {
            // Polls the firmware manager state until it reports updating, pausing 500 ms between
            // polls; about 20 polls fit in the 10 s window. A timeout goes to Ending, so the proxy
            // and session are closed before Finished.
            if (("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || ("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                if (DateTime.MinValue == m_startWaitUpdatingTime)
                {
                    m_startWaitUpdatingTime = DateTime.Now;
                }

                //Waiting for updating state. Programmer time out if update state does not arrive
                DateTime currentTime = DateTime.Now;

                if ((currentTime - m_startWaitUpdatingTime).TotalMilliseconds <= UploadParameters.WAIT_UPDATING_TIME_OUT)
                {
                    OAPFirmwareManagerProxy.OcpOAPFirmwareManagerState state = m_ocpFirmwareManagerProxy.GetState();

                    if (OAPFirmwareManagerProxy.OcpOAPFirmwareManagerState.STATUS_UPDATING == state)
                    {
                        OcfHostInterface.LogInfo("STATUS_UPDATING received from {0}:{1}", HostOrIpAddress, Port);

                        m_uploadState = UploadState.SendingData;
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                }
            }
            else if ((FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || (FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                if (DateTime.MinValue == m_startWaitUpdatingTime)
                {
                    m_startWaitUpdatingTime = DateTime.Now;
                }

                //Waiting for updating state. Programmer time out if update state does not arrive
                DateTime currentTime = DateTime.Now;

                if ((currentTime - m_startWaitUpdatingTime).TotalMilliseconds <= UploadParameters.WAIT_UPDATING_TIME_OUT)
                {
                    OAPOCAFirmwareManagerState state = m_ocaFirmwareManagerProxy.GetState();

                    if (OAPOCAFirmwareManagerState.Updating == state)
                    {
                        OcfHostInterface.LogInfo("STATUS_UPDATING received from {0}:{1}", HostOrIpAddress, Port);

                        m_uploadState = UploadState.SendingData;
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                }
            }
            else
            {
                // A registration type other than OCP or OCA fails here straight to Finished,
                // without the Ending step.
                OcfHostInterface.LogWarning("Device on {0}:{1} not in updating state", HostOrIpAddress, Port, UploadParameters.WAIT_UPDATING_TIME_OUT / 1000);

                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Initiates the data transfer.
        /// </summary>
        private void SendData()
        {
            // Cuts the next slice of at most 512 bytes starting at m_bytesSent, sends it under the
            // next packet number, and then waits for its acknowledgement. m_bytesSent moves
            // forward only after that acknowledgement, in WaitForStatusReceived. For a 1300-byte
            // image the slices are bytes 0 to 511, 512 to 1023 and 1024 to 1299, sent as packets
            // 1, 2 and 3.
            if (("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                // The OCP branch first checks that OnOcpConnectionLost has not invalidated the
                // session; a lost session ends the upload as failed.
                if (OcpCommandHandlerController.Instance.IsSessionIDValid(m_ocpSessionID))
                {
                    m_bytesToSend = (uint)(m_data.Length - m_bytesSent);
                    // The slice is capped at the remaining byte count, so the last packet is
                    // shorter. This keeps m_bytesSent landing exactly on the data length.
                    if (UploadParameters.MAX_NUMBER_OF_BYTES_PER_PACKET < m_bytesToSend)
                    {
                        m_bytesToSend = UploadParameters.MAX_NUMBER_OF_BYTES_PER_PACKET;
                    }

                    byte[] sendBytes = new byte[m_bytesToSend];
                    Array.Copy(m_data, m_bytesSent, sendBytes, 0, (int)m_bytesToSend);

                    m_packetNumber++;

                    // A false return from AddOAPImageData fails the upload; the packet is not
                    // resent.
                    if (false == m_ocpFirmwareManagerProxy.AddOAPImageData(m_packetNumber, sendBytes) )
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Ending;
                        OcfHostInterface.LogError("Could not asynchrously send out packet {0} for {1} to {2}:{3}", 
                                                  m_packetNumber,
                                                  ComponentType,
                                                  HostOrIpAddress,
                                                  Port);

                        m_startAddImageDataCommandTime = DateTime.MinValue;
                    }
                    else
                    {
                        m_uploadState = UploadState.WaitForStatusReceived;
                    }                   
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                }
            }
            else if ((FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || (FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                // The OCA branch sends without a session check. A lost session shows up as a
                // non-OK status here, or as an invalid session in WaitForStatusReceived.
                m_bytesToSend = (uint)(m_data.Length - m_bytesSent);
                if (UploadParameters.MAX_NUMBER_OF_BYTES_PER_PACKET < m_bytesToSend)
                {
                    m_bytesToSend = UploadParameters.MAX_NUMBER_OF_BYTES_PER_PACKET;
                }

                byte[] sendBytes = new byte[m_bytesToSend];
                Array.Copy(m_data, m_bytesSent, sendBytes, 0, (int)m_bytesToSend);

                m_packetNumber++;

                OcaStatus status = m_ocaFirmwareManagerProxy.AddOAPImageData(new OcaUint32(m_packetNumber), new OcaBlob(sendBytes));

                if (status != OcaStatus.OK)
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Could not asynchronously send out packet {0} for {1} to {2}:{3}", 
                                              m_packetNumber,
                                              ComponentType,
                                              HostOrIpAddress,
                                              Port);
                    m_startAddImageDataCommandTime = DateTime.MinValue;
                }
                else
                {
                    m_uploadState = UploadState.WaitForStatusReceived;
                }
            }
            else
            {
                m_bFailed = true;
                m_uploadState = UploadState.Ending;

                OcfHostInterface.LogError("Time out sending packet {0} for {1} to {2}:{3}", m_packetNumber,
                                          ComponentType,
                                          HostOrIpAddress,
                                          Port);

                m_startAddImageDataCommandTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Method to ensure that data transfer is sucessful
        /// </summary>
        private void WaitForStatusReceived()
        {
            // Polls with no pause until the device reports the packet as received. Each packet
            // gets 20 s from its first poll, and the timer is cleared only when moving on to the
            // next packet. On acknowledgement the packet size is added to m_bytesSent, and
            // progress is reported with 80 passed as the share given to data transport.
            if (("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                if (DateTime.MinValue == m_startWaitReceivedTime)
                {
                    m_startWaitReceivedTime = DateTime.Now;
                }

                DateTime currentTime = DateTime.Now;

                // The session check comes first, so a connection lost during the wait ends the
                // upload without waiting for the timeout.
                if (OcpCommandHandlerController.Instance.IsSessionIDValid(m_ocpSessionID))
                {
                    if ((currentTime - m_startWaitReceivedTime).TotalMilliseconds <= UploadParameters.WAIT_RECEIVED_TIME_OUT)
                    {
                        OAPFirmwareManagerProxy.OcpOAPFirmwareManagerState imageState = m_ocpFirmwareManagerProxy.GetState();

                        // Any other state keeps this step waiting; it does not count as a failure
                        // until the 20 s run out.
                        if (OAPFirmwareManagerProxy.OcpOAPFirmwareManagerState.STATUS_RECEIVED == imageState)
                        {
                            m_bytesSent += (int)m_bytesToSend;

                            NotifyUploadProgress(ProgressCalculator.CalculateProgress(0.0, UploadParameters.DATA_TRANSPORT_PROGRESS_PART, m_bytesSent, m_data.Length));

                            // Exact equality works because each packet is capped to the remaining
                            // bytes. With 1300 bytes, the acknowledgements bring m_bytesSent to
                            // 512, 1024 and 1300, and only the last one moves on to verification.
                            if (m_bytesSent == m_data.Length)
                            {
                                m_uploadState = UploadState.VerifyingData;
                            }
                            else
                            {
                                m_uploadState = UploadState.SendingData;

                                // Clearing the timer gives the next packet its own full 20 s.
                                m_startWaitReceivedTime = DateTime.MinValue;
                            }
                        }
                    }
                    else
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Ending;
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                }
            }
            else if ((FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || (FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                if (DateTime.MinValue == m_startWaitReceivedTime)
                {
                    m_startWaitReceivedTime = DateTime.Now;
                }

                DateTime currentTime = DateTime.Now;

                if (OcaCommandHandlerController.Instance.IsSessionIDValid(m_ocaSessionID))
                {
                    if ((currentTime - m_startWaitReceivedTime).TotalMilliseconds <= UploadParameters.WAIT_RECEIVED_TIME_OUT)
                    {
                        OAPOCAFirmwareManagerState imageState = m_ocaFirmwareManagerProxy.GetState();

                        if (OAPOCAFirmwareManagerState.Received == imageState)
                        {
                            m_bytesSent += (int)m_bytesToSend;

                            NotifyUploadProgress(ProgressCalculator.CalculateProgress(0.0, UploadParameters.DATA_TRANSPORT_PROGRESS_PART, m_bytesSent, m_data.Length));

                            if (m_bytesSent == m_data.Length)
                            {
                                m_uploadState = UploadState.VerifyingData;
                            }
                            else
                            {
                                m_uploadState = UploadState.SendingData;

                                m_startWaitReceivedTime = DateTime.MinValue;
                            }
                        }
                    }
                    else
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Ending;
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                }
            }
            else
            {
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Failed to receive ack for packet {0} ", m_packetNumber);
            }
        }

        /// <summary>
        /// Initiates the CRC check of the data to determine data integrety
        /// </summary>
        private void VerifyData()
        {
            // Asks the device to check the uploaded image against the CRC from SetData. A failed
            // verification only sets the failure flag; the upload still waits for the operational
            // state and then ends, and Finish reports the failure.
            if (("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                OcfHostInterface.LogInfo("Verifying {0} image on {1}:{2}", ComponentType, HostOrIpAddress, Port);

                OcpStatus result = m_ocpFirmwareManagerProxy.VerifyOAPImage(m_crc);

                if (OcpStatus.STATUS_OK != result)
                {
                    m_bFailed = true;
                    OcfHostInterface.LogError("Verification of {0} for {1} to {2}:{3} failed. Result = {4}",
                                              ComponentType,
                                              ComponentType,
                                              HostOrIpAddress,
                                              Port,
                                              result);
                }

                m_uploadState = UploadState.WaitForStateOperational;
            }
            else if ((FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || (FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                OcfHostInterface.LogInfo("Verifying {0} image on {1}:{2}", ComponentType, HostOrIpAddress, Port);

                // The OCA stack takes the CRC wrapped in an OcaUint32 inside a DalrenexCrc, while
                // the OCP stack takes the raw uint.
                DalrenexCrc crc = new DalrenexCrc(new OcaUint32(m_crc));

                OcaStatus result = m_ocaFirmwareManagerProxy.VerifyOAPImage(crc);

                if (OcaStatus.OK != result)
                {
                    m_bFailed = true;
                    OcfHostInterface.LogError("Verification of {0} for {1} to {2}:{3} failed. Result = {4}",
                                              ComponentType,
                                              ComponentType,
                                              HostOrIpAddress,
                                              Port,
                                              result);
                }

                m_uploadState = UploadState.WaitForStateOperational;
            }
            else
            {
                OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}",
                                          m_registrationType,
                                          HostOrIpAddress,
                                          Port);

                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Checking whether device is in an operational state after verification of image data
        /// </summary>
        private void WaitforOperational()
        {
            // currentTime is read before the timer starts, so the first call sees zero or slightly
            // negative elapsed time and always polls.
            DateTime currentTime = DateTime.Now;

            if (DateTime.MinValue == m_startOperationalTime)
            {
                m_startOperationalTime = DateTime.Now;
            }

            if (("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                // Each poll opens a new proxy on the session, stores it and reads the state,
                // pausing 3 s if the device is not yet operational; about 20 polls fit in 60 s. If
                // a connection-lost event has invalidated the session, the step neither polls nor
                // pauses and repeats until the window runs out, then fails.
                if ((currentTime - m_startOperationalTime).TotalMilliseconds <= UploadParameters.WAIT_OPERATIONAL_TIME_OUT)
                {
                    if (SessionID.INVALID != m_ocpSessionID)
                    {

                        m_ocpFirmwareManagerProxy = new OAPFirmwareManagerProxy(m_ocpSessionID);
                        OAPFirmwareManagerProxy.OcpOAPFirmwareManagerState state = m_ocpFirmwareManagerProxy.GetState();

                        if (OAPFirmwareManagerProxy.OcpOAPFirmwareManagerState.STATUS_OPERATIONAL == state)
                        {
                            m_uploadState = UploadState.Ending;
                        }
                        else
                        {
                            Thread.Sleep(3000);
                        }
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                }
            }
            else if ((FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || (FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                if ((currentTime - m_startOperationalTime).TotalMilliseconds <= UploadParameters.WAIT_OPERATIONAL_TIME_OUT)
                {
                    if (OcaSessionID.Invalid != m_ocaSessionID)
                    {
                        m_ocaFirmwareManagerProxy = new OAPOCAFirmwareManagerProxy(m_ocaSessionID);
                        OAPOCAFirmwareManagerState state = m_ocaFirmwareManagerProxy.GetState();

                        if (OAPOCAFirmwareManagerState.Operational == state)
                        {
                            m_uploadState = UploadState.Ending;
                        }
                        else
                        {
                            Thread.Sleep(3000);
                        }
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                }
            }
            else
            {
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Device did not start properly {0} on {1}:{2}",
                                          ComponentType,
                                          HostOrIpAddress,
                                          Port);
            }
        }

        /// <summary>
        /// Ends upload to device
        /// </summary>
        private void End()
        {
            // Ends the image transfer on the proxy and disposes it, then disconnects the session
            // and marks it invalid, so a later connection-lost event for that session no longer
            // matches. The failure flag is left as it is, so this step serves both success and
            // failure.
            if (("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                if (null != m_ocpFirmwareManagerProxy)
                {
                    m_ocpFirmwareManagerProxy.EndOAPImageData();
                    m_ocpFirmwareManagerProxy.Dispose();
                    m_ocpFirmwareManagerProxy = null;
                }

                if (SessionID.INVALID != m_ocpSessionID)
                {
                    OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID);
                    m_ocpSessionID = SessionID.INVALID;
                }

            }
            else if ((FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                     || (FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase)))
            {
                if (null != m_ocaFirmwareManagerProxy)
                {
                    m_ocaFirmwareManagerProxy.EndOAPImageData();
                    m_ocaFirmwareManagerProxy.Dispose();
                    m_ocaFirmwareManagerProxy = null;
                }

                if (OcaSessionID.Invalid != m_ocaSessionID)
                {
                    OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                    m_ocaSessionID = OcaSessionID.Invalid;
                }
            }

            // Finished is set whatever the registration type, including types that match neither
            // stack, where nothing is closed.
            m_uploadState = UploadState.Finished;          
        }

        /// <summary>
        /// Finishing and clean up after upload
        /// </summary>
        private void Finish()
        {
            // Reports the outcome once. It raises Error if any step set the failure flag;
            // otherwise it raises UploadFinished followed by a progress of 100.
            if (m_bFailed)
            {
                NotifyUploadStatus(FirmwareUploadStatus.Error);
            }
            else
            {
                NotifyUploadStatus(FirmwareUploadStatus.UploadFinished);
                NotifyUploadProgress(100.0);
            }
        }

        #endregion

        /// <summary>
        /// Notifies about a new or changed upload status.
        /// </summary>
        /// <param name="status">The status.</param>
        private void NotifyUploadStatus(FirmwareUploadStatus status)
        {
            // The event arguments carry the component, host and port, so one listener can tell
            // several uploaders apart.
            if (null != UploadStatus)
            {
                UploadStatus(this, new UploadEventArgs(ComponentType, HostOrIpAddress, Port, status));
            }
        }

        /// <summary>
        /// Notifies about a new or changed upload progress.
        /// </summary>
        /// <param name="progress">The progress.</param>
        private void NotifyUploadProgress(double progress)
        {
            if (null != UploadProgress)
            {
                UploadProgress(this, new ProgressEventArgs(ComponentType, HostOrIpAddress, Port, progress));
            }
        }

        /// <summary>
        /// Handles new device discovered events by trying to get in contact with the added device.
        /// </summary>
        private void OnDeviceDiscovered(object sender, DiscoveredDeviceEventArgs e)
        {
            // Ignores removals and devices other than this uploader's host, matched
            // case-insensitively by host name or IP address. Port and registration type changes
            // are stored at once and take effect at the next step that reads them, since every
            // step re-reads m_registrationType.
            if (!Disposed)
            {
                if (e.Added)
                {
                    if (e.HostName.Equals(HostOrIpAddress, StringComparison.OrdinalIgnoreCase)
                        || e.HostIpAddress.Equals(HostOrIpAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        ushort newPort = e.Port;

                        // An announced port of 9470 is replaced by 9471 when Secure is set; any
                        // other port is taken as announced.
                        if (9470 == newPort)
                        {
                            if (m_secure)
                            {
                                newPort = 9471;
                            }
                        }

                        if (newPort != Port)
                        {
                            OcfHostInterface.LogInfo("Port changed for {0} ({1}) from {2} to {3}",
                                                     e.HostIpAddress,
                                                     HostOrIpAddress,
                                                     Port,
                                                     newPort);

                            Port = newPort;
                        }

                        if (m_registrationType != e.RegistrationType)
                        {
                            OcfHostInterface.LogInfo("Registration type changed from {0} to {1} for {2} ({3}) {4}:{5}",
                                                     m_registrationType,
                                                     e.RegistrationType,
                                                     e.HostIpAddress,
                                                     HostOrIpAddress,
                                                     e.HostName,
                                                     e.Port);
                            m_registrationType = e.RegistrationType;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles OCA connection lost events of device.
        /// </summary>
        private void OnOcaConnectionLost(object sender, Oca.Ocf.ConnectionLostEventArgs e)
        {
            // Events for other sessions are ignored. Disconnecting and marking this session
            // invalid makes the next session check fail: in WaitForStatusReceived this ends the
            // upload, and in WaitforOperational the polls stop until the timeout.
            if (m_ocaSessionID == e.SessionID)
            {
                OcfHostInterface.LogInfo("OCA connection lost for {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocaSessionID);

                OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                m_ocaSessionID = OcaSessionID.Invalid;
            }
        }

        /// <summary>
        /// Handles OCP connection lost events of device.
        /// </summary>
        private void OnOcpConnectionLost(object sender, Ixdalin.CAP.OCP.ConnectionLostEventArgs e)
        {
            // Same handling for the OCP session. SendData and WaitForStatusReceived check the
            // session through IsSessionIDValid and end the upload once it is gone.
            if (m_ocpSessionID == e.SessionID)
            {
                OcfHostInterface.LogInfo("OCP connection lost for {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocpSessionID);

                OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID);
                m_ocpSessionID = SessionID.INVALID;
            }
        }
    }
}
