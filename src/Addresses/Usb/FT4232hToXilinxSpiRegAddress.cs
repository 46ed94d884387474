//! \file FT4232hToXilinxSpiRegAddress.cs


using System;

using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{
    /// <summary>
    /// Handles reading and writing registers of XILINX SPI chips connected via a FTDI serial
    /// device. The Basic FTDI protocol clocks data bits into the device from the MOSI pin.  The chip
    /// select pin can be configured to indicate the start of a new transaction.
    /// 
    /// The register being written is placed in the most significant bits starting from the Register Start
    /// forward for Register Width. The Data is place starting from the Data Start forward for Data Width.
    /// 
    /// For XILINX SPI devices, there is no read capability written on the data line.  Could potentially read
    /// the register via a configuration clock command, but that is not supported.
    /// 
    /// Currently only the Write is implemented.
    /// </summary>
    [XmlType("FtdiUsbToXilinxSpiReg")]
    public class FT4232hToXilinxSpiRegAddress : FT4232hToXilinxSpiAddress
    {
        /// <summary>
        /// RegisterNum already masked to RegisterWidth bits and shifted to RegisterStart; Init must
        /// run before any write or this stays 0.
        /// </summary>
        protected int m_RegisterMask;
        /// <summary>
        /// Equal to DataStart; kept separate so the shift and the mask position are read from one
        /// place at write time.
        /// </summary>
        protected int m_DataShift;
        /// <summary>
        /// Set bits mark the data field in place, e.g. DataWidth 16 and DataStart 8 give 0xFFFF00.
        /// </summary>
        protected int m_DataMask;

        /// <summary>
        /// Constructor for FT4232hToXilinxRegAddress
        /// </summary>
        /// <param name="devIn">The FtdiUsbDevice used for this address</param>
        public FT4232hToXilinxSpiRegAddress(HardwareDevice devIn) : base(devIn) { }

        /// <summary>
        /// Defines the default read/write capability for this device.
        /// This device defaults to WriteOnly
        /// </summary>
        public override AccessType DefaultAccess
        {
            // Every vread overload throws, so only write access is valid here.
            get { return AccessType.WriteOnly; }
        }

        /// <summary>
        /// The Register value to place in the Register field
        /// </summary>
        [XmlProperty("register")]
        public int RegisterNum { get; set; }

        /// <summary>
        /// The starting bit to Right Align the Logical Register in the Register field.
        /// </summary>
        [XmlProperty("registerstart")]
        public int RegisterStart { get; set; }

        /// <summary>
        /// The bit width of the Logical Register
        /// </summary>
        [XmlProperty("registerwidth")]
        public int RegisterWidth { get; set; }

        /// <summary>
        /// The starting bit to Right Align the Data Value.
        /// This indicates the rightmost bit of the Data Field to start
        /// writing the datum.
        /// </summary>
        [XmlProperty("datastart")]
        public int DataStart { get; set; }

        /// <summary>
        /// The bit width of the Data field.  This is the width of the width of the
        /// register on the Xilinx chip.
        /// </summary>
        [XmlProperty("datawidth")]
        public int DataWidth { get; set; }

        /// <summary>
        /// The Init method is used to compute some values based on the XML file parameters
        /// read into this class.  It reads the Register and Data Shift values, then
        /// creates Shift values.
        /// </summary>
        public override void Init()
        {
            // Base initialisation runs first so the derived masks below are computed on a fully
            // set up address.
            base.Init();

            m_DataShift = DataStart;

            // Width 8 gives 0xFF; a width of 32 or more wraps because int shifts use only the low
            // 5 bits, so widths must stay below 32.
            int RegisterBitMask = (1 << RegisterWidth) - 1;
            // Bits of RegisterNum above RegisterWidth are dropped, e.g. RegisterNum 0x1F3, width
            // 8, start 24 gives 0xF3000000.
            m_RegisterMask = (RegisterNum & RegisterBitMask) << RegisterStart;

            int DataBitMask = (1 << DataWidth) - 1;
            // The mask sits in place so CreateRegisterValue can clip the shifted value without
            // shifting the mask again.
            m_DataMask = DataBitMask << DataStart;
        }

        /// <summary>
        /// This read input is not supported.  The XILINX SPI does not provide
        /// a method for reading a register, nor does the basic FTDI protocol include
        /// a mechanism for clocking data back into the FTDI device.
        /// 
        /// Noting the Exception is thrown if this method is ever called
        /// </summary>
        /// <param name="rtrn">This value is ignored</param>
        protected override void vread(out byte rtrn)
        {
            // Callers must not read this address; the exception is the only outcome.
            throw new Exception("FT4232hToXilinxSpiRegAddress::vread is unsupported");
        }

        /// <summary>
        /// This read input is not supported.  The XILINX SPI does not provide
        /// a method for reading a register, nor does the basic FTDI protocol include
        /// a mechanism for clocking data back into the FTDI device.
        /// 
        /// Noting the Exception is thrown if this method is ever called
        /// </summary>
        /// <param name="rtrn">This value is ignored</param>
        protected override void vread(out ushort rtrn)
        {
            throw new Exception("FT4232hToXilinxSpiRegAddress::vread is unsupported");
        }

        /// <summary>
        /// This read input is not supported.  The XILINX SPI does not provide
        /// a method for reading a register, nor does the basic FTDI protocol include
        /// a mechanism for clocking data back into the FTDI device.
        /// 
        /// Noting the Exception is thrown if this method is ever called
        /// </summary>
        /// <param name="rtrn">This value is ignored</param>
        protected override void vread(out uint rtrn)
        {
            throw new Exception("FT4232hToXilinxSpiRegAddress::vread is unsupported");
        }

        /// <summary>
        /// This read input is not supported.  The XILINX SPI does not provide
        /// a method for reading a register, nor does the basic FTDI protocol include
        /// a mechanism for clocking data back into the FTDI device.
        /// 
        /// Noting the Exception is thrown if this method is ever called
        /// </summary>
        /// <param name="rtrn">This value is ignored</param>
        protected override void vread(out ulong rtrn)
        {
            throw new Exception("FT4232hToXilinxSpiRegAddress::vread is unsupported");
        }

        /// <summary>
        ///  Write a byte value to the register
        ///  
        ///  The passed in value is shifted so that its Least Significant Bit lines
        ///  up with the DataStart bit.
        ///  
        ///  The passed in value is then masked (using the DataWidth width and DataStart position)
        ///  so only the desired bits are used.
        /// 
        ///  This masked, shifted value is combined via bitwise OR with the Register Number
        ///  so that the register address value is in the bits to the left of the
        ///  DataStart bit.
        /// 
        ///  The final value is written to the chip.
        /// 
        ///  So for a XILINX SPI chip that has an input of 16 data bits placed
        ///  in the left side of a 24 bit word with the 8 LSB bits left low, passing
        ///  in a value of 0xABCD into the vwrite method would result in
        ///     0x000ABCD | 0x(registernum) << 24
        ///  Followed by 8 LSB 0 bits being shifted into the device.
        ///  
        ///  If the DataStart was 0 and the width 16, the final value would be:
        ///      0x000ABCD << 8 | 0x(registernum) << 24
        /// </summary>
        /// <param name="value">The data word to write to the chip</param>
        protected override void vwrite(byte value)
        {
            // The result is cast to byte, so register or data bits above bit 7 are lost for byte
            // writes.
            Byte outValue = CreateRegisterValue(value);
            base.vwrite(outValue);
        }

        /// <summary>
        ///  Write a ushort value to the register
        ///  
        ///  The passed in value is shifted so that its Least Significant Bit lines
        ///  up with the DataStart bit.
        ///  
        ///  The passed in value is then masked (using the DataWidth width and DataStart position)
        ///  so only the desired bits are used.
        /// 
        ///  This masked, shifted value is combined via bitwise OR with the Register Number
        ///  so that the register address value is in the bits to the left of the
        ///  DataStart bit.
        /// 
        ///  The final value is written to the chip.
        /// 
        ///  So for a XILINX SPI chip that has an input of 16 data bits placed
        ///  in the left side of a 24 bit word with the 8 LSB bits left low, passing
        ///  in a value of 0xABCD into the vwrite method would result in
        ///     0x000ABCD | 0x(registernum) << 24
        ///  Followed by 8 LSB 0 bits being shifted into the device.
        ///  
        ///  If the DataStart was 0 and the width 16, the final value would be:
        ///      0x000ABCD << 8 | 0x(registernum) << 24
        /// </summary>
        /// <param name="value">The data word to write to the chip</param>
        protected override void vwrite(ushort value)
        {
            // The result is cast to ushort, so only fields that end at or below bit 15 survive.
            ushort outValue = CreateRegisterValue(value);
            base.vwrite(outValue);
        }

        /// <summary>
        ///  Write a uint value to the register
        ///  
        ///  The passed in value is shifted so that its Least Significant Bit lines
        ///  up with the DataStart bit.
        ///  
        ///  The passed in value is then masked (using the DataWidth width and DataStart position)
        ///  so only the desired bits are used.
        /// 
        ///  This masked, shifted value is combined via bitwise OR with the Register Number
        ///  so that the register address value is in the bits to the left of the
        ///  DataStart bit.
        /// 
        ///  The final value is written to the chip.
        /// 
        ///  So for a XILINX SPI chip that has an input of 16 data bits placed
        ///  in the left side of a 24 bit word with the 8 LSB bits left low, passing
        ///  in a value of 0xABCD into the vwrite method would result in
        ///     0x000ABCD | 0x(registernum) << 24
        ///  Followed by 8 LSB 0 bits being shifted into the device.
        ///  
        ///  If the DataStart was 0 and the width 16, the final value would be:
        ///      0x000ABCD << 8 | 0x(registernum) << 24
        /// </summary>
        /// <param name="value">The data word to write to the chip</param>
        protected override void vwrite(uint value)
        {
            // The full 32-bit word carries both the register field and the data field.
            uint outValue = CreateRegisterValue(value);
            base.vwrite(outValue);
        }

        /// <summary>
        ///  Write a ulong value to the register
        ///  
        ///  The passed in value is shifted so that its Least Significant Bit lines
        ///  up with the DataStart bit.
        ///  
        ///  The passed in value is then masked (using the DataWidth width and DataStart position)
        ///  so only the desired bits are used.
        /// 
        ///  This masked, shifted value is combined via bitwise OR with the Register Number
        ///  so that the register address value is in the bits to the left of the
        ///  DataStart bit.
        /// 
        ///  The final value is written to the chip.
        /// 
        ///  So for a XILINX SPI chip that has an input of 16 data bits placed
        ///  in the left side of a 24 bit word with the 8 LSB bits left low, passing
        ///  in a value of 0xABCD into the vwrite method would result in
        ///     0x000ABCD | 0x(registernum) << 24
        ///  Followed by 8 LSB 0 bits being shifted into the device.
        ///  
        ///  If the DataStart was 0 and the width 16, the final value would be:
        ///      0x000ABCD << 8 | 0x(registernum) << 24
        /// </summary>
        /// <param name="value">The data word to write to the chip</param>
        protected override void vwrite(ulong value)
        {
            // m_DataMask is an int, so the data field cannot reach past bit 31 even on the ulong
            // path.
            ulong outValue = CreateRegisterValue(value);
            base.vwrite(outValue);
        }

        /// <summary>
        /// Masks, shifts and adds the Register Number to the passed in value.  The final
        /// value is used as the write value to the chip - with the Register Number in the
        /// most significant bits of the final value.
        /// </summary>
        /// <param name="value">The value to be written into the chip</param>
        private byte CreateRegisterValue(byte value)
        {
            // Precedence is shift, then AND, then OR: data is shifted, clipped to its field, then
            // the register bits are added.
            return (byte)(value << m_DataShift & m_DataMask | m_RegisterMask);
        }

        /// <summary>
        /// Masks, shifts and adds the Register Number to the passed in value.  The final
        /// value is used as the write value to the chip - with the Register Number in the
        /// most significant bits of the final value.
        /// </summary>
        /// <param name="value">The value to be written into the chip</param>
        private ushort CreateRegisterValue(ushort value)
        {
            return (ushort)(value << m_DataShift & m_DataMask | m_RegisterMask);
        }

        /// <summary>
        /// Masks, shifts and adds the Register Number to the passed in value.  The final
        /// value is used as the write value to the chip - with the Register Number in the
        /// most significant bits of the final value.
        /// </summary>
        /// <param name="value">The value to be written into the chip</param>
        private uint CreateRegisterValue(uint value)
        {
            // Example: value 0xABCD, DataStart 8, DataWidth 16, register 0x12 at start 24 gives
            // 0x12ABCD00.
            return (uint)((value << m_DataShift) & m_DataMask) | (uint)m_RegisterMask;
        }

        /// <summary>
        /// Masks, shifts and adds the Register Number to the passed in value.  The final
        /// value is used as the write value to the chip - with the Register Number in the
        /// most significant bits of the final value.
        /// </summary>
        /// <param name="value">The value to be written into the chip</param>
        private ulong CreateRegisterValue(ulong value)
        {
            // The register mask is widened through uint, so it always lands in the low 32 bits.
            return ((value << m_DataShift) & (ulong)m_DataMask) | (uint)m_RegisterMask;
        }

        /// <summary>
        /// Extracts data from the register after shifting the data into the
        /// lower bits as defined by the DataStart bit (the LSB of the Data
        /// field).
        /// </summary>
        /// <param name="regValue">The value to be read from the chip register</param>
        private byte ExtractData(byte regValue)
        {
            // Inverse of CreateRegisterValue: mask the field in place, then shift it down to bit
            // 0.
            return (byte)((regValue & m_DataMask) >> m_DataShift);
        }

        /// <summary>
        /// Extracts data from the register after shifting the data into the
        /// lower bits as defined by the DataStart bit (the LSB of the Data
        /// field).
        /// </summary>
        /// <param name="regValue">The value to be read from the chip register</param>
        private ushort ExtractData(ushort regValue)
        {
            return (ushort)((regValue & m_DataMask) >> m_DataShift);
        }

        /// <summary>
        /// Extracts data from the register after shifting the data into the
        /// lower bits as defined by the DataStart bit (the LSB of the Data
        /// field).
        /// </summary>
        /// <param name="regValue">The value to be read from the chip register</param>
        private uint ExtractData(uint regValue)
        {
            return (uint)((regValue & m_DataMask) >> m_DataShift);
        }

        /// <summary>
        /// Extracts data from the register after shifting the data into the
        /// lower bits as defined by the DataStart bit (the LSB of the Data
        /// field).
        /// </summary>
        /// <param name="regValue">The value to be read from the chip register</param>
        private ulong ExtractData(ulong regValue)
        {
            // The mask is narrowed through uint, so only data in the low 32 bits can be extracted.
            return (regValue & (uint)m_DataMask) >> m_DataShift;
        }
    }
}
