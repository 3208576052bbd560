// Stand-in for the transport under the OCP and OCA stacks: one TCP connection a session, a command is one
// length-prefixed frame there and back. The secure flag and PSK identity are carried, but no TLS is done.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace StandIns
{
    /// <summary>
    /// A frame: its length as four big-endian bytes, then its bytes.
    /// </summary>
    internal static class Frame
    {
        public static void Write(Stream stream, byte[] payload)
        {
            byte[] frame = new byte[4 + payload.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
            payload.CopyTo(frame, 4);
            stream.Write(frame);
        }

        /// <exception cref="EndOfStreamException">The connection was closed.</exception>
        public static byte[] Read(Stream stream)
        {
            byte[] length = new byte[4];
            stream.ReadExactly(length);
            byte[] payload = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
            stream.ReadExactly(payload);
            return payload;
        }
    }

    /// <summary>
    /// The sessions of both stacks. A request starts with the stack's tag; an answer with the status byte.
    /// </summary>
    internal static class Transport
    {
        public const byte OCP = 1;
        public const byte OCA = 2;

        private static readonly Dictionary<ushort, (TcpClient Client, Action<ushort> ConnectionLost)> m_sessions = new();
        private static ushort m_lastSession;

        /// <returns>The new session, or 0 when no connection could be made.</returns>
        public static ushort Open(string host, ushort port, Action<ushort> connectionLost)
        {
            TcpClient client = new TcpClient { NoDelay = true };
            try
            {
                client.Connect(host, port);
            }
            catch (SocketException)
            {
                client.Dispose();
                return 0;
            }

            lock (m_sessions)
            {
                do
                {
                    m_lastSession++;
                }
                while (0 == m_lastSession || m_sessions.ContainsKey(m_lastSession));

                m_sessions.Add(m_lastSession, (client, connectionLost));
                return m_lastSession;
            }
        }

        public static bool IsOpen(ushort session)
        {
            lock (m_sessions)
            {
                return m_sessions.ContainsKey(session);
            }
        }

        public static void Close(ushort session)
        {
            lock (m_sessions)
            {
                if (m_sessions.Remove(session, out var entry))
                {
                    entry.Client.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends a request and reads its answer. A failed send or a closed connection ends the session and raises its
        /// connection lost handler.
        /// </summary>
        /// <returns>The answer, or null when the session is not open or was lost.</returns>
        public static byte[] Exchange(ushort session, byte[] request)
        {
            (TcpClient Client, Action<ushort> ConnectionLost) entry;
            lock (m_sessions)
            {
                if (!m_sessions.TryGetValue(session, out entry))
                {
                    return null;
                }
            }

            try
            {
                lock (entry.Client)
                {
                    NetworkStream stream = entry.Client.GetStream();
                    Frame.Write(stream, request);
                    return Frame.Read(stream);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                Close(session);
                entry.ConnectionLost(session);
                return null;
            }
        }
    }
}
