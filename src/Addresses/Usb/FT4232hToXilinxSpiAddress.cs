/*
 * Specializes the SPI address for a register protocol in which every transfer starts with an
 * opcode byte and a device address byte. Reads send 17 control bits spread over three bytes (read
 * opcode, address and a zeroed third byte) and assemble the returned bytes most-significant first.
 * Writes send a 16-bit control phase (write opcode and address) followed by the value, also
 * most-significant first, through the base CommonWrite. Narrow writes step up to the next wider
 * overload whenever the configured width does not fit, ending at the 64-bit write. Width and
 * address come from the base hooks GetWidth and GetDeviceAddress.
 */
using System;
using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{
    [XmlType("FtdiUsbToXilinxSpi")]
    public class FT4232hToXilinxSpiAddress : FT4232hToSpiAddress
    {
        #region Constants
        /// <summary>
        /// Write and read opcodes placed in control byte 0; mc_ReadRegOpcode and mc_ReadOpcode hold
        /// the same value.
        /// </summary>
        protected const byte mc_WriteOpcode = 0x86;
        protected const byte mc_ReadRegOpcode = 0xA9;
        protected const byte mc_ReadOpcode = 0xA9;
        #endregion

        // Constructor
        public FT4232hToXilinxSpiAddress(HardwareDevice devIn)
            : base(devIn)
        {

        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        /// <summary>
        /// Only the low 8 bits go out because each transfer casts the address to byte, e.g. 0x105
        /// is sent as 0x05.
        /// </summary>
        [XmlProperty("deviceaddress")]
        public uint DeviceAddress
        {
            get { return m_DeviceAddress; }
            set { m_DeviceAddress = value; }
        }

        protected override void vread(out byte rtrn)
        {
            uint status = 0;

            // Buffers are fetched from m_UsbDevice on each call instead of using the base class's
            // cached fields.
            FtdiUsbDevice.WriteControlByteBuffer controlBuffer = m_UsbDevice.ControlBuffer;
            FtdiUsbDevice.ReadDataByteBuffer dataBuffer = m_UsbDevice.ReadDataBuffer;

            // Cleared before the transfer, so a position the device does not fill reads as 0.
            dataBuffer.Buffer[0] = 0;
            controlBuffer.Buffer[0] = mc_ReadOpcode;
            controlBuffer.Buffer[1] = (byte)GetDeviceAddress();
            controlBuffer.Buffer[2] = 0;

            // The 17 control bits span three bytes: opcode, address and the zeroed third byte. The
            // data width is not clamped in this overload, unlike in the wider ones.
            status = CommonRead(controlBuffer, 3, 17, dataBuffer, 1, GetWidth());
            if (status != 0)
            {
                throw new Exception("FT4232hToXilinxSpiAddress::vread: " + ErrorString(status));
            }

            rtrn = dataBuffer.Buffer[0];

        }

        protected override void vread(out ushort rtrn)
        {
            uint status = 0;
            uint width = GetWidth();
            // Clamped so a width configured wider than the type is never requested, e.g. a width
            // of 24 reads 16 bits into the two bytes.
            if (width > 16) { width = 16; }

            FtdiUsbDevice.WriteControlByteBuffer controlBuffer = m_UsbDevice.ControlBuffer;
            FtdiUsbDevice.ReadDataByteBuffer dataBuffer = m_UsbDevice.ReadDataBuffer;

            dataBuffer.Buffer[1] = 0;
            dataBuffer.Buffer[0] = 0;
            byte deviceAddress = (byte)GetDeviceAddress();
            controlBuffer.Buffer[0] = mc_ReadOpcode;
            controlBuffer.Buffer[1] = deviceAddress;
            controlBuffer.Buffer[2] = 0;

            status = CommonRead(controlBuffer, 3, 17, dataBuffer, 2, width);
            if (status != 0)
            {
                throw new Exception("FT4232hToXilinxSpiAddress::vread: " + ErrorString(status));
            }

            // Assembled most-significant byte first, e.g. Buffer[0]=0x12 and Buffer[1]=0x34 give
            // 0x1234. This is the reverse of the base class's BitConverter order on little-endian
            // hosts.
            rtrn = (ushort)((dataBuffer.Buffer[0] << 8) | dataBuffer.Buffer[1]);
        }

        protected override void vread(out uint rtrn)
        {
            // Delegates to a non-virtual method, so a subclass that overrides vread(uint) can
            // still reach this implementation.
            vreadInternal(out rtrn);
        }

        protected void vreadInternal(out uint rtrn)
        {
            uint status = 0;
            uint width = GetWidth();
            if (width > 32) { width = 32; }

            FtdiUsbDevice.WriteControlByteBuffer controlBuffer = m_UsbDevice.ControlBuffer;
            FtdiUsbDevice.ReadDataByteBuffer dataBuffer = m_UsbDevice.ReadDataBuffer;

            dataBuffer.Buffer[3] = 0;
            dataBuffer.Buffer[2] = 0;
            dataBuffer.Buffer[1] = 0;
            dataBuffer.Buffer[0] = 0;
            byte deviceAddress = (byte)GetDeviceAddress();
            controlBuffer.Buffer[0] = mc_ReadOpcode;
            controlBuffer.Buffer[1] = deviceAddress;
            controlBuffer.Buffer[2] = 0;

            status = CommonRead(controlBuffer, 3, 17, dataBuffer, 4, width);
            if (status != 0)
            {
                throw new Exception("FT4232hToXilinxSpiAddress::vread: " + ErrorString(status));
            }

            // The same big-endian assembly over four bytes, e.g. 0x12, 0x34, 0x56, 0x78 give
            // 0x12345678.
            rtrn = ((uint)(dataBuffer.Buffer[0]) << 24 | (uint)(dataBuffer.Buffer[1] << 16) | (uint)(dataBuffer.Buffer[2] << 8) | dataBuffer.Buffer[3]);
        }

        protected override void vread(out ulong rtrn)
        {
            uint status = 0;
            uint width = GetWidth();
            if (width > 64) { width = 64; }

            FtdiUsbDevice.WriteControlByteBuffer controlBuffer = m_UsbDevice.ControlBuffer;
            FtdiUsbDevice.ReadDataByteBuffer dataBuffer = m_UsbDevice.ReadDataBuffer;
            
            dataBuffer.Buffer[7] = 0;
            dataBuffer.Buffer[6] = 0;
            dataBuffer.Buffer[5] = 0;
            dataBuffer.Buffer[4] = 0;
            dataBuffer.Buffer[3] = 0;
            dataBuffer.Buffer[2] = 0;
            dataBuffer.Buffer[1] = 0;
            dataBuffer.Buffer[0] = 0;
            controlBuffer.Buffer[0] = mc_ReadOpcode;
            controlBuffer.Buffer[1] = (byte)GetDeviceAddress();
            controlBuffer.Buffer[2] = 0;

            status = CommonRead(controlBuffer, 3, 17, dataBuffer, 8, width);
            if (status != 0)
            {
                throw new Exception("FT4232hToXilinxSpiAddress::vread: " + ErrorString(status));
            }

            rtrn = ((ulong)dataBuffer.Buffer[0] << 56 | (ulong)dataBuffer.Buffer[1] << 48 | (ulong)dataBuffer.Buffer[2] << 40 | (ulong)dataBuffer.Buffer[3] << 32
                | (ulong)dataBuffer.Buffer[4] << 24 | (ulong)dataBuffer.Buffer[5] << 16 | (ulong)dataBuffer.Buffer[6] << 8 | dataBuffer.Buffer[7]);
        }

        protected override void vwrite(byte value)
        {
            // Steps up when the width exceeds 8 bits. For example, a byte written to a 24-bit
            // register goes through the ushort overload and then the uint overload, which sends 4
            // data bytes with a 24-bit width.
            if (GetWidth() > 8)
            {
                vwrite((ushort)value);
            }
            else
            {
                uint status = 0;

                FtdiUsbDevice.WriteControlByteBuffer controlBuffer = m_UsbDevice.ControlBuffer;
                FtdiUsbDevice.WriteDataByteBuffer dataBuffer = m_UsbDevice.WriteDataBuffer;

                controlBuffer.Buffer[0] = mc_WriteOpcode;
                controlBuffer.Buffer[1] = (byte)GetDeviceAddress();
                // Here the value goes in the data phase, whereas the base class sends it as
                // control bytes.
                dataBuffer.Buffer[0] = value;

                // Two control bytes give a 16-bit control phase (opcode, then address), followed
                // by one data byte clocked with the configured width.
                status = CommonWrite(controlBuffer, 2, 16, dataBuffer, 1, GetWidth());
                if (status != 0)
                {
                    throw new Exception("FT4232hToXilinxSpiAddress::vwrite: " + ErrorString(status));
                }
            }
        }

        protected override void vwrite(ushort value)
        {
            if (GetWidth() > 16)
            {
                vwrite((UInt32)value);
            }
            else
            {
                uint status = 0;

                FtdiUsbDevice.WriteControlByteBuffer controlBuffer = m_UsbDevice.ControlBuffer;
                FtdiUsbDevice.WriteDataByteBuffer dataBuffer = m_UsbDevice.WriteDataBuffer;

                controlBuffer.Buffer[0] = mc_WriteOpcode;
                controlBuffer.Buffer[1] = (byte)GetDeviceAddress();
                byte intValueLow = (byte)((value) & 0xFF);
                byte intValueHigh = (byte)((value >> 8) & 0xFF);
                // High byte first, e.g. 0xABCD is sent as 0xAB, 0xCD.
                dataBuffer.Buffer[0] = intValueHigh;
                dataBuffer.Buffer[1] = intValueLow;

                status = CommonWrite(controlBuffer, 2, 16, dataBuffer, 2, this.GetWidth());
                if (status != 0)
                {
                    throw new Exception("FT4232hToXilinxSpiAddress::vwrite: " + ErrorString(status));
                }
            }
        }

        protected override void vwrite(uint value)
        {
            // Same pattern as vread(uint): the non-virtual vwriteInternal stays reachable from
            // subclasses that override this overload.
            vwriteInternal(value);
        }

        protected void vwriteInternal(uint value)
        {
            // Widths above 32 continue to the 64-bit overload, which is the last step and does not
            // check the width.
            if (GetWidth() > 32)
            {
                vwrite((UInt64)value);
            }
            else
            {
                uint status = 0;

                FtdiUsbDevice.WriteControlByteBuffer controlBuffer = m_UsbDevice.ControlBuffer;
                FtdiUsbDevice.WriteDataByteBuffer dataBuffer = m_UsbDevice.WriteDataBuffer;

                controlBuffer.Buffer[0] = mc_WriteOpcode;
                controlBuffer.Buffer[1] = (byte)GetDeviceAddress();
                byte intValueLow = (byte)((value) & 0xFF);
                byte intValueMid1 = (byte)((value >> 8) & 0xFF);
                byte intValueMid2 = (byte)((value >> 16) & 0xFF);
                byte intValueHigh = (byte)((value >> 24) & 0xFF);
                dataBuffer.Buffer[0] = intValueHigh;
                dataBuffer.Buffer[1] = intValueMid2;
                dataBuffer.Buffer[2] = intValueMid1;
                dataBuffer.Buffer[3] = intValueLow;

                status = CommonWrite(controlBuffer, 2, 16, dataBuffer, 4, GetWidth());
                if (status != 0)
                {
                    throw new Exception("FT4232hToXilinxSpiAddress::vwrite: " + ErrorString(status));
                }
            }
        }

        protected override void vwrite(ulong value)
        {
            uint status = 0;

            FtdiUsbDevice.WriteControlByteBuffer controlBuffer = m_UsbDevice.ControlBuffer;
            FtdiUsbDevice.WriteDataByteBuffer dataBuffer = m_UsbDevice.WriteDataBuffer;

            controlBuffer.Buffer[0] = mc_WriteOpcode;
            controlBuffer.Buffer[1] = (byte)GetDeviceAddress();
            byte intValueLow = (byte)((value) & 0xFF);
            byte intValueMid1 = (byte)((value >> 8) & 0xFF);
            byte intValueMid2 = (byte)((value >> 16) & 0xFF);
            byte intValueMid3 = (byte)((value >> 24) & 0xFF);
            byte intValueMid4 = (byte)((value >> 32) & 0xFF);
            byte intValueMid5 = (byte)((value >> 40) & 0xFF);
            byte intValueMid6 = (byte)((value >> 48) & 0xFF);
            byte intValueHigh = (byte)((value >> 56) & 0xFF);
            // Eight bytes, most-significant first, e.g. 0x0102030405060708 is placed as 01 02 03
            // 04 05 06 07 08. GetWidth is passed unclamped, so a width below 64 is paired with 8
            // data bytes.
            dataBuffer.Buffer[0] = intValueHigh;
            dataBuffer.Buffer[1] = intValueMid6;
            dataBuffer.Buffer[2] = intValueMid5;
            dataBuffer.Buffer[3] = intValueMid4;
            dataBuffer.Buffer[4] = intValueMid3;
            dataBuffer.Buffer[5] = intValueMid2;
            dataBuffer.Buffer[6] = intValueMid1;
            dataBuffer.Buffer[7] = intValueLow;

            status = CommonWrite(controlBuffer, 2, 16, dataBuffer, 8, GetWidth());
            if (status != 0)
            {
                throw new Exception("FT4232hToXilinxSpiAddress::vwrite: " + ErrorString(status));
            }
        }

    }
}
