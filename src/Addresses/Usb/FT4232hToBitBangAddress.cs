/*
 * Drives an FTDI device in asynchronous bit-bang mode as a one-byte, write-only register. Init
 * runs the base setup and then switches the device into bit-bang mode using the pin mask from the
 * "iobitmap" setting, so that setting must be applied before Init runs. Each read or write moves
 * exactly as many bytes as its value type holds, through FT_Read or FT_Write on the shared USB
 * device.
 */
using System;
using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{
    [XmlType("FtdiUsbToBitBang")]
    public class FT4232hToBitBangAddress : FtdiAddress
    {
        /// <summary>
        /// Pin mask handed to FT_SetBitMode in Init; it stays zero if the configuration supplies no
        /// iobitmap.
        /// </summary>
        protected byte m_IoBitMap;

        
        private const uint mc_BitBangAddressSize = 1;
        
        // Constructor
        public FT4232hToBitBangAddress(HardwareDevice devIn)
            : base(devIn)
        {
            
        }

        /// <summary>
        /// Fixed at one byte; the setter discards whatever is assigned, so configuration cannot
        /// widen the address.
        /// </summary>
        public override uint Size
        {
            get { return mc_BitBangAddressSize; }
            set { }
        }

        public override AccessType Access
        {
            get
            {
                return base.Access;
            }
            // The assigned value is ignored and WriteOnly is stored every time, so this setter can
            // never make the address readable.
            set
            {
                base.Access = AccessType.WriteOnly;
            }
        }

        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.WriteOnly;
            }
        }

        [XmlProperty("iobitmap")]
        public HexStringContainer BitMap
        {
            // Only the low 8 bits of the hex value survive the cast, e.g. 0x1F0 becomes 0xF0.
            set { m_IoBitMap = (byte)value.Value;  }
        }

        public override void Init()
        {
            base.Init();
            // Placed after base.Init so the base setup completes before the bit mode is applied
            // with the stored mask.
            m_UsbDevice.FT_SetBitMode(m_IoBitMap, (byte)FtdiUsbDevice.FT_BIT_BANG_MODE.Asynchronous);
        }

        protected override void vread(out byte rtrn)
        {
            byte[] buff = new byte[1];
            int bytesRead;
            m_UsbDevice.FT_Read(buff, 1, out bytesRead);
            rtrn = buff[0];
        }

        /// <summary>
        /// The wider overloads pass a one-element array of the matching type, with a byte count of
        /// 2, 4 or 8 equal to the element size.
        /// </summary>
        protected override void vread(out ushort rtrn)
        {
            UInt16[] buff = new UInt16[1];
            int bytesRead;
            m_UsbDevice.FT_Read(buff, 2, out bytesRead);
            rtrn = buff[0];
        }

        protected override void vread(out uint rtrn)
        {
            uint[] buff = new uint[1];
            int bytesRead;
            m_UsbDevice.FT_Read(buff, 4, out bytesRead);
            rtrn = buff[0];
        }

        protected override void vread(out ulong rtrn)
        {
            ulong[] buff = new ulong[1];
            int bytesRead;
            m_UsbDevice.FT_Read(buff, 8, out bytesRead);
            rtrn = buff[0];
        }

        protected override void vwrite(byte value)
        {
            byte[] buff = new byte[1];
            buff[0] = value;
            int bytesWritten;
            m_UsbDevice.FT_Write(buff, 1, out bytesWritten);
        }

        protected override void vwrite(ushort value)
        {
            UInt16[] buff = new UInt16[1];
            buff[0] = value;
            int bytesWritten;
            m_UsbDevice.FT_Write(buff, 2, out bytesWritten);
        }

        protected override void vwrite(uint value)
        {
            uint[] buff = new uint[1];
            buff[0] = value;
            int bytesWritten;
            m_UsbDevice.FT_Write(buff, 4, out bytesWritten);
        }

        protected override void vwrite(ulong value)
        {
            ulong[] buff = new ulong[1];
            buff[0] = value;
            int bytesWritten;
            m_UsbDevice.FT_Write(buff, 8, out bytesWritten);
        }
    }
}
