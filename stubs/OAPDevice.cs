// Stand-in for the device: a TCP listener on loopback that serves the OCP and OCA stand-ins on one port and keeps one
// OAP firmware manager. It is not the device's firmware; it lets the uploaders run end to end.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIns
{
    /// <summary>
    /// The device with its OAP firmware manager.
    /// </summary>
    public sealed class OAPDevice : IDisposable
    {
        private const byte STATE_UPDATING = 0x40;
        private const byte STATE_READY = 0x43;
        private const byte STATE_RECEIVED = 0x44;
        private const byte STATE_OPERATIONAL = 0x45;

        private const byte BOOTLOADER_MODE = 0;
        private const byte APPLICATION_MODE = 1;

        // The order of OcpStatus and OcaStatus.
        private const byte OK = 0;
        private const byte BAD_METHOD = 1;
        private const byte PARAMETER_ERROR = 2;
        private const byte PROCESSING_FAILED = 3;

        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TcpClient> m_clients = new List<TcpClient>();
        private readonly MemoryStream m_received = new MemoryStream();
        private ushort m_pendingComponent;
        private uint m_nextId;
        private byte m_state = STATE_READY;

        /// <summary>
        /// Starts listening on a free loopback port.
        /// </summary>
        public OAPDevice()
        {
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        /// <summary>The component of the image the device keeps.</summary>
        public ushort Component { get; private set; }

        /// <summary>The image the device keeps, or null.</summary>
        public byte[] Image { get; private set; }

        /// <summary>The OAP device mode: 0 bootloader, 1 application.</summary>
        public byte Mode { get; private set; } = APPLICATION_MODE;

        /// <summary>
        /// Stops listening and closes every connection.
        /// </summary>
        public void Dispose()
        {
            m_listener.Stop();
            lock (m_clients)
            {
                m_clients.ForEach(client => client.Dispose());
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    lock (m_clients)
                    {
                        m_clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException)
            {
                // Stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    Frame.Write(stream, Answer(Frame.Read(stream)));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Answers one command. OCP: [tag][class ID field count][fields][method]; OCA: [tag][ONo][level][method];
        /// then the parameter count and the parameters.
        /// </summary>
        private byte[] Answer(byte[] request)
        {
            bool ocp = Transport.OCP == request[0];
            int method = ocp ? request[2 + 2 * request[1]] : BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(7));
            ReadOnlySpan<byte> parameters = request.AsSpan(ocp ? 4 + 2 * request[1] : 10);

            lock (m_received)
            {
                switch (method)
                {
                    case 1: // Begin: component, length
                        if (0 == BinaryPrimitives.ReadUInt32BigEndian(parameters.Slice(2)))
                        {
                            return new[] { PARAMETER_ERROR };
                        }
                        m_pendingComponent = BinaryPrimitives.ReadUInt16BigEndian(parameters);
                        m_received.SetLength(0);
                        m_nextId = 1;
                        m_state = STATE_UPDATING;
                        return new[] { OK };

                    case 2: // AddImageData: id, length, data
                        if (m_nextId != BinaryPrimitives.ReadUInt32BigEndian(parameters) || (STATE_UPDATING != m_state && STATE_RECEIVED != m_state))
                        {
                            return new[] { PARAMETER_ERROR };
                        }
                        m_received.Write(parameters.Slice(6, BinaryPrimitives.ReadUInt16BigEndian(parameters.Slice(4))));
                        m_nextId++;
                        m_state = STATE_RECEIVED;
                        return new[] { OK };

                    case 3: // Verify: OCP the CRC, OCA a blob of the CRC's four bytes
                        byte status = PROCESSING_FAILED;
                        uint crc = BinaryPrimitives.ReadUInt32BigEndian(parameters.Slice(ocp ? 0 : 2));
                        if (STATE_RECEIVED == m_state && crc == Crc32.HashToUInt32(m_received.ToArray()))
                        {
                            Image = m_received.ToArray();
                            Component = m_pendingComponent;
                            status = OK;
                        }
                        m_state = STATE_OPERATIONAL;
                        Mode = APPLICATION_MODE;
                        return new[] { status };

                    case 4: // End
                        return new[] { OK };

                    case 5: // GetState
                        return new byte[] { OK, 1, m_state };

                    case 6: // StartOAPImageUpdate
                        Mode = BOOTLOADER_MODE;
                        return new byte[] { OK, 1, Mode };

                    default:
                        return new[] { BAD_METHOD };
                }
            }
        }
    }
}
