/*
 * Packs a set of engine values into one flat 212-byte buffer. Eight 16-bit registers come first at
 * bytes 0–15. They are followed by three 64-byte RAM areas at 16, 80 and 144, a vendor id at 208
 * and a device id at 210. Every property reads and writes in place with BitConverter, so changes
 * made through the properties and through Array stay in step. Each RAM area is exposed as 32
 * 16-bit words through an Indexer and IndexSetter pair that point into the same buffer.
 */
using System;
using System.CodeDom.Compiler;

namespace HwMgr.Addresses
{
    public class EngineInfo
    {
        /// <summary>
        /// This totals 16 + 192 + 4 = 212 bytes.
        /// </summary>
        public const int ARRAY_SIZE = (8 * 2) + (64 * 3) + (2 * 2);

        /// <summary>
        /// Register n sits at byte offset 2·n. For example, SPSR is at 12 and SPRR is at 14.
        /// </summary>
        private const int SPCR0_INDEX   = (2 * 0);
        private const int SPCR1_INDEX   = (2 * 1);
        private const int SPCR2_INDEX   = (2 * 2);
        private const int SPCR3_INDEX   = (2 * 3);
        private const int SPCR4_INDEX   = (2 * 4);
        private const int SPCR5_INDEX   = (2 * 5);
        private const int SPSR_INDEX    = (2 * 6);
        private const int SPRR_INDEX    = (2 * 7);
        /// <summary>
        /// The RAM areas start at 16, 80 and 144, the vendor id is at 208, and the device id is at
        /// 210.
        /// </summary>
        private const int RECV_RAM_INDEX= (2 * 8);
        private const int XMIT_RAM_INDEX= RECV_RAM_INDEX + 64;
        private const int CMND_RAM_INDEX= XMIT_RAM_INDEX + 64;
        private const int VENDORID_INDEX= CMND_RAM_INDEX + 64;
        private const int DEVICEID_INDEX= VENDORID_INDEX + 2;

        private Byte[] m_Array;

        public EngineInfo()
        {
            m_Array = new Byte[ARRAY_SIZE];
        }

        /// <summary>
        /// Returns the live buffer, not a copy. Bytes changed here show up in every property.
        /// </summary>
        public Byte[] Array { get { return m_Array; } }

        public UInt16 spcr0
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, SPCR0_INDEX);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, SPCR0_INDEX, 2);
            }
        }

        public UInt16 spcr1
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, SPCR1_INDEX);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, SPCR1_INDEX, 2);
            }
        }

        public UInt16 spcr2
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, SPCR2_INDEX);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, SPCR2_INDEX, 2);
            }
        }

        public UInt16 spcr3
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, SPCR3_INDEX);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, SPCR3_INDEX, 2);
            }
        }

        public UInt16 spcr4
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, SPCR4_INDEX);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, SPCR4_INDEX, 2);
            }
        }

        public UInt16 spcr5
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, SPCR5_INDEX);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, SPCR5_INDEX, 2);
            }
        }

        public UInt16 spsr
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, SPSR_INDEX);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, SPSR_INDEX, 2);
            }
        }

        public UInt16 sprr
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, SPRR_INDEX);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, SPRR_INDEX, 2);
            }
        }

        /// <summary>
        /// Each access wraps the same bytes in a new Indexer, and nothing is copied.
        /// </summary>
        public Indexer recvRam
        {
            get
            {
                return new Indexer(new ArraySegment<byte>(m_Array, RECV_RAM_INDEX, 64));
            }
        }

        public Indexer xmitRam
        {
            get
            {
                return new Indexer(new ArraySegment<byte>(m_Array, XMIT_RAM_INDEX, 64));
            }
        }

        public Indexer cmndRam
        {
            get
            {
                return new Indexer(new ArraySegment<byte>(m_Array, CMND_RAM_INDEX, 64));
            }
        }

        public UInt16 vendorId
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, VENDORID_INDEX);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, VENDORID_INDEX, 2);
            }
        }

        public UInt16 deviceId
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, DEVICEID_INDEX);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, DEVICEID_INDEX, 2);
            }
        }

        /// <summary>
        /// Treats a 64-byte segment as 32 little-or-big-endian 16-bit words, following machine byte
        /// order.
        /// </summary>
        public class Indexer
        {
            private ArraySegment<byte> m_Buffer;

            public Indexer(ArraySegment<byte> buffer)
            {
                m_Buffer = buffer;
            }

            public IndexSetter this[int index]
            {
                get
                {
                    // Valid indexes are 0 to 31, because the segment has 64 bytes. Index 32 or a
                    // negative index throws. Because the bounds are checked here, IndexSetter can
                    // assume its 2-byte window is valid.
                    if ((index < 0) || (index >= (m_Buffer.Count / 2)))
                    {
                        throw new IndexOutOfRangeException();
                    }
                    // For example, xmitRam[3] covers bytes 86–87, since 80 + 3·2 = 86.
                    return new IndexSetter(new ArraySegment<byte>(m_Buffer.Array, m_Buffer.Offset + (index * 2), 2));
                }
            }
        }

        /// <summary>
        /// The word is accessed through Item. For example, info.cmndRam[0].Item = 0x1234 writes
        /// bytes 144–145 of the shared buffer.
        /// </summary>
        public class IndexSetter
        {
            private ArraySegment<byte> m_Buffer;

            public IndexSetter(ArraySegment<byte> buffer)
            {
                m_Buffer = buffer;
            }

            public UInt16 Item
            {
                get
                {
                    return BitConverter.ToUInt16(m_Buffer.Array, m_Buffer.Offset);
                }

                set
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Buffer.Array, m_Buffer.Offset, 2);
                }
            }
        }
    }
}
