//! \file FT4232hToXilinxSpiStreamAddress.cs


using System;

using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{
    /// <summary>
    /// Handles writing an array of XILINX SPI chip data to a
    /// device with a 4232hFTDI receiver.
    /// 
    /// The address must be initialized with the onboard address of the chip
    /// to be programmed.
    /// 
    /// Only a vwrite method is provided, this version reads from the file parser a
    /// uint array structured as following:
    ///              Element[0] = XilinxRegisterField << bit Register Start >> 31
    ///              Elemet[1] = 0
    ///              Element[2] = Count Low
    ///              Element[3] = Count High
    ///              Element[4] = Bit63:32
    ///              Element[5] = Bits31:0
    ///
    /// The XILINX register word (element 0) appears to the SPI chip as
    /// a 32 bit word with the least significant bit first.  To get the DIN
    /// shifted in in the order specified above, the most significant bit must 
    /// be output first from the 32 bit input word.  As a result, a 32
    /// bit reverser must be used.
    /// 
    /// In lieu of 32 bit reverse indexing DMA hardware on the FPGA, the 
    /// 32 bit word is reverse indexed into four bytes:    
    ///                    DataByte3 << bits 24-31
    ///                    DataByte2 << bits 16-23
    ///                    DataByte1 << bits 8-15
    ///                    DataByte0 << bits 0-7
    ///                    
    /// This is applied to all the input data from the file parser as the FTDI
    /// protocol is sent serially.
    ///
    /// The operation of this address method is optimized for packet stream against
    /// the basic implementation which is character device based.  The speed increase
    /// is approximately an order of magnitude over the Basic implementation (if the
    /// conversions are done in hardware).
    /// </summary>
    [XmlType("FtdiUsbToXilinxSpiStream")]
    public class FT4232hToXilinxSpiStreamAddress : Pci.JumboPciAddress
    {
        /// <summary>
        /// Each element is one 32-bit word, i.e. 4 bytes; the byte and ushort paths pack into these
        /// words.
        /// </summary>
        private const int mc_ElementSize = 4;                 //! Number of words, or chars per write word of data
        /// <summary>
        /// Sent as the first data byte after the clock-out command, ahead of DeviceAddress.
        /// </summary>
        private const byte mc_XilinxWriteOpcode = 0x86;       //! Opcode used to indicate that this is a Xilinx chip address
        /// <summary>
        /// Followed by a 16-bit little-endian length of (bytes - 1), so 0x1,0x0 sends 2 bytes and
        /// 3,0 sends 4.
        /// </summary>
        private const byte mc_ClkDataBytesOutOnNegClkMsbFirst = 0x11; //! Opcode to indicate start of memory packet send
        private const byte mc_SetDataBitsLowByte = 0x80;      //! Opcode to indicate Data bits Low data Op
        private const byte mc_SetDataBitsHighByte = 0x82;     //! Opcode to indicate Data bits high data Op
        /// <summary>
        /// Its one-byte argument 0 gives 8 clocks, as the step in InsertWriteDataWord notes.
        /// </summary>
        private const byte mc_ClkWithoutData = 0x8E;          //! Opcode to indicate advance clk without data

        private FtdiUsbDevice.WriteDataByteBuffer m_DataBuffer;
        private FtdiUsbDevice m_UsbDevice;
        /// <summary>
        /// Write cursor into m_DataBuffer; only ResetBuffer rewinds it, so it must be reset before
        /// each new batch.
        /// </summary>
        private int m_CurrentIndex;

        private string m_InvalidHandleString;
        private string m_DeviceNotFoundString;
        private string m_DeviceNotOpenedString;
        private string m_IoErrorString;

        /// <summary>
        /// Constructor for the FT4232hToXilinxSpiStreamAddress class
        /// </summary>
        /// <param name="devIn">The FtdiUsbDevice that the write and reads are performed through.</param>
        public FT4232hToXilinxSpiStreamAddress(HardwareDevice devIn) : base(devIn, false)
        {
            // The cast throws if the device is not an FtdiUsbDevice, so this address only works
            // over the FTDI bridge.
            m_UsbDevice = (FtdiUsbDevice)devIn;
            // The device's shared buffer is used directly; it must hold 23 bytes per word for
            // NumElements words.
            m_DataBuffer = m_UsbDevice.WriteDataBuffer;

            // Initialize error strings
            m_InvalidHandleString = "FT_INVALID_HANDLE";
            m_DeviceNotFoundString = "FT_DEVICE_NOT_FOUND";
            m_DeviceNotOpenedString = "FT_DEVICE_NOT_OPENED";
            m_IoErrorString = "FT_IO_ERROR";

            // Intialize the elementsize
            ElementSize = mc_ElementSize;
        }

        /// <summary>
        /// The size, in bytes, of the space of this Address instance
        /// </summary>
        public override uint Size
        {
            // The set accessor does nothing; size always follows ElementSize times NumElements.
            get { return (uint)(ElementSize * NumElements); }
            set { /* empty */ }
        }

        /// <summary>
        /// This address can be read/write it is required for the programming sequence.
        /// As the write is implemented, for now we only return writeonly.
        /// </summary>
        public override AccessType DefaultAccess { get { return AccessType.WriteOnly; } }

        /// <summary>
        /// Property indicating the onboard address of the Xilinx chip to be written.
        /// </summary>
        [XmlProperty("deviceaddress")]
        public uint DeviceAddress { get; set; }

        /// <summary>
        /// Data write that can handle an 8 bit character.  This is not actually
        /// supported - but supported simply for functional testing of HMgr until
        /// the 32 bit version has been implemented.
        /// </summary>
        protected override void vwrite(byte value)
        {
            byte[] outArray = new byte[1];
            outArray[0] = value;
            // Goes through the byte stream path, which packs up to 4 bytes into one 32-bit word
            // before sending.
            vwrite(1, outArray, 0);
        }

        /// <summary>
        /// Data write handling a 16 bit character
        /// The only thing supported is count of 1. This saves defining quite a few IPregisters.
        /// </summary>     
        protected override void vwrite(ushort value)
        {
            ushort[] outArray = new ushort[1];
            outArray[0] = value;
            vwrite(1, outArray, 0);
        }

        /// <summary>
        /// Data write that handles a 32 bit word.
        /// The only thing supported is count of 1. This saves defining quite a few IPregisters.
        /// </summary>
        protected override void vwrite(uint value)
        {
            uint[] outArray = new uint[1];
            outArray[0] = value;
            vwrite(1, outArray, 0);
        }

        /// <summary>
        /// Data write that handles a 64 bit word
        /// The only thing supported is count of 1. This saves defining quite a few IPregisters.
        /// </summary>       
        protected override void vwrite(ulong value)
        {
            ulong[] outArray = new ulong[1];
            outArray[0] = value;
            vwrite(1, outArray, 0);
        }

        /// <summary>
        /// Data read handling that handles a byte array of data
        /// </summary>
        protected override void vread(int count, byte[] buffer, int startPos)
        {
            throw new Exception("FT4232hToXilinxSpiStreamAddress::vread: read from write only register requested");
        }

        /// <summary>
        /// Data read handling that handles a 16 bit array to be read
        /// </summary>
        protected override void vread(int count, ushort[] buffer, int startPos)
        {
            throw new Exception("FT4232hToXilinxSpiStreamAddress::vread: read from write only register requested");
        }

        /// <summary>
        /// Data read handling that handles a 32 bit array to be read
        /// </summary>
        protected override void vread(int count, uint[] buffer, int startPos)
        {
            throw new Exception("FT4232hToXilinxSpiStreamAddress::vread: read from write only register requested");
        }

        /// <summary>
        /// Data read handling that handles a 64 bit array to be read
        /// </summary>
        protected override void vread(int count, ulong[] buffer, int startPos)
        {
            throw new Exception("FT4232hToXilinxSpiStreamAddress::vread: read from write only register requested");
        }
        
        /// <summary>
        /// Data write with byte interface used for interface testing.  Not actually supported
        /// </summary>
        protected override void vwrite(int count, byte[] value_array, int startPos)
        {
            uint status = 0;

            // Have to assemble 32 bit words to build command
            byte wordSize = 1;  //  byte = 1 byte, Word = 2 bytes
            uint word = 0;
            int arrayPos = 0;
            int offset;

            int ClkClearMaxMask = ElementSize / wordSize - 1;
            int FullFifoBurstSize = (NumElements * ElementSize) / wordSize;

            ResetBuffer();
            for (uint i = 0; i < count; i++)
            {
                // Bytes fill MSB first: for byte input the first goes to bits 31-24, the fourth to
                // bits 7-0.
                byte shiftCount = (byte)(((ClkClearMaxMask - (i % ElementSize))) * (8 * wordSize));
                word |= ((uint)value_array[i + startPos] << shiftCount);
                // A word is emitted once it has ElementSize / wordSize items; the word accumulator
                // is then cleared.
                if (i % (ElementSize / wordSize) == ClkClearMaxMask)
                {
                    arrayPos += InsertWriteDataWord(m_DataBuffer, word);
                    word = 0;
                }
                // Flush after NumElements words so m_DataBuffer does not overrun; the counter is
                // in input items.
                if (i % FullFifoBurstSize == FullFifoBurstSize - 1)
                {
                    if ((status = m_UsbDevice.FT_Write(m_DataBuffer, arrayPos, out offset)) != 0)
                    {
                        throw new HardwareManagerException("FT4232hToXilinxSpiStreamAddress::vwrite: " + ErrorString(status));
                    }
                    ResetBuffer();
                    arrayPos = 0;
                }
            }
            // A trailing partial word is still sent, with its unfilled low bytes left zero.
            if (count % (ElementSize / wordSize) != 0)
            {
                arrayPos += InsertWriteDataWord(m_DataBuffer, word);
            }
            // Sends what is left unless the loop just flushed; with count 0 an empty write is
            // still issued.
            if (count % FullFifoBurstSize != 0)
            {
                if ((status = m_UsbDevice.FT_Write(m_DataBuffer, arrayPos, out offset)) != 0)
                {
                    throw new Exception("FT4232hToXilinxSpiStreamAddress::vwrite: " + ErrorString(status));
                }

            }

        }

        protected override void vwrite(int count, ushort[] value_array, int startPos)
        {
            uint status = 0;

            // Have to assemble 32 bit words to build command
            byte wordSize = 2;  //  byte = 1 byte, Word = 2 bytes
            uint word = 0;
            int arrayPos = 0;
            int offset;

            int ClkClearMaxMask = ElementSize / wordSize - 1;
            int FullFifoBurstSize = (NumElements * ElementSize) / wordSize;

            ResetBuffer();
            for (uint i = 0; i < count; i++)
            {
                // For ushort input the first value lands in bits 31-16 and the second in bits
                // 15-0.
                byte shiftCount = (byte)(((ClkClearMaxMask - (i % ElementSize))) * (8 * wordSize));
                word |= ((uint)value_array[i + startPos] << shiftCount);
                if (i % (ElementSize / wordSize) == ClkClearMaxMask)
                {
                    arrayPos += InsertWriteDataWord(m_DataBuffer, word);
                    word = 0;
                }
                if (i % FullFifoBurstSize == FullFifoBurstSize - 1)
                {
                    if ((status = m_UsbDevice.FT_Write(m_DataBuffer, arrayPos, out offset)) != 0)
                    {
                        throw new HardwareManagerException("FT4232hToXilinxSpiStreamAddress::vwrite: " + ErrorString(status));
                    }
                    ResetBuffer();
                    arrayPos = 0;
                }
            }
            if (count % (ElementSize / wordSize) != 0)
            {
                arrayPos += InsertWriteDataWord(m_DataBuffer, word);
            }
            if (count % FullFifoBurstSize != 0)
            {
                if ((status = m_UsbDevice.FT_Write(m_DataBuffer, arrayPos, out offset)) != 0)
                {
                    throw new HardwareManagerException("FT4232hToXilinxSpiStreamAddress::vwrite: " + ErrorString(status));
                }
            }
        }

        /// <summary>
        /// Write data storng requires changing the (xilinx word)/(array index) value to 1
        /// Data storage in memory according to &lt;xxx, 31:23&gt;,&lt;31-8&gt;,&lt;7-0&gt;
        /// Data clocked in least significant bits first
        /// MSB = xilinx Target word (SPI stream of 40 bits)
        /// 31:23 = Xilinx word, ignored by chip
        /// 7:0 = Last MOSI output bit
        /// 
        /// Value to write is:
        /// 23:31 = Chip select
        /// 24:30 = XILINX write SPI opcode of 10000110 
        /// 25:29 = Zeros
        /// 26:28 = Xilinx 35:32 bits
        /// 27:31 = second &amp; third bytes
        /// 28:31 = First byte of input word
        /// 29:23 = 8 bits of byte 3 (first byte)
        /// 30:31 = Clk'd out on ned of cycle
        /// 31 = Cs brought high to clk last byte
        /// </summary>
        protected override void vwrite(int count, uint[] value_array, int startPos)
        {
            uint status = 0;

            int arrayPos = 0;
            int offset;

            // One uint per word, so a full buffer is NumElements input values.
            int FullFifoBurstSize = (NumElements);

            ResetBuffer();
            for (uint i = 0; i < count; i++)
            {
                // Each value becomes one 23-byte command block in the buffer.
                arrayPos += InsertWriteDataWord(m_DataBuffer, value_array[i + startPos]);
                if (i % FullFifoBurstSize == FullFifoBurstSize - 1)
                {
                    if ((status = m_UsbDevice.FT_Write(m_DataBuffer, arrayPos, out offset)) != 0)
                    {
                        throw new HardwareManagerException("FT4232hToXilinxSpiStreamAddress::vwrite: " + ErrorString(status));
                    }
                    ResetBuffer();
                    arrayPos = 0;
                }
            }
            // Final flush of any words left since the last full-buffer write.
            if (count % FullFifoBurstSize != 0)
            {
                if ((status = m_UsbDevice.FT_Write(m_DataBuffer, arrayPos, out offset)) != 0)
                {
                    throw new HardwareManagerException("FT4232hToXilinxSpiStreamAddress::vwrite: " + ErrorString(status));
                }
            }
        }

        protected override void vwrite(int count, ulong[] value_array, int startPos)
        {
            uint status = 0;

            int arrayPos = 0;
            int offset;
            ulong currentVal = 0;
            // Each ulong is sent as two words, low 32 bits first, then high 32 bits.
            ulong LSWMask = 0xffffffff;

            int FullFifoBurstSize = (NumElements);

            ResetBuffer();
            for (uint i = 0; i < count; i++)
            {
                currentVal = value_array[i + startPos];
                arrayPos += InsertWriteDataWord(m_DataBuffer, (uint)(currentVal & LSWMask));
                // The word counter is i*2 for the low half and i*2+1 for the high half, so flushes
                // still happen every NumElements words.
                if ((i*2) % FullFifoBurstSize == FullFifoBurstSize - 1)
                {
                    if ((status = m_UsbDevice.FT_Write(m_DataBuffer, arrayPos, out offset)) != 0)
                    {
                        throw new HardwareManagerException("FT4232hToXilinxSpiStreamAddress::vwrite: " + ErrorString(status));
                    }
                    ResetBuffer();
                    arrayPos = 0;
                }
                arrayPos += InsertWriteDataWord(m_DataBuffer, (uint)(currentVal >> 32));
                if ((i*2 + 1) % FullFifoBurstSize == FullFifoBurstSize - 1)
                {
                    if ((status = m_UsbDevice.FT_Write(m_DataBuffer, arrayPos, out offset)) != 0)
                    {
                        throw new HardwareManagerException("FT4232hToXilinxSpiStreamAddress::vwrite: " + ErrorString(status));
                    }
                    ResetBuffer();
                    arrayPos = 0;
                }
            }
            // count*2 words were queued; flush whatever remains from the last partial batch.
            if ((count * 2) % FullFifoBurstSize != 0)
            {
                if ((status = m_UsbDevice.FT_Write(m_DataBuffer, arrayPos, out offset)) != 0)
                {
                    throw new HardwareManagerException("FT4232hToXilinxSpiStreamAddress::vwrite: " + ErrorString(status));
                }
            }
        }
        /// <summary>
        /// Method that resets the localized tracking of the current index into
        /// the write data buffer
        /// </summary>
        private void ResetBuffer()
        {
            m_CurrentIndex = 0;
        }

        /// <summary>
        /// Method to insert the command sequence writing one data word into the buffer.
        /// Returns the number of bytes inserted.
        /// </summary>
        private int InsertWriteDataWord(FtdiUsbDevice.WriteDataByteBuffer buffer, uint datum)
        {
            // Sets the high GPIO byte value and direction before each word.
            buffer.Buffer[m_CurrentIndex++] = mc_SetDataBitsHighByte;
            buffer.Buffer[m_CurrentIndex++] = 0xFF;
            buffer.Buffer[m_CurrentIndex++] = 0xFF;
            // Sets the low GPIO byte value and direction before the clocked bytes; a later write
            // changes it to 0xF8.
            buffer.Buffer[m_CurrentIndex++] = mc_SetDataBitsLowByte;
            buffer.Buffer[m_CurrentIndex++] = 0xF0;
            buffer.Buffer[m_CurrentIndex++] = 0xFB;

            byte dataByte0 = (byte)(datum & 0x000000ff);
            byte dataByte1 = (byte)((datum >> 8) & 0x000000ff);
            byte dataByte2 = (byte)((datum >> 16) & 0x000000ff);
            byte dataByte3 = (byte)((datum >> 24) & 0x000000ff);

            // Sends the 2 header bytes: the Xilinx write opcode, then the chip's device address.
            buffer.Buffer[m_CurrentIndex++] = mc_ClkDataBytesOutOnNegClkMsbFirst;
            buffer.Buffer[m_CurrentIndex++] = 0x1;
            buffer.Buffer[m_CurrentIndex++] = 0x0;

            buffer.Buffer[m_CurrentIndex++] = mc_XilinxWriteOpcode;
            // Only the low 8 bits of DeviceAddress are sent.
            buffer.Buffer[m_CurrentIndex++] = (byte)this.DeviceAddress;

            buffer.Buffer[m_CurrentIndex++] = mc_ClkDataBytesOutOnNegClkMsbFirst;
            // Length 3 means 4 bytes; they go out most significant byte first.
            buffer.Buffer[m_CurrentIndex++] = 3;
            buffer.Buffer[m_CurrentIndex++] = 0;
            buffer.Buffer[m_CurrentIndex++] = dataByte3;
            buffer.Buffer[m_CurrentIndex++] = dataByte2;
            buffer.Buffer[m_CurrentIndex++] = dataByte1;
            buffer.Buffer[m_CurrentIndex++] = dataByte0;

            // Changes the low GPIO byte value after the data bytes, before the closing clocks.
            buffer.Buffer[m_CurrentIndex++] = mc_SetDataBitsLowByte;
            buffer.Buffer[m_CurrentIndex++] = 0xF8;
            buffer.Buffer[m_CurrentIndex++] = 0xFB;

            // Send 8 clock cycles without data to complete xilinx command cycle
            buffer.Buffer[m_CurrentIndex++] = mc_ClkWithoutData;
            buffer.Buffer[m_CurrentIndex++] = 0;

            // Must match the number of bytes written above (6 + 3 + 2 + 3 + 4 + 3 + 2 = 23), or
            // arrayPos and the FT_Write length drift.
            return (23);
        }

        /// <summary>
        /// This method takes the returned internal error status and converts it
        /// to a string.
        /// </summary>
        /// <param name="status">The status returned from the FTDI device</param>
        /// <returns>The error string</returns>
        private string ErrorString(UInt32 status)
        {
            switch (status)
            {
                case Ftdi.FT_INVALID_HANDLE:
                    return m_InvalidHandleString;
                case Ftdi.FT_DEVICE_NOT_FOUND:
                    return m_DeviceNotFoundString;
                case Ftdi.FT_DEVICE_NOT_OPENED:
                    return m_DeviceNotOpenedString;
                case Ftdi.FT_IO_ERROR:
                    return m_IoErrorString;
                // Any status not listed is reported as an I/O error.
                default:
                    return m_IoErrorString;
            }
        }
    }
}
