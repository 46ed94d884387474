/*
 * Reads and writes the header fields directly in unmanaged memory through Marshal at fixed
 * offsets, with nothing cached in managed fields. Equality, hashing and CopyFrom work on the field
 * values, so two heads over different buffers with the same contents compare equal.
 */
using System;
using System.Runtime.InteropServices;

namespace HwMgr.Addresses.Serial
{
    /// <summary>
    /// Configurable data transfer buffer for marshalling
    /// </summary>
    public class SpieDataBufferHead
    {
        /// <summary>
        /// The layout is packet count (int32) at 0, packet size (int32) at 4, one flag byte each at
        /// 8 and 9, and baud rate (int32) at 12. Bytes 10 and 11 are never read or written.
        /// </summary>
        public const int HeaderSize = 16;
        private const int PacketCountOffset = 0;
        private const int PacketSizeOffset = 4;
        private const int UseDTLOffset = 8;
        private const int UseDSCKLOffset = 9;
        private const int BaudRateOffset = 12;

        /// <summary>
        /// The head does not allocate this memory; the owning buffer allocates and frees it.
        /// </summary>
        private IntPtr m_Buffer;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="bufferIn">Pointer to configurable data transfer buffer for marshalling</param>
        public SpieDataBufferHead(IntPtr bufferIn)
        {
            m_Buffer = bufferIn;
        }

        /// <summary>
        /// Property - number of packets in buffer
        /// </summary>
        public int packetCount
        {
            get { return Marshal.ReadInt32(m_Buffer, PacketCountOffset); }
            set { Marshal.WriteInt32(m_Buffer, PacketCountOffset, value); }
        }
        /// <summary>
        /// Property - size of packets
        /// </summary>
        public int packetSize
        {
            get { return Marshal.ReadInt32(m_Buffer, PacketSizeOffset); }
            set { Marshal.WriteInt32(m_Buffer, PacketSizeOffset, value); }
        }
        /// <summary>
        /// Property - use of DTL?
        /// </summary>
        public bool useDTL
        {
            // Any nonzero byte reads as true; writes store 1 or 0.
            get { return Convert.ToBoolean(Marshal.ReadByte(m_Buffer, UseDTLOffset)); }
            set { Marshal.WriteByte(m_Buffer, UseDTLOffset, Convert.ToByte(value)); }
        }
        /// <summary>
        /// Property - use of DSCKL?
        /// </summary>
        public bool useDSCKL
        {
            get { return Convert.ToBoolean(Marshal.ReadByte(m_Buffer, UseDSCKLOffset)); }
            set { Marshal.WriteByte(m_Buffer, UseDSCKLOffset, Convert.ToByte(value)); }
        }
        /// <summary>
        /// Property - SPI bus speed
        /// </summary>
        public uint baudRate
        {
            // The value is stored as the int32 bit pattern; the cast back restores the original
            // uint even above int.MaxValue.
            get { return (uint)Marshal.ReadInt32(m_Buffer, BaudRateOffset); }
            set { Marshal.WriteInt32(m_Buffer, BaudRateOffset, (int)value); }
        }

        public static bool operator ==(SpieDataBufferHead a, SpieDataBufferHead b)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(a, b))
            {
                // This also covers the case where both arguments are null.
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // This compares field contents, not the pointers.
            return a.Equals(b);
        }

        public static bool operator !=(SpieDataBufferHead a, SpieDataBufferHead b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is SpieDataBufferHead))
            {
                return false;
            }

            // The is check above guarantees this cast is not null.
            SpieDataBufferHead hx = obj as SpieDataBufferHead;

            // Every header field must match, as in the typed Equals overload.
            return (this.packetCount == hx.packetCount)
                && (this.packetSize == hx.packetSize)
                && (this.useDTL == hx.useDTL)
                && (this.useDSCKL == hx.useDSCKL)
                && (this.baudRate == hx.baudRate);
        }

        public bool Equals(SpieDataBufferHead other)
        {
            if ((object)other == null)
            {
                return false;
            }

            return (this.packetCount == other.packetCount)
                && (this.packetSize == other.packetSize)
                && (this.useDTL == other.useDTL)
                && (this.useDSCKL == other.useDSCKL)
                && (this.baudRate == other.baudRate);
        }

        public void CopyFrom(SpieDataBufferHead source)
        {
            // Each field is read from the source memory and written into this buffer in turn.
            this.packetCount = source.packetCount;
            this.packetSize = source.packetSize;
            this.useDTL = source.useDTL;
            this.useDSCKL = source.useDSCKL;
            this.baudRate = source.baudRate;
        }

        public override int GetHashCode()
        {
            // Equal field values give equal hashes. The two flags cancel when both are set: 1 ^ 1
            // = 0, the same as both clear.
            return this.packetCount ^ this.packetSize ^ (this.useDTL?1:0) ^ (this.useDSCKL?1:0) ^ (int)this.baudRate;
        }
    }
}
