/*
 * Reads and writes one indexed value over WinUSB pipes. Each access sends a command byte, and the
 * value is placed at or taken from a byte offset, optionally limited to a bit width. Init derives
 * the element type and bit mask from BitWidth, or from Size when BitWidth is 0, and must run
 * before any access. A read sends just the command and decodes the reply. A write sends the
 * command, offset padding and value in one packet of at most 64 bytes, then receives a reply that
 * is discarded.
 */
using HwMgr.Devices;
using System;
using System.Text;
using System.Threading;

namespace HwMgr.Addresses.Usb
{
    [XmlType("WinUsbIndex")]
    public class WinUsbIndexAddress : WinUsbAddress
    {
        /// <summary>
        /// Chosen in Init and used only by doWrite, to decide how the value bytes are serialised.
        /// </summary>
        Type m_DataType;

        /// <summary>
        /// All-ones mask of BitWidth bits, or 0 meaning that reads are not masked.
        /// </summary>
        ulong m_Mask;

        public WinUsbIndexAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
        : base(devIn, abortHandle)
        {
        }

        #region Properties

        [XmlProperty("command", false)]
        public byte Command
        {
            get;
            set;
        }

        [XmlProperty("width", false)]
        public UInt32 BitWidth
        {
            get;
            set;
        }

        [XmlProperty("offset", false)]
        public UInt16 OffsetBytes
        {
            get;
            set;
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteRead; }
        }

        #endregion Properties

        #region Override Base

        public override void Init()
        {
            base.Init();

            if (BitWidth == 0)
            {
                // With no bit width the type follows Size. A Size other than 1, 2, 4 or 8 leaves
                // m_DataType unchanged, and doWrite then copies no value bytes.
                switch (Size)
                {
                    case 1:
                        m_DataType = typeof(byte);
                        break;
                    case 2:
                        m_DataType = typeof(UInt16);
                        break;
                    case 4:
                        m_DataType = typeof(UInt32);
                        break;
                    case 8:
                        m_DataType = typeof(UInt64);
                        break;
                }
                m_Mask = 0;
            }
            else if (BitWidth <= 8)
            {
                // A bit width picks the smallest type that holds it; for example, 12 bits gives
                // UInt16, and widths over 64 fall back to UInt64.
                m_DataType = typeof(byte);
            }
            else if (BitWidth <= 16)
            {
                m_DataType = typeof(UInt16);
            }
            else if (BitWidth <= 32)
            {
                m_DataType = typeof(UInt32);
            }
            else if (BitWidth <= 64)
            {
                m_DataType = typeof(UInt64);
            }
            else
            {
                m_DataType = typeof(UInt64);
            }

            if (BitWidth != 0)
            {
                m_Mask = 0;

                // Builds the mask by shifting in one bit per pass, so 12 bits gives 0xFFF. For 64
                // or more passes the result stays all ones, because each shift followed by OR 1
                // refills the low bit.
                for (int i = 0; i < BitWidth; i++)
                {
                    m_Mask = (m_Mask << 1) | 1;
                }
            }
        }

        #endregion Override Base

        #region WinUsbAddress Implementation

        protected override void doRead(out ulong rtrn)
        {
            Byte[] setCmd = new byte[] { this.Command };
            // The command byte alone selects which value the device returns on the read pipe.
            this.m_UsbDevice.Send(setCmd, setCmd.Length, this.WritePipe, this.m_AbortHandle);
            // The reply buffer is sized from Size, so at most Size bytes are received.
            Byte[] resp = new Byte[Size];
            int len;
            this.m_UsbDevice.Receive(resp, resp.Length, out len, this.ReadPipe, null);
            // Only whole bytes of BitWidth are counted here, so offset 1 with a 12-bit width needs
            // just 2 bytes.
            if (len < (OffsetBytes + (BitWidth / 8)))
            {
                throw new HardwareManagerException(String.Format("WinUsbIndexAddress: Read returned fewer points ({0}) than expected({1})", len, OffsetBytes + (BitWidth / 8)));
            }
            UInt64 value = 0;
            // The reply is decoded in the machine's byte order from index 0, then shifted right by
            // the offset and masked. For example, on a little-endian machine with Size 4, bytes 11
            // 22 33 44, OffsetBytes 1 and BitWidth 12, the value goes 0x44332211, then 0x443322,
            // then 0x322.
            switch (Size)
            {
                case 1:
                    value = resp[0];
                    break;
                case 2:
                    value = BitConverter.ToUInt16(resp, 0);
                    break;
                case 4:
                    value = BitConverter.ToUInt32(resp, 0);
                    break;
                case 8:
                    value = BitConverter.ToUInt64(resp, 0);
                    break;
            }

            if (OffsetBytes != 0)
            {
                value = value >> (OffsetBytes * 8);
            }
            if (m_Mask != 0)
            {
                value = value & m_Mask;
            }
            rtrn = value;

        }

        protected override void doWrite(ulong value)
        {
            Int32 writeLen = 1; //set command is always required
            writeLen += this.OffsetBytes; //offset

            Int32 valLen = 0;
            // valLen rounds the bit width up to whole bytes, so 12 bits need 2.
            if (BitWidth != 0)
            {
                valLen = (int) Math.Ceiling(BitWidth / 8d); 
                writeLen += valLen;
            }
            else
            {
                valLen = (Int32)Size; 
                writeLen += (Int32)Size;
            }
            // Example: the command plus offset 2 plus 2 value bytes makes a 5-byte packet;
            // anything over 64 bytes is refused before sending.
            if (writeLen > 64)
            {
                throw new HardwareManagerException("WinUsbIndexAddress: Attempting to write over 64 bytes");
            }
            // The array is new, so the offset bytes between the command and the value are sent as
            // zeros.
            Byte[] setCmd = new Byte[writeLen];
            setCmd[0] = Command;
            if (m_DataType == typeof(byte))
            {
                // Only the low byte of the value is stored, in the slot just after the offset.
                setCmd[OffsetBytes + 1] = BitConverter.GetBytes((Int16)(byte)value)[0];
            }
            else if (m_DataType == typeof(UInt16))
            {
                Buffer.BlockCopy(BitConverter.GetBytes((UInt16)value), 0, setCmd, OffsetBytes + 1, valLen);
            }
            else if (m_DataType == typeof(UInt32))
            {
                Buffer.BlockCopy(BitConverter.GetBytes((UInt32)value), 0, setCmd, OffsetBytes + 1, valLen);
            }
            else if (m_DataType == typeof(UInt64))
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, setCmd, OffsetBytes + 1, valLen);
            }
            this.m_UsbDevice.Send(setCmd, writeLen, this.WritePipe, this.m_AbortHandle);
            // The device's reply to the write is read into a 64-byte buffer and not examined.
            var buf = new byte[64];
            int actualLen;
            this.m_UsbDevice.Receive(buf, buf.Length, out actualLen, this.ReadPipe, this.m_AbortHandle);
        }
        #endregion AddressImplementation
    }
}
