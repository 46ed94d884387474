/*
 * Lays out a fixed byte buffer whose first field is pointer-sized, followed by a 64-bit data word.
 * The layout follows the pointer size of the running process. ControlValue, ControlAddress and
 * ControlSBusWidth all start at byte 0, and ControlSBusCtrl uses bytes 2–3. Because these fields
 * overlap, setting one changes what the others return.
 */
using System;
using System.Text;

namespace HwMgr.Addresses
{
    public class DataPacket
    {
        private const Int32 CONTROL_OFFSET  = 0;
        private const Int32 SBUS_CTRL_OFFSET= CONTROL_OFFSET + 2;
        /// <summary>
        /// Data starts right after a pointer-sized control area, so ARRAY_SIZE is 16 in a 64-bit
        /// process and 12 in a 32-bit one.
        /// </summary>
        private readonly Int32 DATA_OFFSET  = (IntPtr.Size);
        private readonly Int32 ARRAY_SIZE;
        private Byte[] m_Array;
        private Boolean m_Is64Bit;

        public DataPacket()
        {
            ARRAY_SIZE = DATA_OFFSET + sizeof(UInt64);

            m_Array = new Byte[ARRAY_SIZE];

            // Determines whether ControlAddress is stored as 8 bytes or as 4 bytes.
            if (8 == IntPtr.Size)
            {
                m_Is64Bit = true;
            }
            else
            {
                m_Is64Bit = false;
            }
        }

        public UInt32 ControlValue
        {
            get
            {
                return BitConverter.ToUInt32(m_Array, CONTROL_OFFSET);
            }

            set
            {
                // Overwrites bytes 0–3. This replaces both ControlSBusWidth (bytes 0–1) and
                // ControlSBusCtrl (bytes 2–3).
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, 0, 4);
            }
        }

        public IntPtr ControlAddress
        {
            get
            {
                IntPtr address;

                if (m_Is64Bit)
                {
                    address = new IntPtr(BitConverter.ToInt64(m_Array, 0));
                }
                else
                {
                    address = new IntPtr(BitConverter.ToInt32(m_Array, 0));
                }
                return address;
            }

            set
            {
                if (m_Is64Bit)
                {
                    // In a 64-bit process, all 8 control bytes are replaced, including any
                    // ControlValue or SBus fields set earlier.
                    Buffer.BlockCopy(BitConverter.GetBytes(value.ToInt64()), 0, m_Array, 0, 8);
                }
                else
                {
                    Buffer.BlockCopy(BitConverter.GetBytes(value.ToInt32()), 0, m_Array, 0, 4);
                }
            }
        }

        public UInt16 ControlSBusWidth
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, CONTROL_OFFSET);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, 0, 2);
            }
        }

        public UInt16 ControlSBusCtrl
        {
            get
            {
                return BitConverter.ToUInt16(m_Array, SBUS_CTRL_OFFSET);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, SBUS_CTRL_OFFSET, 2);
            }
        }

        public UInt64 Data
        {
            get
            {
                // All fields use BitConverter, so byte order follows the machine's endianness.
                return BitConverter.ToUInt64(m_Array, DATA_OFFSET);
            }

            set
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Array, DATA_OFFSET, 8);
            }
        }
    }
}
