// Stand-in for the OCA stack (Oca.*): sessions and commands over the stand-in transport, the data types, proxies and
// host interface the OAP proxy and the uploader use. The secure flag and PSK identity are carried, but no TLS is done.
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Ocp1;
using StandIns;

namespace Oca.Occ.DataTypes
{
    public readonly record struct OcaSessionID(ushort Value)
    {
        public static readonly OcaSessionID Invalid = default;

        public static explicit operator ushort(OcaSessionID sessionID)
        {
            return sessionID.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public class OcaValue<T>
    {
        public OcaValue(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public static explicit operator T(OcaValue<T> value)
        {
            return value.Value;
        }
    }

    public class OcaInt32 : OcaValue<int>
    {
        public OcaInt32(int value) : base(value) { }
    }

    public class OcaUint32 : OcaValue<uint>
    {
        public OcaUint32(uint value) : base(value) { }
    }

    public class OcaUint16 : OcaValue<ushort>
    {
        public OcaUint16(ushort value) : base(value) { }
    }

    public class OcaString : OcaValue<string>
    {
        public OcaString(string value) : base(value) { }
    }

    public class OcaBoolean : OcaValue<bool>
    {
        public OcaBoolean(bool value) : base(value) { }
    }

    public class OcaBlob : OcaValue<byte[]>
    {
        public OcaBlob(byte[] value) : base(value) { }
    }
}

namespace Oca.Occ.DataTypes.Framework
{
    public enum OcaStatus : byte
    {
        OK,
        BadMethod,
        ParameterError,
        ProcessingFailed,
        Timeout
    }
}

namespace Oca.Occ.DataTypes.Management
{
    public enum OcaComponent : ushort
    {
    }
}

namespace Oca.Occ.Proxies.Managers
{
    public abstract class OcaManagerProxy : IDisposable
    {
        protected OcaManagerProxy(OcaSessionID sessionID)
        {
            SessionID = sessionID;
        }

        public OcaSessionID SessionID { get; private set; }

        public void Dispose()
        {
            SessionID = OcaSessionID.Invalid;
        }
    }

    public class OcaFirmwareManagerProxy : OcaManagerProxy
    {
        public OcaFirmwareManagerProxy(OcaSessionID sessionID) : base(sessionID) { }
    }

    public class OcaDeviceManagerProxy : OcaManagerProxy
    {
        public OcaDeviceManagerProxy(OcaSessionID sessionID) : base(sessionID) { }
    }
}

namespace Oca.Occ.Proxies.Managers.Events
{
    public abstract class OcaFirmwareManagerEventHandler
    {
        protected bool m_bDisposed;

        protected virtual void Dispose(bool bDisposing)
        {
        }

        // The stand-in subscribes to no device events, so there is nothing native to release.
        protected void ReleaseUnmanaged()
        {
        }
    }
}

namespace Oca.Ocp1
{
    public enum SocketNetworkProtocolType
    {
        TCP
    }

    public sealed class Ocp1ConnectParameters : Oca.Ocf.OcaConnectParameters
    {
        public Ocp1ConnectParameters(OcaString host, OcaUint16 port, SocketNetworkProtocolType protocolType,
                                     object serviceBrowser, OcaString serverName, OcaBoolean secure, OcaString pskIdentity)
        {
            Host = (string)host;
            Port = (ushort)port;
        }

        public string Host { get; }
        public ushort Port { get; }
    }
}

namespace Oca.Ocf
{
    public abstract class OcaConnectParameters
    {
    }

    public class ConnectionLostEventArgs : EventArgs
    {
        public ConnectionLostEventArgs(OcaSessionID sessionID)
        {
            SessionID = sessionID;
        }

        public OcaSessionID SessionID { get; }
    }

    public static class OcfHostInterface
    {
        public static void LogInfo(string format, params object[] args)
        {
            Trace.TraceInformation(format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Trace.TraceWarning(format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Trace.TraceError(format, args);
        }
    }

    public sealed class OcaCommandHandlerController
    {
        public static OcaCommandHandlerController Instance { get; } = new OcaCommandHandlerController();

        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        public OcaSessionID Connect(uint networkONo, OcaConnectParameters connectParameters)
        {
            Ocp1ConnectParameters parameters = (Ocp1ConnectParameters)connectParameters;
            return new OcaSessionID(Transport.Open(parameters.Host, parameters.Port, OnConnectionLost));
        }

        public bool IsSessionIDValid(OcaSessionID sessionID)
        {
            return Transport.IsOpen(sessionID.Value);
        }

        public void Disconnect(OcaSessionID sessionID)
        {
            Transport.Close(sessionID.Value);
        }

        /// <summary>
        /// Sends one command to an object of the device and waits for its response.
        /// </summary>
        /// <param name="parameters">The parameter count, then the parameters.</param>
        /// <param name="response">The response's parameter count, then its parameters; null if none came.</param>
        public OcaStatus SendCommand(OcaSessionID sessionID, uint targetONo, ushort methodLevel, ushort methodIndex,
                                     byte[] parameters, out byte[] response)
        {
            byte[] request = new byte[9 + parameters.Length];
            request[0] = Transport.OCA;
            BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(1), targetONo);
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(5), methodLevel);
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(7), methodIndex);
            parameters.CopyTo(request, 9);

            byte[] answer = Transport.Exchange(sessionID.Value, request);
            response = answer?[1..];
            return null == answer ? OcaStatus.Timeout : (OcaStatus)answer[0];
        }

        private void OnConnectionLost(ushort session)
        {
            ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(new OcaSessionID(session)));
        }
    }
}
