/*
 * Drives SPI transfers through an FTDI high-speed SPI interface and presents them as register
 * reads and writes of a configured bit width. The constructor takes the device's control,
 * write-data and read-data buffers and builds a fixed pin setup (init condition and high output
 * pins), which every transfer passes by reference. Reads go through CommonRead, which clocks data
 * in with an empty control phase and retries on one specific status. Writes place the value in the
 * control buffer and send it through CommonControl with no data phase. CommonWrite, GetWidth and
 * GetDeviceAddress serve subclasses that add an opcode and address phase, and any non-zero status
 * becomes an exception carrying a name from ErrorString.
 */
using System;
using System.Text;
using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{
    [XmlType("FtdiUsbToSpi")]
    public class FT4232hToSpiAddress : FtdiAddress
    {
        #region Usb memebers
        /// <summary>
        /// Fetched from m_UsbDevice once in the constructor and reused by each transfer in this
        /// class, so consecutive transfers overwrite each other's buffer contents.
        /// </summary>
        protected FtdiUsbDevice.WriteControlByteBuffer m_ControlBuffer;

        protected FtdiUsbDevice.WriteDataByteBuffer m_WriteDataBuffer;

        protected FtdiUsbDevice.ReadDataByteBuffer m_ReadDataBuffer;

        /// <summary>
        /// Zero unless a subclass assigns it; it is read back through GetDeviceAddress.
        /// </summary>
        protected uint m_DeviceAddress;

        #endregion

        #region Constants
        /// <summary>
        /// CommonRead makes one attempt and, if that returns cm_RetryReadStatus, up to
        /// cm_MaxReadRetries more, so one read makes at most four driver calls.
        /// </summary>
        private const int cm_MaxReadRetries = 3;
        private const uint cm_RetryReadStatus = 20;
        #endregion //Constants

        #region Usb specific settings
        /// <summary>
        /// Clock and data-out start low, and chip select pin 0 has its state flag set true. Because
        /// it is passed by ref to every SPI call, any change the driver makes to it carries into
        /// the next transfer.
        /// </summary>
        private FtdiUsbDevice.Ftc_Init_Condition m_InitCondition;

        /// <summary>
        /// All eight high pins have both their active-state and state flags set to false.
        /// </summary>
        private FtdiUsbDevice.Fth_Higher_Output_Pins m_HighPinsActiveStates;

        
        #endregion //Usb

        #region Width member
        /// <summary>
        /// Transfer length in bits. m_WidthSet records whether configuration supplied it, so Init
        /// derives a default only when it did not.
        /// </summary>
        private uint m_Width = 0;
        private bool m_WidthSet = false;
        #endregion

        #region Status
        /// <summary>
        /// Names returned by ErrorString for the known status codes; the IO error name also serves
        /// as the fallback for any other code.
        /// </summary>
        private string m_InvalidHandleString = "FTC_INVALID_HANDLE";
        private string m_DeviceNotFoundString = "FTC_DEVICE_NOT_FOUND";
        private string m_DeviceNotOpenedString = "FTC_DEVICE_NOT_OPENED";
        private string m_IoErrorString = "FTC_IO_ERROR";
        #endregion
        
        // Constructor
        public FT4232hToSpiAddress(HardwareDevice devIn)
            : base(devIn)
        {
            m_ControlBuffer = m_UsbDevice.ControlBuffer;
            m_ReadDataBuffer = m_UsbDevice.ReadDataBuffer;
            m_WriteDataBuffer = m_UsbDevice.WriteDataBuffer;
            m_DeviceAddress = 0;

            m_InitCondition = new FtdiUsbDevice.Ftc_Init_Condition();
            m_InitCondition.bClockPinState = false;
            m_InitCondition.bDataOutPinState = false;
            m_InitCondition.bChipSelectPinState = true;
            m_InitCondition.dwChipSelectPin = 0;

            m_HighPinsActiveStates = new FtdiUsbDevice.Fth_Higher_Output_Pins();
            m_HighPinsActiveStates.bPin1ActiveState = false;
            m_HighPinsActiveStates.bPin1State = false;
            m_HighPinsActiveStates.bPin2ActiveState = false;
            m_HighPinsActiveStates.bPin2State = false;
            m_HighPinsActiveStates.bPin3ActiveState = false;
            m_HighPinsActiveStates.bPin3State = false;
            m_HighPinsActiveStates.bPin4ActiveState = false;
            m_HighPinsActiveStates.bPin4State = false;
            m_HighPinsActiveStates.bPin5ActiveState = false;
            m_HighPinsActiveStates.bPin5State = false;
            m_HighPinsActiveStates.bPin6ActiveState = false;
            m_HighPinsActiveStates.bPin6State = false;
            m_HighPinsActiveStates.bPin7ActiveState = false;
            m_HighPinsActiveStates.bPin7State = false;
            m_HighPinsActiveStates.bPin8ActiveState = false;
            m_HighPinsActiveStates.bPin8State = false;
        }

        /// <summary>
        /// Write-only configuration property; assigning any value, including 0, marks the width as
        /// explicit.
        /// </summary>
        [XmlProperty("width")]
        public uint Width
        {
            set { m_Width = value; m_WidthSet = true; }
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        public override void Init()
        {
            // The default width is derived after the base setup, e.g. a Size of 4 bytes gives
            // m_Width = 32.
            base.Init();

            // Set width to the size of the address in bits if not explicitly set
            if (!m_WidthSet) { m_Width = Size * 8; }
        }

        protected override void vread(out byte rtrn)
        {
            // Zeroed before the transfer, so any byte position the device does not fill reads as
            // 0.
            m_ReadDataBuffer.Buffer[0] = 0;

            // A new, empty control buffer with lengths 0 and 0 means there is no command phase,
            // and only the m_Width data bits are clocked in.
            FtdiUsbDevice.WriteControlByteBuffer controlBuffer = new FtdiUsbDevice.WriteControlByteBuffer();
            uint status = CommonRead(controlBuffer, 0, 0, m_ReadDataBuffer, 1, m_Width);
            if (status != 0)
            {
                throw new Exception("FT4232hToSpiAddress::vread: " + ErrorString(status));
            }

            rtrn = m_ReadDataBuffer.Buffer[0];
        }

        protected override void vread(out ushort rtrn)
        {
            m_ReadDataBuffer.Buffer[0] = 0;
            m_ReadDataBuffer.Buffer[1] = 0;

            FtdiUsbDevice.WriteControlByteBuffer controlBuffer = new FtdiUsbDevice.WriteControlByteBuffer();
            uint status = CommonRead(controlBuffer, 0, 0, m_ReadDataBuffer, 2, m_Width);
            if (status != 0)
            {
                throw new Exception("FT4232hToSpiAddress::vread: " + ErrorString(status));
            }

            // BitConverter follows the host byte order, so on a little-endian machine Buffer[0] is
            // the low byte, e.g. bytes 0x34, 0x12 give 0x1234.
            rtrn = BitConverter.ToUInt16(m_ReadDataBuffer.Buffer, 0);
        }

        protected override void vread(out uint rtrn)
        {
            m_ReadDataBuffer.Buffer[0] = 0;
            m_ReadDataBuffer.Buffer[1] = 0;
            m_ReadDataBuffer.Buffer[2] = 0;
            m_ReadDataBuffer.Buffer[3] = 0;

            FtdiUsbDevice.WriteControlByteBuffer controlBuffer = new FtdiUsbDevice.WriteControlByteBuffer();
            uint status = CommonRead(controlBuffer, 0, 0, m_ReadDataBuffer, 4, m_Width);
            if (status != 0)
            {
                throw new Exception("FT4232hToSpiAddress::vread: " + ErrorString(status));
            }

            rtrn = BitConverter.ToUInt32(m_ReadDataBuffer.Buffer, 0);
        }

        protected override void vread(out ulong rtrn)
        {
            m_ReadDataBuffer.Buffer[0] = 0;
            m_ReadDataBuffer.Buffer[1] = 0;
            m_ReadDataBuffer.Buffer[2] = 0;
            m_ReadDataBuffer.Buffer[3] = 0;
            m_ReadDataBuffer.Buffer[4] = 0;
            m_ReadDataBuffer.Buffer[5] = 0;
            m_ReadDataBuffer.Buffer[6] = 0;
            m_ReadDataBuffer.Buffer[7] = 0;

            FtdiUsbDevice.WriteControlByteBuffer controlBuffer = new FtdiUsbDevice.WriteControlByteBuffer();
            uint status = CommonRead(controlBuffer, 0, 0, m_ReadDataBuffer, 8, m_Width);
            if (status != 0)
            {
                throw new Exception("FT4232hToSpiAddress::vread: " + ErrorString(status));
            }

            rtrn = BitConverter.ToUInt64(m_ReadDataBuffer.Buffer, 0);
        }

        protected override void vwrite(byte value)
        {
            // ComputeBytes rounds the width up to whole bytes, e.g. a 12-bit width gives 2 control
            // bytes.
            uint controlLengthInBytes = ComputeBytes(m_Width);

            // The value travels in the control phase rather than a data phase; CommonControl sends
            // zero data bytes.
            m_ControlBuffer.Buffer[0] = value;

            uint status = CommonControl(m_ControlBuffer, controlLengthInBytes, m_Width);
            if (status != 0)
            {
                throw new Exception("FT4232hToSpiAddress::vwrite: " + ErrorString(status));
            }
        }

        protected override void vwrite(ushort value)
        {
            uint controlLengthInBytes = ComputeBytes(m_Width);

            // Copies the value in host byte order, so on a little-endian machine the low byte
            // lands in Buffer[0].
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_ControlBuffer.Buffer, 0, 2);

            uint status = CommonControl(m_ControlBuffer, controlLengthInBytes, m_Width);
            if (status != 0)
            {
                throw new Exception("FT4232hToSpiAddress::vwrite: " + ErrorString(status));
            }
        }

        protected override void vwrite(uint value)
        {
            uint controlLengthInBytes = ComputeBytes(m_Width);

            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_ControlBuffer.Buffer, 0, 4);

            uint status = CommonControl(m_ControlBuffer, controlLengthInBytes, m_Width);
            if (status != 0)
            {
                throw new Exception("FT4232hToSpiAddress::vwrite: " + ErrorString(status));
            }
        }

        protected override void vwrite(ulong value)
        {
            uint controlLengthInBytes = ComputeBytes(m_Width);

            // All 8 bytes of the value are copied here.
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_ControlBuffer.Buffer, 0, 8);

            uint status = CommonControl(m_ControlBuffer, controlLengthInBytes, m_Width);
            if (status != 0)
            {
                throw new Exception("FT4232hToSpiAddress::vwrite: " + ErrorString(status));
            }
        }

        /// <summary>
        /// Sends a control phase of controlLengthInBits bits, followed by a data phase of
        /// dataLengthInBits bits, in one driver call. This class's own reads and writes do not call
        /// it; FT4232hToXilinxSpiAddress uses it to follow its opcode and address with the value.
        /// </summary>
        protected uint CommonWrite(FtdiUsbDevice.WriteControlByteBuffer control
            , uint controlLengthInBytes, uint controlLengthInBits
            , FtdiUsbDevice.WriteDataByteBuffer data
            , uint dataLengthInBytes, uint dataLengthInBits)
        {
            FtdiUsbDevice.Ftc_Wait_Data_Write waitDataWrite = new FtdiUsbDevice.Ftc_Wait_Data_Write();

            // Ftc_Wait_Data_Write doesn't seem to wait any
            waitDataWrite.WaitDataWriteComplete = false;
            waitDataWrite.WaitDataWritePin = 0;
            waitDataWrite.DataWriteCompleteState = true;
            waitDataWrite.DataWriteTimeoutmSecs = 5000; // 5 second timeout

            return m_UsbDevice.Spi_WriteHiSpeedDevice(ref m_InitCondition, 
                true, false, controlLengthInBits, 
                control, controlLengthInBytes, true, dataLengthInBits, data, dataLengthInBytes, 
                ref waitDataWrite, 
                ref m_HighPinsActiveStates);
        }

        protected uint CommonRead(FtdiUsbDevice.WriteControlByteBuffer control
            , uint controlLengthInBytes, uint controlLengthInBits
            , FtdiUsbDevice.ReadDataByteBuffer data
            , uint dataLengthInBytes, uint dataLengthInBits)
        {
            uint status = 0;

           
            // First attempt; its status is returned unchanged unless it equals cm_RetryReadStatus.
            status = m_UsbDevice.Spi_ReadHiSpeedDevice(ref m_InitCondition, true, false, 
                controlLengthInBits, control, controlLengthInBytes, true, false, 
                dataLengthInBits, data, out dataLengthInBytes, ref m_HighPinsActiveStates);
            
            // Retries happen only on status 20. For example, results 20, 20, 0 stop after the
            // second retry and return 0, while four 20s in a row return 20.
            if (status == cm_RetryReadStatus)
            {
                for (int rtry = 0; rtry < cm_MaxReadRetries; rtry++)
                {
                    status = m_UsbDevice.Spi_ReadHiSpeedDevice(ref m_InitCondition, true, false,
                        controlLengthInBits, control, controlLengthInBytes, true, false,
                        dataLengthInBits, data, out dataLengthInBytes, ref m_HighPinsActiveStates);

                    if (status != cm_RetryReadStatus)
                    {
                        break;
                    }
                }
            }

            return status;
        }

        protected uint CommonControl(FtdiUsbDevice.WriteControlByteBuffer control, uint controlLengthInBytes, uint controlLengthInBits)
        {
            // Uses the same wait settings as CommonWrite. The write-data buffer fills the data
            // argument only, with a length of 0 bytes and 0 bits and the data flag set to false.
            FtdiUsbDevice.Ftc_Wait_Data_Write waitNoDataWrite = new FtdiUsbDevice.Ftc_Wait_Data_Write();

            // Ftc_Wait_Data_Write doesn't seem to wait any
            waitNoDataWrite.WaitDataWriteComplete = false;
            waitNoDataWrite.WaitDataWritePin = 0;
            waitNoDataWrite.DataWriteCompleteState = true;
            waitNoDataWrite.DataWriteTimeoutmSecs = 5000; // 5 second timeout

            uint dataLengthInBytes = 0;

            return m_UsbDevice.Spi_WriteHiSpeedDevice(ref m_InitCondition, 
                true, false, controlLengthInBits, 
                control, controlLengthInBytes, false, dataLengthInBytes * 8, m_WriteDataBuffer, dataLengthInBytes, 
                ref waitNoDataWrite, ref m_HighPinsActiveStates);
        }

        /// <summary>
        /// Virtual hooks that the subclass calls instead of reading the fields, so a further
        /// subclass can supply the width or device address another way.
        /// </summary>
        protected virtual uint GetWidth()
        {
            return m_Width;
        }

        protected virtual uint GetDeviceAddress()
        {
            return m_DeviceAddress;
        }

        protected virtual string ErrorString(uint status)
        {
            // Any code not matched below maps to the same name as FTC_IO_ERROR.
            switch (status)
            {
                case (uint)FtdiUsbDevice.Ftc_Status.FTC_INVALID_HANDLE:
                    return m_InvalidHandleString;
                case (uint)FtdiUsbDevice.Ftc_Status.FTC_DEVICE_NOT_FOUND:
                    return m_DeviceNotFoundString;
                case (uint)FtdiUsbDevice.Ftc_Status.FTC_DEVICE_NOT_OPENED:
                    return m_DeviceNotOpenedString;
                case (uint)FtdiUsbDevice.Ftc_Status.FTC_IO_ERROR:
                    return m_IoErrorString;
                default:
                    return m_IoErrorString;
            }
        }

        /// <summary>
        /// Rounds up to whole bytes. Because "+" binds tighter than "&amp;", the inner term is
        /// ((bits &amp; 7) + 7) &amp; ~7, which is 0 when bits is a multiple of 8 and 8 otherwise.
        /// For example, 8 gives 8/8 = 1, 12 gives (12+8)/8 = 2, and 0 gives 0.
        /// </summary>
        private uint ComputeBytes(uint bits)
        {
            return (bits + ((bits & 7) + 7 & ~(UInt32)0x07)) / 8;
        }
    }
}
