using System;
using System.Linq;
using HwMgr.Devices;
using HwMgr.Addresses.Serial;
using HwMgr.IoControlCodes;

namespace HwMgr.Addresses.Eeprom
{
    /// <summary>
    /// This class implements interactions with a Cypress PSoC CY82700 configuration EEPROM over SBUS.
    /// If the device is in-circuit, then the other logic elements need to not interfere with communications
    /// with the EEPROM, e.g. add-ons should not be sending data to their clock domains, 
    /// since data is shifted in on TDI_DD.
    /// </summary>
    [XmlType("CypressPSoC_ConfigEeprom")]
    [SimulationType(typeof(CypressPSoC_ConfigEepromVirtualAddress))]
    public class CypressPSoC_ConfigEepromAddress : XilinxConfigEepromAddress
    {
        #region Local content

        // I hate this magic numbers crap. I hope that having symbols will make it seem better.

        // TDI/TMS out
        private const byte TDIdummyWidth = 1;
        private const byte JtagOff = 0;
        private const byte TmsLo = 1;
        private const byte TmsHi = 3;

        // These are for buffered IO support. Just a couple of our QC addresses use buffering. They basically
        // require a single SBUS command per readback point to achieve the required DHIM message processing rate.
        // This implements a local buffer that can be transmitted with a single 'write'.
        private SpieDataBuffer<WordPack> m_IoBuffer;
        private int m_IoBufferIndex;
        private int m_IoBufferByteSize;
        private int m_IoBufferNumBytes;
        private int m_NumPacks;

        #endregion

        /// <summary>
        /// The base class provides the main constructor utility.
        /// </summary>
        /// <param name="devIn"></param>
        public CypressPSoC_ConfigEepromAddress(HardwareDevice devIn, System.Threading.EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            m_IoBuffer = null;
            m_IoBufferByteSize = 0;
            m_IoBufferNumBytes = 0;
            m_NumPacks = 0;
        }

        #region Buffer byte calculators

        /// <summary>
        /// Calculate the number of bytes that will be used to store a request to clock the TMS byte
        /// the specified number of times.
        /// </summary>
        /// <param name="byteCount"></param>
        /// <returns></returns>
        public static int calculateTmsBytes(int byteCount)
        {
            // Each TMS byte costs two packs, one to assert the bit and one to clock it, so 3 bytes
            // take 2*3*sizeof(WordPack) bytes.
            return 2 * byteCount * System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));
        }

        /// <summary>
        /// Calculate the number of bytes that will be used to store a request to clock the requested number of
        /// TDI data bytes.
        /// </summary>
        /// <param name="byteCount"></param>
        /// <returns></returns>
        public static int calculateTdiBytes(int byteCount)
        {
            // Three fixed packs plus one pack per two data bytes, rounded up; 5 bytes give (3 + 3)
            // packs.
            return (3 + ((byteCount + 2 - 1) / 2)) * WordPack.Size;
        }

        /// <summary>
        /// Calculate the number of bytes that will be used to store a request to write the requested number of
        /// I/O data bytes.
        /// </summary>
        /// <param name="byteCount"></param>
        /// <returns></returns>
        public static int calculateIoBytes(int byteCount)
        {
            // One pack for the first byte plus one pack per two remaining bytes, rounded up; 5
            // bytes give (1 + 2) packs.
            return (1 + (((byteCount - 1) + 2 - 1) / 2)) * WordPack.Size;
        }

        #endregion

        #region Implementation of interface methods

        /// <summary>
        /// Extendable controls for addresses.
        /// Unfortunately we must supply a data object of type object. 
        ///     That means the argument must be a reference - this is why we need to take int's indirectly via a box.
        ///     That also means we need complex logic to unpack the data based on the function.
        /// </summary>
        /// <param name="function">An enumerated operation type. It has value and parameter importance.</param>
        /// <param name="data">
        /// An object that contains sufficient data to run the requested function.
        /// It is a reference 'in','out', or 'in/out' depending on the function.
        /// </param>
        /// <returns>
        /// A value, typically representing count or time or simply success/failure.
        /// This value is being used to represent successful completion with the number of operations
        /// that executed, numbers of ready/done/full flags, number of bytes available, etc.
        /// </returns>
        public override int Ctrl(int function, ref object data)
        {
            switch (function)
            {
                case DeviceProgramControl.TimeToClocks:
                    #region This function has integer input and output of DHIM 'read/write' operation counts.
                    {
                        // The data is a boxed double delay in seconds, converted to an SBUS delay
                        // count at this device's speed.
                        return (int)SerialAddress.SBusDelayCount((double)data, DevSpeed);
                    }
                #endregion

                #region These functions take a byte[] (in or out)
                case DeviceProgramControl.TransmitTmsData:
                    {
                        var buffer = (byte[])data;
                        // The first byte of the array is the TMS byte count; the TMS data starts
                        // at offset 1.
                        int byteCount = buffer[0];
                        return TransmitTMSdata(byteCount, buffer, 1);
                    }

                case DeviceProgramControl.TransmitTmsDataWait:
                    {
                        var buffer = (byte[])data;
                        int byteCount = buffer[0];
                        return TransmitTMSdata(byteCount, buffer, 1, true);
                    }

                case DeviceProgramControl.CalculateTmsBytes:
                    {
                        // The data must be a boxed int; any other boxed type makes the unboxing
                        // cast throw.
                        int byteCount = (int)data;
                        return calculateTmsBytes(byteCount);
                    }

                case DeviceProgramControl.CalculateTdiBytes:
                    {
                        int byteCount = (int)data;
                        return calculateTdiBytes(byteCount);
                    }

                case DeviceProgramControl.CalculateIoBytes:
                    {
                        int byteCount = (int)data;
                        return calculateIoBytes(byteCount);
                    }

                case DeviceProgramControl.AllocateIoBuffer:
                    {
                        int byteCount = (int)data;
                        // Zero or negative counts leave any existing buffer in place and just echo
                        // the count back.
                        if (0 < byteCount)
                        {
                            SetupIoBuffer(byteCount);
                        }
                        return byteCount;
                    }

                case DeviceProgramControl.BufferTmsData:
                    {
                        var buffer = (byte[])data;
                        int byteCount = buffer[0];
                        return BufferTMSdata(byteCount, buffer, 1);
                    }

                case DeviceProgramControl.BufferTdiData:
                    {
                        var buffer = (byte[])data;
                        return BufferTDIdata(buffer);
                    }

                case DeviceProgramControl.BufferWriteData:
                    {
                        var buffer = (byte[])data;
                        return BufferWriteData(buffer);
                    }

                case DeviceProgramControl.WriteBuffer:
                    {
                        // Without a prior StartTransmitBuffer nothing is sent, but the byte count
                        // is still returned.
                        if (null != m_IoBuffer)
                        {
                            SetupBlockingIo();

                            // The header packet count is filled in only now, because the buffered
                            // calls keep adding packs after setup.
                            m_IoBuffer.head.packetCount = m_NumPacks;
                            try
                            {
                                BufferMgr.WriteWait(m_IoBuffer, (uint)m_IoBufferNumBytes, BufferIoCtrl, -1);
                            }
                            catch (Exception e)
                            {
                                // A failed write is time-stamped and passed on to the caller.
                                SerialAddressBufferMgr.TimeStampRuntimeError("DeviceProgramControl::WriteBuffer, " + e.Message);
                            }
                        }
                        return m_IoBufferNumBytes;
                    }

                case DeviceProgramControl.FreeBuffer:
                    {
                        if (null != m_IoBuffer)
                        {
                            m_IoBuffer.Dispose();
                        }
                        // Fields are reset even when no buffer existed, so EndTransmitBuffer can
                        // be called more than once.
                        m_IoBuffer = null;
                        m_IoBufferByteSize = 0;
                        m_IoBufferNumBytes = 0;
                        m_NumPacks = 0;
                        return 0;
                    }
                #endregion

                default:
                    // Functions not handled here fall through to the base configuration EEPROM
                    // handling.
                    return base.Ctrl(function, ref data);
            }
        }
        #endregion

        #region Utilities for direct interactions

        /// <summary>
        /// This function exists as a simple ITA convenience. Generally, we wouldn't want to
        /// do it this way.
        /// 
        /// Transmits a buffer of 32-bit commands to the SBUS WR_DATA_REG.
        /// We assert this data is always JTAG TMS data.
        /// Valid byte count values are 0-64.
        /// 
        /// This doesn't prevent you from writing non-TMS bit vectors to the device, but you should
        /// be very careful about doing this. You MUST NOT send more bytes than the command calls for, 
        /// because the device will receive those bytes as TDI clock commands, and you'll undoubedtly
        /// get a hang in the controller in response.  This causes the readback FIFO to fill up, and your
        /// transmission will time out on the host.
        /// </summary>
        /// <param name="byteCount">The count of data bytes to send to the device.</param>
        /// <param name="wait">True means wait for I/O complete</param>
        /// <returns>The count of bytes actually written</returns>
        private int TransmitTMSdata(int byteCount, byte[] tmsData, int tmsDataOffset, bool wait = false)
        {
            // Zero or negative counts send nothing and return 0 without touching the bus.
            if (0 >= byteCount)
            {
                return 0;
            }

            // 2 for the header and address packs, 2*byteCount for the data (because for each TMS state,  
            // we assert the bit first, then clock it)
            int packetCount = 2 + (2 * byteCount);

            using (SpieDataBuffer<WordPack> tmsIoPack = new SpieDataBuffer<WordPack>(packetCount))
            {
                int index = 0;
                // The header gets the full pack count up front, because this pack is sent in one
                // piece.
                SetupHeader(tmsIoPack, packetCount);

                SetupAddressAndDirection(tmsIoPack, 0, false, false);
                // Index 1 is the address/direction pack; the data packs start at index 2.
                ++index;

                for (int i = 0; i < byteCount; ++i)
                {
                    //// Assert TMS high
                    ++index;
                    // This pack sets the TMS level from the data byte; the next pack clocks it in.
                    tmsIoPack.data[index].cmdVal = 539;

                    // Must set TDI - all other bits 4*n+1 are don't cares
                    tmsIoPack.data[index].dataVal = tmsData[tmsDataOffset++];

                    //// Clock the bit
                    ++index;
                    tmsIoPack.data[index].cmdVal = 283;

                    // All bits 4*n+3 are don't cares
                    tmsIoPack.data[index].dataVal = 0;
                }

                // Transmit the pack, wait for completion or not
                if (wait)
                {
                    // Blocking I/O must be set up before WriteWait; the no-wait path skips it.
                    SetupBlockingIo();
                    try
                    {
                        BufferMgr.WriteWait(tmsIoPack, tmsIoPack.Size, BufferIoCtrl, -1);
                    }
                    catch (Exception e)
                    {
                        SerialAddressBufferMgr.TimeStampRuntimeError("CypressPSoC_ConfigEepromAddress::transmitTMSdata, " + e.Message);
                    }
                }
                else
                {
                    try
                    {
                        BufferMgr.WriteNoWait(tmsIoPack, tmsIoPack.Size);
                    }
                    catch (Exception e)
                    {
                        SerialAddressBufferMgr.TimeStampRuntimeError("CypressPSoC_ConfigEepromAddress::transmitTMSdata, " + e.Message);
                    }
                }
                // The whole pack size is returned once the write is sent.
                return (int)tmsIoPack.Size;
            }
        }
        #endregion 

        #region Utilities for buffered transmission

        /// <summary>
        /// Buffer requests to clock-out a sequence of TMS bits.
        /// </summary>
        /// <param name="byteCount">count of bytes to buffer to send to controller</param>
        /// <param name="tmsData"></param>
        /// <param name="tmsDataOffset"></param>
        /// <returns></returns>
        private int BufferTMSdata(int byteCount, byte[] tmsData, int tmsDataOffset)
        {
            // Nothing is buffered until StartTransmitBuffer has created the buffer.
            if (0 >= byteCount || null == m_IoBuffer)
            {
                return 0;
            }

            int index = 0;
            for (int i = 0; i < byteCount; ++i)
            {
                // Don't overflow the buffer.
                if (m_IoBufferNumBytes + (2 * System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack))) > m_IoBufferByteSize)
                {
                    break;
                }

                ///// Assert TMS high
                ++m_IoBufferIndex;
                m_IoBuffer.data[m_IoBufferIndex].cmdVal = 539;
                // Must set TDI - all other bits 4*n+1 are don't cares
                m_IoBuffer.data[m_IoBufferIndex].dataVal = tmsData[tmsDataOffset++];
                ++m_NumPacks;
                m_IoBufferNumBytes += System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));

                ///// Clock the bit
                ++m_IoBufferIndex;
                m_IoBuffer.data[m_IoBufferIndex].cmdVal = 283;
                // All bits 4*n+3 are don't cares
                m_IoBuffer.data[m_IoBufferIndex].dataVal = 0;
                ++m_NumPacks;
                m_IoBufferNumBytes += System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));
                ++index;
            }
            // This counts the TMS bytes actually buffered, which can be fewer than byteCount.
            return index;
        }

        /// <summary>
        /// Buffer requests to clock-out a sequence of n TDI bits.
        /// The buffer must contain: 
        ///     1 integer value indicating the count of bytes in the remainder of the buffer, 
        ///     1 integer value indicating the count of bits to be shifted out, 
        ///     <count-of-bytes> unsigned byte data.
        ///     Least significant bits of each byte are shifted out first.
        /// 
        /// The implementation is expressed such that the bit-wise calculations are done once when
        /// the buffer ranges are being checked, then they're just used through the algorithm section.
        /// </summary>
        /// <param name="buffer"></param>
        private int BufferTDIdata(byte[] buffer)
        {
            // Layout: int32 byte count at 0, int32 bit count at 4, data bytes from offset 8.
            int byteCount = System.BitConverter.ToInt32(buffer, 0);
            int bitCount = System.BitConverter.ToInt32(buffer, 4);
            byte[] tdiData = new byte[byteCount];
            System.Buffer.BlockCopy(buffer, 8, tdiData, 0, byteCount);
            int bitCounter = 0;

            if (0 < bitCount)
            {
                // For bitCount 1..8 this gives 0..7; the value is 0 when bitCount is 1 more than a
                // multiple of 8.
                int remainder = (bitCount + 8 - 1) % 8;  // remainder will range [0, 7]
                // bitCount is cut by one here, because the last bit goes out with TMS high further
                // down.
                int byteMsb = ((bitCount = bitCount - 1) + 8 - 1) / 8;
                int bitCmdMsb = (byteMsb + 2 - 1) / 2;  // number of sets of 2 bytes in the sequence to send.
                ushort adjMsb;
                byte[] tdiBites = tdiData;
                // Bytes are taken from the end of the data toward its start.
                int index = byteCount - 1;

                //// Reset TMS high, set TDI low only on bytes after the first.
                if (0 < bitCount)
                {
                    ++m_IoBufferIndex;
                    m_IoBuffer.data[m_IoBufferIndex].cmdVal = 539;
                    m_IoBuffer.data[m_IoBufferIndex].dataVal = 1;
                    ++m_NumPacks;
                    m_IoBufferNumBytes += System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));

                    for (int i = 1; i < bitCmdMsb; ++i)
                    {
                        ++m_IoBufferIndex;
                        // Each of these packs shifts two data bytes, 16 bits in total.
                        m_IoBuffer.data[m_IoBufferIndex].cmdVal = 4283;  // total of 16-bits of data in the 'ping-pong' mode
                        bitCount -= 16;

                        m_IoBuffer.data[m_IoBufferIndex].dataVal = tdiBites[index--];
                        bitCounter++;

                        adjMsb = tdiBites[index--];
                        bitCounter++;

                        adjMsb <<= 8;
                        // The second byte sits in the high half of the 16-bit data value.
                        m_IoBuffer.data[m_IoBufferIndex].dataVal |= adjMsb;
                        ++m_NumPacks;
                        m_IoBufferNumBytes += System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));
                    }

                    // Transmit the remaining data unless it's of length a multiple of 16.
                    ++m_IoBufferIndex;
                    // The remaining bit count sits in the high byte of the command, above the low
                    // command bits.
                    m_IoBuffer.data[m_IoBufferIndex].cmdVal = (ushort)((bitCount << 8) | 27 | 32);  // remaining 0 < count <= 16
                    m_IoBuffer.data[m_IoBufferIndex].dataVal = tdiBites[index];
                    bitCounter++;

                    // More than 8 remaining bits need a second byte in the high half.
                    if (8 < bitCount)  // Remaining data runs over into a second byte.
                    {
                        adjMsb = tdiBites[--index];
                        bitCounter++;
                        adjMsb <<= 8;
                        m_IoBuffer.data[m_IoBufferIndex].dataVal |= adjMsb;
                    }
                    ++m_NumPacks;
                    m_IoBufferNumBytes += System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));
                }

                //// Clock the last bit out with TMS high (leaving Shift-IR state)
                // MSs that were cleared in the shift-out have to be set again, and lsB cleared.
                ++m_IoBufferIndex;
                m_IoBuffer.data[m_IoBufferIndex].cmdVal = 539;
                // With TMS high, this pack leaves the shift state as the last bit goes out.
                m_IoBuffer.data[m_IoBufferIndex].dataVal = 3;
                ++m_NumPacks;
                m_IoBufferNumBytes += System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));

                ++m_IoBufferIndex;
                m_IoBuffer.data[m_IoBufferIndex].cmdVal = 315;
                //// In this clause the LSb is also clocked from the original lastByte, so we need to 'decrement' the index here.            
                if (0 == remainder)
                {
                    m_IoBuffer.data[m_IoBufferIndex].dataVal = tdiBites[(0 < bitCount) ? --index : index];
                    bitCounter++;
                }
                else  // This is the last walk past
                {
                    // The last byte is shifted right so that its final data bit lands in bit 0.
                    m_IoBuffer.data[m_IoBufferIndex].dataVal = (ushort)(tdiBites[index] >> remainder);
                } ++m_NumPacks;
                m_IoBufferNumBytes += System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));
            }
            else
            {
                // A zero or negative bit count is rejected here instead of buffering an empty
                // shift.
                throw new Exception("CypressPSoC_ConfigEepromAddress::bufferTDIdata");
            }
            // The return value is the number of data bytes used, not bits.
            return bitCounter;
        }

         /// <summary>
        /// Buffer requests to clock-out a sequence of n TDI bits.
        /// The buffer must contain: 
        ///     1 integer value indicating the count of bytes in the remainder of the buffer, 
        ///     1 integer value indicating the count of bits to be shifted out, 
        ///     <count-of-bytes> unsigned byte data.
        ///     Least significant bits of each byte are shifted out first.
        /// 
        /// The implementation is expressed such that the bit-wise calculations are done once when
        /// the buffer ranges are being checked, then they're just used through the algorithm section.
        /// </summary>
        /// <param name="buffer"></param>
        private int BufferWriteData(byte[] buffer)
        {
            int byteCount = System.BitConverter.ToInt32(buffer, 0);
            int bitCount = System.BitConverter.ToInt32(buffer, 4);
            byte[] tdiData = new byte[byteCount];
            System.Buffer.BlockCopy(buffer, sizeof(int) + sizeof(int), tdiData, 0, byteCount);
            // This is the byte count needed to hold bitCount bits, rounded up; 17 bits need 3
            // bytes.
            int bitCountModEight = (bitCount + 8 - 1) / 8;  // count of bytes needed to hold the bits
            int bitCounter = 0;

            // The data must carry one byte more than the bits need, the extra first byte going out
            // ahead of the shifted bits.
            if ((0 <= bitCount)
                && (byteCount == (bitCountModEight + 1)))
            {
                int byteMsb = bitCountModEight;
                int bitCmdMsb = (byteMsb + 2 - 1) / 2;  // number of sets of 2 bytes in the sequence to send.
                ushort adjMsb;
                byte[] tdiBites = tdiData;
                int index = byteCount - 1;

                // don't overflow the buffer.
                if (null == m_IoBuffer 
                    || m_IoBufferNumBytes + ((bitCmdMsb + 1) * System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack))) > m_IoBufferByteSize)
                {
                    return bitCounter;
                }

                // This clause transmits the first TDI bit.  This includes the 'test mode' bit.
                // Assumption is we're already in the right state to receive the instruction, i.e. we don't need to do a TMS 010 sequence first.  
                ++m_IoBufferIndex;
                m_IoBuffer.data[m_IoBufferIndex].cmdVal = 539;
                // The last byte in the array goes out first, with TMS low.
                m_IoBuffer.data[m_IoBufferIndex].dataVal = tdiBites[index--];
                bitCounter++;
                ++m_NumPacks;
                m_IoBufferNumBytes += System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));

                // With zero bits only the lead byte is sent.
                if (0 < bitCmdMsb)
                {
                    // This clause transmits the subsequent TDI data, in groups of 16 bits.
                    for (int i = 1; i < bitCmdMsb; ++i)
                    {
                        ++m_IoBufferIndex;
                        m_IoBuffer.data[m_IoBufferIndex].cmdVal = 4283;  // total of 16-bits of data in the 'ping-pong' mode
                        bitCount -= 16;
                        m_IoBuffer.data[m_IoBufferIndex].dataVal = tdiBites[index--];
                        bitCounter++;

                        adjMsb = tdiBites[index--];
                        bitCounter++;
                        adjMsb <<= 8;
                        m_IoBuffer.data[m_IoBufferIndex].dataVal |= adjMsb;
                        ++m_NumPacks;
                        m_IoBufferNumBytes += System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));
                    }

                    // Transmit the remaining data unless it's of length a multiple of 16.
                    ++m_IoBufferIndex;
                    m_IoBuffer.data[m_IoBufferIndex].cmdVal = (ushort)((bitCount << 8) | 27 | 32);  // remaining 0 < count <= 16
                    m_IoBuffer.data[m_IoBufferIndex].dataVal = tdiBites[index--];
                    bitCounter++;

                    if (8 < bitCount)  // Remaining data runs over into a second byte.
                    {
                        adjMsb = tdiBites[index];
                        bitCounter++;
                        adjMsb <<= 8;
                        m_IoBuffer.data[m_IoBufferIndex].dataVal |= adjMsb;
                    }
                    ++m_NumPacks;
                    // The total grows by WordPack.Size, the same per-pack amount added elsewhere
                    // through Marshal.SizeOf.
                    m_IoBufferNumBytes += WordPack.Size;
                }
            }
            else
            {
                throw new ArgumentException("CypressPSoC_ConfigEepromAddress::bufferWriteData");
            }
            return bitCounter;
        }

        /// <summary>
        /// Called by the StartTransmitBuffer control function.
        /// </summary>
        /// <param name="byteCount"></param>
        private void SetupIoBuffer(int byteCount)
        {
            // The size covers the caller's data plus the header and the two address/direction
            // packs.
            m_IoBufferByteSize = byteCount + System.Runtime.InteropServices.Marshal.SizeOf(typeof(SpieDataHeader))
                                        + 2 * System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));
            
            if (null != m_IoBuffer)
            {
                // A buffer left from an earlier start is released before its replacement is made.
                m_IoBuffer.Dispose();
            }

            m_IoBufferIndex = 0;
            m_IoBufferNumBytes = 0;
            m_NumPacks = 0;

            // 16 bytes are taken off before the division, rounding up to whole packs.
            double count = Math.Ceiling((m_IoBufferByteSize - 16) / (double)System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack)));
            m_IoBuffer = new SpieDataBuffer<WordPack>((int)count);
            
            // The header is written with a zero count; SendTransmitBuffer sets the real count.
            SetupHeader(m_IoBuffer, 0);
            m_IoBufferNumBytes = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SpieDataHeader));
            
            SetupAddressAndDirection(m_IoBuffer, 0, false, false);
            // The header and address packs count as two packs; the index moves to 1, so the next
            // pack lands at 2.
            m_NumPacks += 2;
            m_IoBufferNumBytes += 2 * System.Runtime.InteropServices.Marshal.SizeOf(typeof(WordPack));
            ++m_IoBufferIndex;
        }
        #endregion
    }
}
