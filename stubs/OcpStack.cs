// Stand-in for the OCP stack (Ixdalin.CAP.OCP): sessions and commands over the stand-in transport, and the data
// types the uploader uses. The secure flag is carried, but no TLS is done.
using System;
using System.Buffers.Binary;
using System.Linq;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.IBonjourServices;
using StandIns;

namespace Ixdalin.CAP.OCP
{
    public class ConnectionLostEventArgs : EventArgs
    {
        public ConnectionLostEventArgs(SessionID sessionID)
        {
            SessionID = sessionID;
        }

        public SessionID SessionID { get; }
    }
}

namespace Ixdalin.CAP.OCP.IBonjourServices
{
    public interface IServiceBrowser
    {
    }
}

namespace Ixdalin.CAP.OCP.Data
{
    public readonly record struct SessionID(ushort Value)
    {
        public static readonly SessionID INVALID = default;

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public enum OcpStatus : byte
    {
        STATUS_OK,
        STATUS_BAD_METHOD,
        STATUS_PARAMETER_ERROR,
        STATUS_PROCESSING_FAILED,
        STATUS_NO_RESPONSE
    }

    public enum OcpComponent : ushort
    {
    }

    public sealed class OcpClassID
    {
        public OcpClassID(params ushort[] fields)
        {
            Fields = fields;
        }

        public ushort[] Fields { get; }

        public OcpClassID GetSubClassID(ushort index)
        {
            return new OcpClassID(Fields.Append(index).ToArray());
        }
    }

    public sealed record OcpMethodID(OcpClassID ClassID, byte MethodIndex);
}

namespace Ixdalin.CAP.OCP.Proxies
{
    public sealed class OcpCommandHandlerController
    {
        public static OcpCommandHandlerController Instance { get; } = new OcpCommandHandlerController();

        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        public SessionID Connect(string host, ushort port, bool secure, bool useIpV6, IServiceBrowser serviceBrowser)
        {
            return new SessionID(Transport.Open(host, port, OnConnectionLost));
        }

        public bool IsSessionIDValid(SessionID sessionID)
        {
            return Transport.IsOpen(sessionID.Value);
        }

        public void Disconnect(SessionID sessionID)
        {
            Transport.Close(sessionID.Value);
        }

        internal OcpStatus SendCommand(SessionID sessionID, OcpMethodID methodID, byte[] data, out byte[] response)
        {
            ushort[] fields = methodID.ClassID.Fields;
            byte[] request = new byte[3 + 2 * fields.Length + data.Length];
            request[0] = Transport.OCP;
            request[1] = (byte)fields.Length;
            for (int i = 0; i < fields.Length; i++)
            {
                BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2 + 2 * i), fields[i]);
            }
            request[2 + 2 * fields.Length] = methodID.MethodIndex;
            data.CopyTo(request, 3 + 2 * fields.Length);

            byte[] answer = Transport.Exchange(sessionID.Value, request);
            response = answer?[1..];
            return null == answer ? OcpStatus.STATUS_NO_RESPONSE : (OcpStatus)answer[0];
        }

        private void OnConnectionLost(ushort session)
        {
            ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(new SessionID(session)));
        }
    }

    public class OcpFirmwareManagerProxy : IDisposable
    {
        protected const byte METHOD_BEGINUPDATE_SUCCESSCODE = 2;

        protected static readonly OcpClassID ClassID = new OcpClassID(1, 3, 3);

        private SessionID m_sessionID;

        public OcpFirmwareManagerProxy(SessionID sessionID, bool subscribeEvents, bool cacheProperties)
        {
            m_sessionID = sessionID;
        }

        protected OcpStatus SendCommandWithResponse(OcpMethodID methodID, byte[] data, out byte[] response)
        {
            return OcpCommandHandlerController.Instance.SendCommand(m_sessionID, methodID, data, out response);
        }

        /// <returns>True if the command reached the device.</returns>
        protected bool SendCommand(OcpMethodID methodID, byte[] data)
        {
            return OcpStatus.STATUS_NO_RESPONSE != SendCommandWithResponse(methodID, data, out _);
        }

        public void Dispose()
        {
            m_sessionID = SessionID.INVALID;
        }
    }
}
