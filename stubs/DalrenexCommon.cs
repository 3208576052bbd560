// Stand-in for the Dalrenex common library: the base class, the network writer, the progress calculation, the CRC blob
// and the host interface the uploader uses. The TLS socket library only keeps its state; no TLS is done.
using System;
using System.Buffers.Binary;
using Oca.Occ.DataTypes;

namespace Ixdalin.Dalrenex
{
    public abstract class BaseClass : IDisposable
    {
        public bool Disposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Disposed = true;
        }
    }
}

namespace Ixdalin.Dalrenex.Helpers
{
    /// <summary>
    /// Writes big-endian values into the given buffer.
    /// </summary>
    public sealed class NetworkBinaryWriter
    {
        private readonly byte[] m_buffer;
        private int m_position;

        public NetworkBinaryWriter(byte[] buffer)
        {
            m_buffer = buffer;
        }

        public void Write(byte value)
        {
            m_buffer[m_position++] = value;
        }

        public void Write(ushort value)
        {
            BinaryPrimitives.WriteUInt16BigEndian(m_buffer.AsSpan(m_position), value);
            m_position += 2;
        }

        public void Write(uint value)
        {
            BinaryPrimitives.WriteUInt32BigEndian(m_buffer.AsSpan(m_position), value);
            m_position += 4;
        }

        public void Write(byte[] data, int offset, int count)
        {
            Array.Copy(data, offset, m_buffer, m_position, count);
            m_position += count;
        }
    }

    public static class ProgressCalculator
    {
        /// <returns>The progress in percent: start plus the part that done covers of total.</returns>
        public static double CalculateProgress(double start, double part, double done, double total)
        {
            return start + part * done / total;
        }
    }
}

namespace Ixdalin.Dalrenex.DataTypes
{
    public enum DalrenexComponent : ushort
    {
    }

    /// <summary>
    /// A CRC-32 as a blob of its four big-endian bytes.
    /// </summary>
    public class DalrenexCrc : OcaBlob
    {
        public DalrenexCrc(OcaUint32 crc)
            : base(new byte[4])
        {
            BinaryPrimitives.WriteUInt32BigEndian(Value, (uint)crc);
        }
    }
}

namespace Ixdalin.Dalrenex.HostInterface.Interfaces
{
    public static class DalrenexHostInterface
    {
        public const string DefaultPskIdentity = "Dalrenex";
    }

    public class DalrenexServiceBrowser
    {
    }

    /// <summary>
    /// The TLS socket library; its caller initializes it at start and cleans it up at exit.
    /// </summary>
    public sealed class TlsSocketLibrary
    {
        private static readonly TlsSocketLibrary m_defaultLibrary = new TlsSocketLibrary();

        public static TlsSocketLibrary GetDefaultLibrary()
        {
            return m_defaultLibrary;
        }

        public bool Initialized { get; private set; }

        public void Initialize()
        {
            Initialized = true;
        }

        public void Cleanup()
        {
            Initialized = false;
        }
    }
}
