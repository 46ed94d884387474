/*
 * Gives indexed access to the records that follow the 16-byte header of an unmanaged buffer. The
 * indexer checks bounds and returns a PackTypeSetter at HeaderSize + index * stride. The setter
 * reads and writes a 16-bit command at offset 0 and a data field whose offset and width depend on
 * the PackType marshalled size.
 */
using System;
using System.Runtime.InteropServices;

namespace HwMgr.Addresses.Serial
{
    public class PackTypeSetter<PackType> : IPackInterface
    {
        private IntPtr m_Buffer;
        private int m_MarshalSize;

        public PackTypeSetter(IntPtr BufferIn)
        {
            m_Buffer = BufferIn;
            // The marshalled record size chooses the data field's offset and width in dataVal.
            m_MarshalSize = Marshal.SizeOf(typeof(PackType));
        }

        public UInt16 cmdVal
        {
            // The command occupies the first two bytes of every record size.
            get { return (UInt16)Marshal.ReadInt16(m_Buffer, 0); }
            set { Marshal.WriteInt16(m_Buffer, 0, (Int16)value); }
        }

        public UInt64 dataVal
        {
            get
            {
                UInt64 rtrn = 0;
                // A 4-byte record holds 16-bit data at offset 2, an 8-byte record 32-bit data at
                // 4, and a 16-byte record 64-bit data at 8. Any other size throws
                // NotImplementedException.
                switch (m_MarshalSize)
                {
                    case 4:
                        rtrn = (UInt16)Marshal.ReadInt16(m_Buffer, 2);
                        break;

                    case 8:
                        rtrn = (UInt32)Marshal.ReadInt32(m_Buffer, 4);
                        break;

                    case 16:
                        rtrn = (UInt64)Marshal.ReadInt64(m_Buffer, 8);
                        break;

                    default:
                        throw new System.NotImplementedException();
                }
                return rtrn;
            }
            set
            {
                switch (m_MarshalSize)
                {
                    case 4:
                        // The cast keeps only the bits that fit; for example, 0x12345 in a 4-byte
                        // record stores 0x2345.
                        Marshal.WriteInt16(m_Buffer, 2, (Int16)value);
                        break;

                    case 8:
                        Marshal.WriteInt32(m_Buffer, 4, (Int32)value);
                        break;

                    case 16:
                        Marshal.WriteInt64(m_Buffer, 8, (Int64)value);
                        break;

                    default:
                        throw new System.NotImplementedException();
                }
            }
        }
    }

    public class SpieDataBufferIndexer<PackType> where PackType : IPackInterface
    {
        private IntPtr m_Buffer;
        private int m_Count;
        private int m_Stride;

        public SpieDataBufferIndexer(IntPtr bufferIn, int countIn)
        {
            m_Buffer = bufferIn;
            m_Count = countIn;
            m_Stride = Marshal.SizeOf(typeof(PackType));
        }

        public PackTypeSetter<PackType> this[int index]
        {
            // Each access returns a new setter over the same memory, so writes go straight into
            // the buffer.
            get
            {
                // Valid indexes run from 0 to count - 1; for example, a count of 10 accepts 0
                // through 9.
                if (index < 0 || index >= m_Count)
                {
                    throw new IndexOutOfRangeException();
                }
                // For example, with a stride of 8, index 3 starts at 16 + 24 = 40.
                return new PackTypeSetter<PackType>(IntPtr.Add(m_Buffer, SpieDataBufferHead.HeaderSize + index * m_Stride));
            }
        }
    }
}
