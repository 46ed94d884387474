using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32.SafeHandles;

using HwMgr.Latches;

namespace HwMgr.Devices
{
    /// <summary>
    /// One channel of an FTDI USB bridge, opened by its serial number through the FTD2XX driver.
    /// A channel that the FTCSPI library lists as a high-speed MPSSE device is opened and
    /// initialised through that library instead, so its SPI calls work; the handle it returns is
    /// the driver's own and serves the FTD2XX calls as well. Every call made while no channel is
    /// open returns FT_DEVICE_NOT_OPENED without reaching a native library.
    /// </summary>
    public class FtdiUsbDevice : UsbDevice
    {
        #region Native types
        /// <summary>
        /// FT_SetBitMode modes.
        /// </summary>
        public enum FT_BIT_BANG_MODE : byte
        {
            Asynchronous = 1
        }

        /// <summary>
        /// FTD2XX status codes, as FTCKERROR.
        /// </summary>
        public enum FTCKERROR : uint
        {
            FT_OK = 0
        }

        /// <summary>
        /// FTCSPI status codes.
        /// </summary>
        public enum Ftc_Status : uint
        {
            FTC_SUCCESS = 0,
            FTC_INVALID_HANDLE = 1,
            FTC_DEVICE_NOT_FOUND = 2,
            FTC_DEVICE_NOT_OPENED = 3,
            FTC_IO_ERROR = 4
        }

        /// <summary>
        /// FT_PROGRAM_DATA, the EEPROM contents, laid out up to the version 4 (FT4232H)
        /// extensions. The four strings are native char pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Ft_Program_Data
        {
            public uint Signature1;
            public uint Signature2;
            public uint Version;
            public ushort VendorId;
            public ushort ProductId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Manufacturer;
            [MarshalAs(UnmanagedType.LPStr)]
            public string ManufacturerId;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Description;
            [MarshalAs(UnmanagedType.LPStr)]
            public string SerialNumber;
            public ushort MaxPower;
            public ushort PnP;
            public ushort SelfPowered;
            public ushort RemoteWakeup;
            // Rev4 (FT232B) extensions
            public byte Rev4;
            public byte IsoIn;
            public byte IsoOut;
            public byte PullDownEnable;
            public byte SerNumEnable;
            public byte USBVersionEnable;
            public ushort USBVersion;
            // Rev 5 (FT2232) extensions
            public byte Rev5;
            public byte IsoInA;
            public byte IsoInB;
            public byte IsoOutA;
            public byte IsoOutB;
            public byte PullDownEnable5;
            public byte SerNumEnable5;
            public byte USBVersionEnable5;
            public ushort USBVersion5;
            public byte AIsHighCurrent;
            public byte BIsHighCurrent;
            public byte IFAIsFifo;
            public byte IFAIsFifoTar;
            public byte IFAIsFastSer;
            public byte AIsVCP;
            public byte IFBIsFifo;
            public byte IFBIsFifoTar;
            public byte IFBIsFastSer;
            public byte BIsVCP;
            // Rev 6 (FT232R) extensions
            public byte UseExtOsc;
            public byte HighDriveIOs;
            public byte EndPointSize;
            public byte PullDownEnableR;
            public byte SerNumEnableR;
            public byte InvertTXD;
            public byte InvertRXD;
            public byte InvertRTS;
            public byte InvertCTS;
            public byte InvertDTR;
            public byte InvertDSR;
            public byte InvertDCD;
            public byte InvertRI;
            public byte Cbus0;
            public byte Cbus1;
            public byte Cbus2;
            public byte Cbus3;
            public byte Cbus4;
            public byte RIsD2XX;
            // Rev 7 (FT2232H) extensions
            public byte PullDownEnable7;
            public byte SerNumEnable7;
            public byte ALSlowSlew;
            public byte ALSchmittInput;
            public byte ALDriveCurrent;
            public byte AHSlowSlew;
            public byte AHSchmittInput;
            public byte AHDriveCurrent;
            public byte BLSlowSlew;
            public byte BLSchmittInput;
            public byte BLDriveCurrent;
            public byte BHSlowSlew;
            public byte BHSchmittInput;
            public byte BHDriveCurrent;
            public byte IFAIsFifo7;
            public byte IFAIsFifoTar7;
            public byte IFAIsFastSer7;
            public byte AIsVCP7;
            public byte IFBIsFifo7;
            public byte IFBIsFifoTar7;
            public byte IFBIsFastSer7;
            public byte BIsVCP7;
            public byte PowerSaveEnable;
            // Rev 8 (FT4232H) extensions
            public byte PullDownEnable8;
            public byte SerNumEnable8;
            public byte ASlowSlew;
            public byte ASchmittInput;
            public byte ADriveCurrent;
            public byte BSlowSlew;
            public byte BSchmittInput;
            public byte BDriveCurrent;
            public byte CSlowSlew;
            public byte CSchmittInput;
            public byte CDriveCurrent;
            public byte DSlowSlew;
            public byte DSchmittInput;
            public byte DDriveCurrent;
            public byte ARIIsTXDEN;
            public byte BRIIsTXDEN;
            public byte CRIIsTXDEN;
            public byte DRIIsTXDEN;
            public byte AIsVCP8;
            public byte BIsVCP8;
            public byte CIsVCP8;
            public byte DIsVCP8;
        }

        /// <summary>
        /// FTC_INIT_CONDITION: pin states before an SPI transfer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Ftc_Init_Condition
        {
            public bool bClockPinState;
            public bool bDataOutPinState;
            public bool bChipSelectPinState;
            public uint dwChipSelectPin;
        }

        /// <summary>
        /// FTC_WAIT_DATA_WRITE: whether and how long an SPI write waits for a completion pin.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Ftc_Wait_Data_Write
        {
            public bool WaitDataWriteComplete;
            public uint WaitDataWritePin;
            public bool DataWriteCompleteState;
            public uint DataWriteTimeoutmSecs;
        }

        /// <summary>
        /// FTH_HIGHER_OUTPUT_PINS: states of the eight upper GPIO pins during an SPI transfer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Fth_Higher_Output_Pins
        {
            public bool bPin1State;
            public bool bPin1ActiveState;
            public bool bPin2State;
            public bool bPin2ActiveState;
            public bool bPin3State;
            public bool bPin3ActiveState;
            public bool bPin4State;
            public bool bPin4ActiveState;
            public bool bPin5State;
            public bool bPin5ActiveState;
            public bool bPin6State;
            public bool bPin6ActiveState;
            public bool bPin7State;
            public bool bPin7ActiveState;
            public bool bPin8State;
            public bool bPin8ActiveState;
        }

        /// <summary>
        /// Control bytes clocked out ahead of an SPI transfer; FTCSPI's fixed size of 256 bytes.
        /// </summary>
        public class WriteControlByteBuffer
        {
            public byte[] Buffer = new byte[256];
        }

        /// <summary>
        /// Data bytes for an SPI write or a raw FT_Write of MPSSE commands; FTCSPI's fixed size
        /// of 65536 bytes.
        /// </summary>
        public class WriteDataByteBuffer
        {
            public byte[] Buffer = new byte[65536];
        }

        /// <summary>
        /// Data bytes read by an SPI read; FTCSPI's fixed size of 65536 bytes.
        /// </summary>
        public class ReadDataByteBuffer
        {
            public byte[] Buffer = new byte[65536];
        }
        #endregion

        #region FTD2XX.dll and FTCSPI.dll
        private const uint FT_OPEN_BY_SERIAL_NUMBER = 1;

        private static class Ftd2xx
        {
            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_CreateDeviceInfoList(out uint numDevs);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_GetDeviceInfoDetail(uint index, out uint flags, out uint type, out uint id,
                out uint locId, byte[] serialNumber, byte[] description, out IntPtr ftHandle);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_OpenEx(string serialNumber, uint flags, out IntPtr ftHandle);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_Close(IntPtr ftHandle);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_Read(SafeHandle ftHandle, IntPtr buffer, uint bytesToRead, out uint bytesReturned);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_Write(SafeHandle ftHandle, IntPtr buffer, uint bytesToWrite, out uint bytesWritten);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_SetBitMode(SafeHandle ftHandle, byte mask, byte enable);

            /// <summary>
            /// Takes a native FT_PROGRAM_DATA whose string pointers lead to buffers the driver
            /// fills.
            /// </summary>
            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_EE_Read(SafeHandle ftHandle, IntPtr programData);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_EE_Program(SafeHandle ftHandle, ref Ft_Program_Data programData);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_EraseEE(SafeHandle ftHandle);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_EE_UASize(SafeHandle ftHandle, out uint size);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_EE_UAWrite(SafeHandle ftHandle, IntPtr data, uint dataLength);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_EE_UARead(SafeHandle ftHandle, IntPtr data, uint dataLength, out uint bytesRead);

            [DllImport("FTD2XX.dll")]
            internal static extern uint FT_GetDeviceInfo(SafeHandle ftHandle, out uint deviceType, out uint deviceId,
                byte[] serialNumber, byte[] description, IntPtr dummy);
        }

        /// <summary>
        /// FTCSPI handles are 32-bit values.
        /// </summary>
        private static class Ftcspi
        {
            [DllImport("FTCSPI.dll")]
            internal static extern uint SPI_GetNumHiSpeedDevices(out uint numHiSpeedDevices);

            [DllImport("FTCSPI.dll")]
            internal static extern uint SPI_GetHiSpeedDeviceNameLocIDChannel(uint deviceNameIndex, byte[] deviceNameBuffer,
                uint deviceNameBufferSize, out uint locationId, byte[] channelBuffer, uint channelBufferSize,
                out uint hiSpeedDeviceType);

            [DllImport("FTCSPI.dll")]
            internal static extern uint SPI_OpenHiSpeedDevice(byte[] deviceName, uint locationId, byte[] channel,
                out uint ftcHandle);

            [DllImport("FTCSPI.dll")]
            internal static extern uint SPI_InitDevice(uint ftcHandle, uint clockDivisor);

            [DllImport("FTCSPI.dll")]
            internal static extern uint SPI_Close(uint ftcHandle);

            [DllImport("FTCSPI.dll")]
            internal static extern uint SPI_WriteHiSpeedDevice(uint ftcHandle, ref Ftc_Init_Condition writeStartCondition,
                bool clockOutDataBitsMSBFirst, bool clockOutDataBitsPosEdge, uint numControlBitsToWrite,
                byte[] writeControlBuffer, uint numControlBytesToWrite, bool writeDataBits, uint numDataBitsToWrite,
                byte[] writeDataBuffer, uint numDataBytesToWrite, ref Ftc_Wait_Data_Write waitDataWriteComplete,
                ref Fth_Higher_Output_Pins highPinsWriteActiveStates);

            [DllImport("FTCSPI.dll")]
            internal static extern uint SPI_ReadHiSpeedDevice(uint ftcHandle, ref Ftc_Init_Condition readStartCondition,
                bool clockOutControlBitsMSBFirst, bool clockOutControlBitsPosEdge, uint numControlBitsToWrite,
                byte[] writeControlBuffer, uint numControlBytesToWrite, bool clockInDataBitsMSBFirst,
                bool clockInDataBitsPosEdge, uint numDataBitsToRead, [Out] byte[] readDataBuffer,
                out uint numDataBytesReturned, ref Fth_Higher_Output_Pins highPinsReadActiveStates);
        }

        /// <summary>
        /// Closes the channel through the library that opened it.
        /// </summary>
        private sealed class FtdiHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            private readonly bool m_OpenedBySpi;

            public FtdiHandle(IntPtr handle, bool openedBySpi) : base(true)
            {
                SetHandle(handle);
                m_OpenedBySpi = openedBySpi;
            }

            protected override bool ReleaseHandle()
            {
                if (m_OpenedBySpi)
                    return Ftcspi.SPI_Close((uint)handle.ToInt64()) == (uint)Ftc_Status.FTC_SUCCESS;
                return Ftd2xx.FT_Close(handle) == Ftdi.FT_OK;
            }
        }
        #endregion

        /// <summary>
        /// Sizes of the string buffers FT_EE_Read fills: manufacturer, manufacturer id,
        /// description and serial number.
        /// </summary>
        private static readonly int[] EepromStringSizes = { 32, 16, 64, 16 };
        private static readonly string[] EepromStringFields = { "Manufacturer", "ManufacturerId", "Description", "SerialNumber" };

        /// <summary>
        /// SPI_InitDevice clock divisor.
        /// </summary>
        private const uint SpiClockDivisor = 5;

        private string m_Identifier;

        // Revision range description for the target device
        private XElement m_RevisionXml;

        private WriteControlByteBuffer m_ControlBuffer;
        private WriteDataByteBuffer m_WriteDataBuffer;
        private ReadDataByteBuffer m_ReadDataBuffer;

        /// <summary>
        /// Throws if no latchfile element is present; a missing deviceid element gives a null
        /// reference.
        /// </summary>
        public FtdiUsbDevice(string nameIn, string assemblyIdIn, XElement xmlDesc, string xmlPath)
            : base(nameIn, assemblyIdIn)
        {
            m_Identifier = xmlDesc.Element("deviceid").Value;
            m_LatchFiles = ReadLatchFiles(xmlDesc, xmlPath, "FTDI USB Device - ");
            m_RevisionXml = xmlDesc.Element("revision");

            m_ControlBuffer = new WriteControlByteBuffer();
            m_WriteDataBuffer = new WriteDataByteBuffer();
            m_ReadDataBuffer = new ReadDataByteBuffer();
        }

        public override string Identifier
        {
            get { return m_Identifier; }
        }

        /// <summary>
        /// Buffers shared by the device's SPI addresses.
        /// </summary>
        public WriteControlByteBuffer ControlBuffer
        {
            get { return m_ControlBuffer; }
        }

        public WriteDataByteBuffer WriteDataBuffer
        {
            get { return m_WriteDataBuffer; }
        }

        public ReadDataByteBuffer ReadDataBuffer
        {
            get { return m_ReadDataBuffer; }
        }

        /// <summary>
        /// False until a channel is opened, and again once it is closed or moved away.
        /// </summary>
        private bool IsOpen
        {
            get { return m_Handle != null && !m_Handle.IsClosed; }
        }

        #region Device Open/Close
        /// <summary>
        /// Opens the channel whose serial number is the device string's ID. Null when it cannot
        /// be opened; a channel the driver lists but cannot open is also reported as an error.
        /// Off Windows no library is called and this returns null.
        /// </summary>
        public override UsbDevice ConnectToUsbDevice(DeviceString devStr)
        {
            if (!NativeIoAvailable)
            {
                return null;
            }

            string serialNumber = devStr.ID;
            uint locationId;
            bool listed = FindLocationId(serialNumber, out locationId);

            FtdiHandle handle = listed ? OpenSpiChannel(locationId) : null;
            if (handle == null)
            {
                IntPtr rawHandle;
                uint status = Ftd2xx.FT_OpenEx(serialNumber, FT_OPEN_BY_SERIAL_NUMBER, out rawHandle);
                if (status != Ftdi.FT_OK)
                {
                    if (listed)
                        HardwareManager.ReportError(String.Format("Error opening FTDI device \"{0}\": FT status {1}", serialNumber, status));
                    return null;
                }
                handle = new FtdiHandle(rawHandle, false);
            }

            m_DeviceString = devStr;
            m_Handle = handle;
            m_IsConnected = true;
            m_ExtensionString = new SuffixAllocator(AssemblyId).GetSuffix();
            return this;
        }

        /// <summary>
        /// Finds the location id of the channel with this serial number in the driver's device
        /// list; false when it is not listed.
        /// </summary>
        private static bool FindLocationId(string serialNumber, out uint locationId)
        {
            locationId = 0;
            uint numDevs;
            if (Ftd2xx.FT_CreateDeviceInfoList(out numDevs) != Ftdi.FT_OK)
                return false;

            byte[] serialBuffer = new byte[16];
            byte[] descriptionBuffer = new byte[64];
            for (uint index = 0; index < numDevs; index++)
            {
                uint flags, type, id, locId;
                IntPtr unused;
                Array.Clear(serialBuffer, 0, serialBuffer.Length);
                if (Ftd2xx.FT_GetDeviceInfoDetail(index, out flags, out type, out id, out locId,
                        serialBuffer, descriptionBuffer, out unused) != Ftdi.FT_OK)
                    continue;

                if (CString(serialBuffer) == serialNumber)
                {
                    locationId = locId;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens and initialises the channel at this location through FTCSPI; null when FTCSPI
        /// does not list it (a channel without MPSSE), cannot open it, or cannot be loaded.
        /// </summary>
        private static FtdiHandle OpenSpiChannel(uint locationId)
        {
            try
            {
                uint numDevices;
                if (Ftcspi.SPI_GetNumHiSpeedDevices(out numDevices) != (uint)Ftc_Status.FTC_SUCCESS)
                    return null;

                byte[] nameBuffer = new byte[100];
                byte[] channelBuffer = new byte[5];
                for (uint index = 0; index < numDevices; index++)
                {
                    uint spiLocationId, deviceType;
                    if (Ftcspi.SPI_GetHiSpeedDeviceNameLocIDChannel(index, nameBuffer, (uint)nameBuffer.Length,
                            out spiLocationId, channelBuffer, (uint)channelBuffer.Length, out deviceType)
                        != (uint)Ftc_Status.FTC_SUCCESS || spiLocationId != locationId)
                        continue;

                    uint ftcHandle;
                    if (Ftcspi.SPI_OpenHiSpeedDevice(nameBuffer, spiLocationId, channelBuffer, out ftcHandle)
                        != (uint)Ftc_Status.FTC_SUCCESS)
                        return null;

                    if (Ftcspi.SPI_InitDevice(ftcHandle, SpiClockDivisor) != (uint)Ftc_Status.FTC_SUCCESS)
                    {
                        Ftcspi.SPI_Close(ftcHandle);
                        return null;
                    }
                    return new FtdiHandle(new IntPtr(ftcHandle), true);
                }
            }
            catch (Exception e) when (e is DllNotFoundException || e is BadImageFormatException)
            {
                // FTCSPI is missing, or is the 32-bit library in a 64-bit process: the channel is
                // opened through FTD2XX alone.
            }
            return null;
        }

        public override bool RemoveUsbDevice()
        {
            return ReleaseConnection();
        }

        public override void MoveConnectionTo(UsbDevice targetDevice)
        {
            var ftdiTarget = targetDevice as FtdiUsbDevice;
            if (ftdiTarget == null)
                throw new HardwareManagerException("FtdiUsbDevice.MoveConnectionTo(UsbDevice): Invalid target, expect derived FtdiUsbDevice");

            MoveConnection(ftdiTarget);
        }

        public override bool CheckRevision(List<LatchBase> devLatches)
        {
            return CheckRevision(m_RevisionXml, devLatches);
        }
        #endregion

        #region FTD2XX calls
        public uint FT_Write(WriteDataByteBuffer buffer, int bytesToWrite, out int bytesWritten)
        {
            return FT_Write(buffer.Buffer, bytesToWrite, out bytesWritten);
        }

        /// <summary>
        /// Writes the first bytesToWrite bytes of the array's memory, whatever its element type.
        /// </summary>
        public uint FT_Write(Array buffer, int bytesToWrite, out int bytesWritten)
        {
            bytesWritten = 0;
            if (!IsOpen)
                return Ftdi.FT_DEVICE_NOT_OPENED;

            uint status;
            uint written;
            using (var pin = new AutoPin(buffer))
            {
                status = Ftd2xx.FT_Write(m_Handle, pin.Ptr, (uint)bytesToWrite, out written);
            }
            bytesWritten = (int)written;
            return status;
        }

        /// <summary>
        /// Reads bytesToRead bytes into the array's memory, whatever its element type.
        /// </summary>
        public uint FT_Read(Array buffer, int bytesToRead, out int bytesRead)
        {
            bytesRead = 0;
            if (!IsOpen)
                return Ftdi.FT_DEVICE_NOT_OPENED;

            uint status;
            uint read;
            using (var pin = new AutoPin(buffer))
            {
                status = Ftd2xx.FT_Read(m_Handle, pin.Ptr, (uint)bytesToRead, out read);
            }
            bytesRead = (int)read;
            return status;
        }

        public uint FT_SetBitMode(byte mask, byte mode)
        {
            if (!IsOpen)
                return Ftdi.FT_DEVICE_NOT_OPENED;
            return Ftd2xx.FT_SetBitMode(m_Handle, mask, mode);
        }

        /// <summary>
        /// Reads the EEPROM into data. Signature1, Signature2 and Version select the layout; the
        /// strings are read into buffers of the driver's sizes, whatever data held before. data
        /// is changed only when the read succeeds.
        /// </summary>
        public uint FT_EERead(ref Ft_Program_Data data)
        {
            if (!IsOpen)
                return Ftdi.FT_DEVICE_NOT_OPENED;

            // The strings go out as null pointers and are then pointed at the read buffers.
            Ft_Program_Data request = data;
            request.Manufacturer = null;
            request.ManufacturerId = null;
            request.Description = null;
            request.SerialNumber = null;

            Type dataType = typeof(Ft_Program_Data);
            IntPtr native = Marshal.AllocHGlobal(Marshal.SizeOf(dataType));
            IntPtr[] strings = new IntPtr[EepromStringSizes.Length];
            try
            {
                Marshal.StructureToPtr(request, native, false);
                for (int i = 0; i < strings.Length; i++)
                {
                    strings[i] = Marshal.AllocHGlobal(EepromStringSizes[i]);
                    Marshal.Copy(new byte[EepromStringSizes[i]], 0, strings[i], EepromStringSizes[i]);
                    Marshal.WriteIntPtr(native, (int)Marshal.OffsetOf(dataType, EepromStringFields[i]), strings[i]);
                }

                uint status = Ftd2xx.FT_EE_Read(m_Handle, native);
                if (status == Ftdi.FT_OK)
                    data = (Ft_Program_Data)Marshal.PtrToStructure(native, dataType);
                return status;
            }
            finally
            {
                foreach (IntPtr s in strings)
                {
                    if (s != IntPtr.Zero)
                        Marshal.FreeHGlobal(s);
                }
                Marshal.FreeHGlobal(native);
            }
        }

        public uint FT_EeProgram(Ft_Program_Data data)
        {
            if (!IsOpen)
                return Ftdi.FT_DEVICE_NOT_OPENED;
            return Ftd2xx.FT_EE_Program(m_Handle, ref data);
        }

        public uint FT_EraseEe()
        {
            if (!IsOpen)
                return Ftdi.FT_DEVICE_NOT_OPENED;
            return Ftd2xx.FT_EraseEE(m_Handle);
        }

        /// <summary>
        /// Size in bytes of the EEPROM user area; 0 when the call fails.
        /// </summary>
        public uint FT_Ee_UASize(out uint size)
        {
            size = 0;
            if (!IsOpen)
                return Ftdi.FT_DEVICE_NOT_OPENED;
            return Ftd2xx.FT_EE_UASize(m_Handle, out size);
        }

        public uint FT_Ee_UAWrite(IntPtr data, uint length)
        {
            if (!IsOpen)
                return Ftdi.FT_DEVICE_NOT_OPENED;
            return Ftd2xx.FT_EE_UAWrite(m_Handle, data, length);
        }

        public uint FT_Ee_UARead(IntPtr data, uint length, out uint bytesRead)
        {
            bytesRead = 0;
            if (!IsOpen)
                return Ftdi.FT_DEVICE_NOT_OPENED;
            return Ftd2xx.FT_EE_UARead(m_Handle, data, length, out bytesRead);
        }

        /// <summary>
        /// The driver writes up to 16 bytes of serial number and 64 of description; a null
        /// array is replaced by a scratch buffer so the driver always has room.
        /// </summary>
        public uint FTGetDeviceInfo(ref uint deviceType, ref uint deviceId, byte[] serialNumber, byte[] description)
        {
            if (!IsOpen)
                return Ftdi.FT_DEVICE_NOT_OPENED;
            return Ftd2xx.FT_GetDeviceInfo(m_Handle, out deviceType, out deviceId,
                serialNumber ?? new byte[16], description ?? new byte[64], IntPtr.Zero);
        }
        #endregion

        #region FTCSPI calls
        public uint Spi_WriteHiSpeedDevice(ref Ftc_Init_Condition writeStartCondition, bool clockOutDataBitsMSBFirst,
            bool clockOutDataBitsPosEdge, uint numControlBitsToWrite, WriteControlByteBuffer writeControlBuffer,
            uint numControlBytesToWrite, bool writeDataBits, uint numDataBitsToWrite, WriteDataByteBuffer writeDataBuffer,
            uint numDataBytesToWrite, ref Ftc_Wait_Data_Write waitDataWriteComplete,
            ref Fth_Higher_Output_Pins highPinsWriteActiveStates)
        {
            if (!IsOpen)
                return (uint)Ftc_Status.FTC_DEVICE_NOT_OPENED;
            return Ftcspi.SPI_WriteHiSpeedDevice(SpiHandle, ref writeStartCondition, clockOutDataBitsMSBFirst,
                clockOutDataBitsPosEdge, numControlBitsToWrite, writeControlBuffer.Buffer, numControlBytesToWrite,
                writeDataBits, numDataBitsToWrite, writeDataBuffer.Buffer, numDataBytesToWrite,
                ref waitDataWriteComplete, ref highPinsWriteActiveStates);
        }

        public uint Spi_ReadHiSpeedDevice(ref Ftc_Init_Condition readStartCondition, bool clockOutControlBitsMSBFirst,
            bool clockOutControlBitsPosEdge, uint numControlBitsToWrite, WriteControlByteBuffer writeControlBuffer,
            uint numControlBytesToWrite, bool clockInDataBitsMSBFirst, bool clockInDataBitsPosEdge,
            uint numDataBitsToRead, ReadDataByteBuffer readDataBuffer, out uint numDataBytesReturned,
            ref Fth_Higher_Output_Pins highPinsReadActiveStates)
        {
            numDataBytesReturned = 0;
            if (!IsOpen)
                return (uint)Ftc_Status.FTC_DEVICE_NOT_OPENED;
            return Ftcspi.SPI_ReadHiSpeedDevice(SpiHandle, ref readStartCondition, clockOutControlBitsMSBFirst,
                clockOutControlBitsPosEdge, numControlBitsToWrite, writeControlBuffer.Buffer, numControlBytesToWrite,
                clockInDataBitsMSBFirst, clockInDataBitsPosEdge, numDataBitsToRead, readDataBuffer.Buffer,
                out numDataBytesReturned, ref highPinsReadActiveStates);
        }

        /// <summary>
        /// The open handle as FTCSPI takes it; FTCSPI answers FTC_INVALID_HANDLE for a channel it
        /// did not open.
        /// </summary>
        private uint SpiHandle
        {
            get { return (uint)m_Handle.DangerousGetHandle().ToInt64(); }
        }
        #endregion

        /// <summary>
        /// The text of a zero-terminated ASCII buffer.
        /// </summary>
        private static string CString(byte[] buffer)
        {
            int length = Array.IndexOf(buffer, (byte)0);
            return Encoding.ASCII.GetString(buffer, 0, length < 0 ? buffer.Length : length);
        }
    }
}
