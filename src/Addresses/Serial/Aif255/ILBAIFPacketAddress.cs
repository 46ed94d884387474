using System;
using System.Threading;
using System.Net;
using System.Runtime.InteropServices;

namespace HwMgr.Addresses.Serial.Aif255
{
    /// <summary> Encapsulates the V6 DAAC ILB AIF Packet address.</summary>
    /// <remark>
    /// Note: Configured to mimic VEE driver operation in full, including serial bus setup.
    ///       Some calls are redundant, but maintained for signal inspection with scope.<para>
    /// Read, write and control:
    ///  V6 chip register write     24-bit SPIE   (6-bit SPIE command & 18-bit SPIE data)
    ///  V6 chip write with strobe  18-bit        (17-bit data/control & 1-bit strobe)
    ///  V6 chip register write w/ strobe 24-bit  (17-bit data/control & 1-bit strobe, 6-bit addr)
    ///  V6 chip wr strb w/shift reg 18-bit       (17-bit data/control & 1-bit strobe)
    ///  V6 chip wr w/ strb,sft reg & 1 ctrl 24-bit (17-bit data, 2-bit control & strobes)
    ///  V6 chip wr w/ strb,sft reg & 2 ctrl 30-bit (17-bit data, 2-bit control & strobes)
    /// Measure:
    ///  V6 chip register Read      24-bit SPIE   (6-bit SPIE address & 18-bit SPIE data class)
    ///  V6 indexed measure         24-bit SPIE w/ identifier 
    ///  V6 parametric measure      99-bit SPIE w/ identify parameters </para></remark>
    /// <version>1.0</version>
    public class ILBAIFPacketAddress : AIFPacketTransport
    {
        #region constants
        // Common constant declarations

        // PSoCA/D LoopTimeout causes Read-Write-Read sequence to take 3.1 msec;
        // use 100 usec delays between V6 Read Write and End Packet
        /// <summary> Read Write end Loop timeout</summary>
        protected const byte LoopTimeout = 1;

        /// <summary> Pack count for packet header</summary>
        protected const byte PacketHeaderPackCount = 1;

        /// <summary> Byte count for packet header</summary>
        protected const byte PacketHeaderByteCount = 2;

        /// <summary> Header index for value returned by a read packet</summary>
        /// <param>Not applicable to write packets</param>  
        protected const byte RtrnPacketHeaderIndx = 2;

        /// <summary> AIF V6 ILB endpoint ID</summary>
        /// <param>Intended for serial bus ILB transport registration</param>  
        protected const byte ILBControlIDValue = 0x4;

        /// <summary> ILB status register</summary>
        protected const byte StatusReg = 6;

        /// <summary> Packet ready bit within the ILB status register</summary>
        protected const byte PacketReadyMask = 2;

        // Other AIF V6 Endpoint IDs
        /// <summary> LAN endpoint ID</summary>
        protected const byte LANEndpointID = 0x1;

        /// <summary> PSoCD endpoint ID</summary>
        protected const byte PSoCDEndpointID = 0x2;

        /// <summary> PSoCA endpoint ID</summary>
        protected const byte PSoCAEndpointID = 0x3;

        /// <summary> ILB endpoint ID</summary>
        protected const byte ILBEndpointID = 0x4;

        /// <summary> USB endpoint ID</summary>
        protected const byte USBEndpointID = 0x5;

        /// <summary> V6 endpoint ID</summary>
        protected const byte V6EndpointID = 0x6;

        /// <summary> WBDIF endpoint ID</summary>
        protected const byte WBDIFEndpointID = 0x7;

        /// <summary> PSoCMA endpoint ID</summary>
        protected const byte PSoCMAEndpointID = 0x8;

        /// <summary> PSoCMD endpoint ID</summary>
        protected const byte PSoCMDEndpointID = 0x9;

        /// <summary> Broadcast endpoint ID</summary>
        protected const byte BroadcastEndpointID = 0xF;

        /// <summary> AIF V6 packet error command value</summary>
        /// <param>Anticipated return packet detecting errors in V6 driver layer</param>  
        protected const byte PacketErrorCmd = 0x1F;

        /// <summary> V6 error code returned with PacketErrorCmd indicates packet size wrong
        /// Code is third byte of error packet</summary>
        protected const byte V6PacketSizeWrong = 0x10;

        /// <summary> V6 error code returned with PacketErrorCmd indicates invalid register address
        /// Code is third byte of error packet</summary>
        protected const byte V6InvalidRegisterAddress = 0x21;

        /// <summary> V6 error code returned with PacketErrorCmd indicates packet is unknown
        /// Code is third byte of error packet</summary>
        protected const byte V6PacketUnknown = 0x22;

        /// <summary> V6 error code packet length in bytes</summary>
        protected const byte V6ErrorByteLength = 3;
        // Serial Bus Packets
        // Launch read
        /// <summary> ILB launch packet register</summary>
        protected const byte LaunchPacketReg = 8;

        /// <summary> ILB read packet register</summary>
        protected const byte ReadPacketReg = 9;

        /// <summary> ILB packet buffer read mode register</summary>
        protected const byte PacketBufferReadModeReg = 16;

        /// <summary> Read next packet ILB packet buffer read mode value</summary>
        protected const byte ReadNextPacketCmd = 1;

        /// <summary> ILB packet length register</summary>
        protected const byte PacketLengthReg = 17;

        // Write
        // Board Address (DestAddr)
        /// <summary> No op pack count for addressing instrument</summary>
        /// <param>Does AIF V6 bus support multiple DAACs ?</param>  
        protected const byte BoardAddressPackCount = 1;

        // Write input into ILB subsystem
        /// <summary> No op pack count for data device configuration</summary>
        /// <param>Destination packets to issue write</param>  
        protected const byte WriteSetupPackCount = 1;

        // Read Data
        /// <summary> 2 data pack I/O pack counts.</summary>
        protected const byte ReadDataPackCount = 2;

        // Read setup
        /// <summary> 3 setup pack I/O pack counts.</summary>
        protected const byte ReadSetupPackCount = 3;

        // Poll packet poll
        /// <summary> 3 poll pack I/O pack counts.</summary>
        protected const byte PollPacketPackCount = 3;

        // Get packet length
        /// <summary> 3 get length pack I/O pack counts.</summary>
        protected const byte GetPacketLengthCount = 3;

        // Setup data transfer
        /// <summary> 3 setup pack I/O pack counts.</summary>
        protected const byte SetupDataTransferCount = 3;

        // Measurement completion codes
        /// <summary> Completion code: no error</summary>
        protected const byte ERROR_CODE_OK = 0;

        /// <summary> Completion code: timeout</summary>
        protected const byte ERROR_CODE_TIMEOUT = 1;

        /// <summary> Completion code: unexpected header</summary>
        protected const byte ERROR_CODE_UNEXPECTED_HEADER = 2;

        /// <summary> Completion code: unexpected reply</summary>
        protected const byte ERROR_CODE_UNEXPECTED_REPLY = 3;

        /// <summary> Completion code: unexpected index</summary>
        protected const byte ERROR_CODE_UNEXPECTED_INDEX = 4;

        /// <summary> Completion code: SPC command failed</summary>
        protected const byte ERROR_CODE_SPC_COMMAND_FAILED = 5;

        /// <summary> Completion code: SPC busy</summary>
        protected const byte ERROR_CODE_SPC_BUSY = 6;

        /// <summary> Completion code: SPC command timeout</summary>
        protected const byte ERROR_CODE_SPC_COMMAND_TIMEOUT = 7;

        /// <summary> Completion code: measurement busy</summary>
        protected const byte ERROR_CODE_MEAS_BUSY = 8;

        /// <summary> Completion code: measurement unknown</summary>
        protected const byte ERROR_CODE_MEAS_UNKNOWN = 9;

        /// <summary> Completion code: measurement not registered</summary>
        protected const byte ERROR_CODE_MEAS_NOT_REGISTERED = 10;

        // Delays specific to V6
        /// <summary> Packet ready polling delay time</summary>
        private const double PacketReadyDelay = 40e-6;

        // Delays specific to V6
        /// <summary> Packet length polling delay time</summary>
        private const double PacketLengthDelay = 40e-6;
        #endregion

        #region data members
        /// <summary>Source data written into read packets</summary>
        private byte[] m_SrcDataBuffer = null;

        /// <summary>Index into source data buffer</summary>
        /// <value>Source data buffer index</value>
        /// <returns>Last value indexed into source data buffer</returns>
        private int m_SrcDataBufferIdx = 0;

        #endregion

        #region constructors
        /// <summary> Initialize an AIF packet serial data stream</summary>
        /// <param name="devIn" type="HardwareDevice">Device related to data stream.</param>
        /// <param name="abortHandle" type="EventWaitHandle">Aborts blocking i/o calls.</param>
        /// <param name="dataElementSize" type="Int32">Size of elements contained within a register</param>
        /// <param name="dataElementCount" type="Int32">Number of elements contained within a register</param>
        public ILBAIFPacketAddress(
                HwMgr.Devices.HardwareDevice devIn,
                EventWaitHandle abortHandle,
                int dataElementSize,
                int dataElementCount)
            : base(devIn, abortHandle, dataElementSize, dataElementCount)
        {
        }  // //
        #endregion

        #region properties
        /// <summary> Serial bus ID for ILB AIF 3Mb packet-oriented protocol</summary>
        protected override ushort TransportControlId
        {
            // Every header built by this transport uses the ILB endpoint as its own ID.
            get { return ILBControlIDValue; }
        }

        /// <summary> Serial bus pack count for read</summary>
        protected virtual int PackCountPacketRead
        {
            // Three fixed packs (address, register, header) plus one pack per two data bytes,
            // rounded up. Example: 5 data bytes gives 3 + 3 = 6 packs.
            get { return 3 + (this.PacketReadDataBytes + 2 - 1) / 2; }
        }

        /// <summary> Serial device overrides to support register-level protocol</summary>
        protected virtual ushort PacketRegisterBytes
        {
            // Zero means no register-address pack is added to write or read packets.
            get { return 0; }
        }
        /// <summary> Serial device overrides to support device-level protocol</summary>
        protected virtual ushort PacketDevicePreambleBytes
        {
            // Zero means no device preamble pack is added to write packets.
            get { return 0; }
        }

        /// <summary> Serial device overrides to configure register/device preambles</summary>
        protected virtual ushort WritePreamble
        {
            get { return 0; }
        }

        /// <summary> Serial device overrides PacketWriteHeaderPacks</summary>
        /// <remark>NoOp cases do not include header pack but always
        /// include data pack(s)</remark>
        protected virtual int PacketWriteHeaderPacks
        {
            // Writes normally carry one header pack; overrides may return zero for no-op cases.
            get { return PacketHeaderPackCount; }
        }
        #endregion

        #region methods
        /// <summary> Hardware one-word (8-bit) specific read.
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            // Single-value reads route through the array path so all element sizes share one
            // packet sequence.
            byte[] rtnVal = new byte[1];
            this.vread(1, rtnVal);
            rtrn = rtnVal[0];
        }  // //

        /// <summary> Hardware one-word (16-bit) specific read.
        /// </summary>
        protected override void vread(out ushort rtrn)
        {
            ushort[] rtnVal = new ushort[1];
            this.vread(1, rtnVal);
            rtrn = rtnVal[0];
        }  // //

        /// <summary> Hardware two-word (32-bit) specific read.
        /// </summary>
        protected override void vread(out uint rtrn)
        {
            uint[] rtnVal = new uint[1];
            this.vread(1, rtnVal);
            rtrn = rtnVal[0];
        }  // //

        /// <summary> Hardware four-word (64-bit) specific read.
        /// </summary>
        protected override void vread(out ulong rtrn)
        {
            ulong[] rtnVal = new ulong[1];
            this.vread(1, rtnVal);
            rtrn = rtnVal[0];
        }  // //

        /// <summary> Hardware one-word (8-bit) specific write.
        /// </summary>
        protected override void vwrite(byte value)
        {
            this.vwrite(1, new byte[] { value });
        }  // //

        /// <summary> Hardware one-word (16-bit) specific write.
        /// </summary>
        protected override void vwrite(ushort value)
        {
            this.vwrite(1, new ushort[] { value });
        }  // //

        /// <summary> HardwareEelement size less than two words (8- and 16-bit) specific write.
        /// </summary>
        protected override void vwrite(uint value)
        {
            this.vwrite(1, new uint[] { value });
        }  // //

        /// <summary> Hardware element size less than four words specific write.
        /// </summary>
        protected override void vwrite(ulong value)
        {
            this.vwrite(1, new ulong[] { value });
        }  // //

        /// <summary> Hardware one-word (8-bit) specific read.
        /// </summary>
        protected override void vread(int count, byte[] buffer)
        {
            vreadValues<byte>(count, buffer);
        }  // //

        /// <summary> Hardware one-word (16-bit) specific read.
        /// </summary>
        protected override void vread(int count, ushort[] buffer)
        {
            this.vreadValues<ushort>(count, buffer);
        }  // //

        /// <summary> Hardware element size less than two words (8- and 16-bit) specific read.
        /// </summary>
        protected override void vread(int count, uint[] buffer)
        {
            this.vreadValues<uint>(count, buffer);
        }  // //

        /// <summary> Hardware element size less than four words (64-bit) specific read.
        /// </summary>
        protected override void vread(int count, ulong[] buffer)
        {
            this.vreadValues<ulong>(count, buffer);
        }  // //

        /// <summary> Generic type templated read.
        /// </summary>
        protected override void vread<DataType>(int count, DataType[] buffer)
        {
            this.vreadValues<DataType>(count, buffer);
        }  // //

        /// <summary> One-word (8-bit) size value specific write with element count generalization.
        /// </summary>
        protected override void vwrite(int count, byte[] valueArray)
        {
            this.vwriteValues<byte, WordPack>(count, valueArray);
        }  // //

        /// <summary> One-word (16-bit) size value specific write with element count generalization.
        /// </summary>
        protected override void vwrite(int count, ushort[] valueArray)
        {
            this.vwriteValues<ushort, WordPack>(count, valueArray);
        }  // //

        /// <summary> Element size less than two words (8- and 16-bit) specific write with element count 
        ///           generalization.
        /// </summary>
        protected override void vwrite(int count, uint[] valueArray)
        {
            // Binary SPIE packet four-word size
            this.vwriteValues<uint, LongPack>(count, valueArray);
        }  // //

        /// <summary> Element size less than four words (64-bit) specific write with element count generalization.
        /// </summary>
        protected override void vwrite(int count, ulong[] valueArray)
        {
            this.vwriteValues<ulong, LongLongPack>(count, valueArray);
        }  // //

        /// <summary> Generic type templated write.
        /// </summary>
        protected override void vwrite<DataType>(int count, DataType[] valueArray)
        {
            // Picks the pack width from the element size; any other size writes nothing and
            // reports no error.
            switch (Marshal.SizeOf(typeof(DataType)))
            {
                case 1:
                case 2:
                    this.vwriteValues<DataType, WordPack>(count, valueArray);
                    break;
                case 4:
                    this.vwriteValues<DataType, LongPack>(count, valueArray);
                    break;
                case 8:
                    this.vwriteValues<DataType, LongLongPack>(count, valueArray);
                    break;
                default:
                    break;
            } // //
        }  // //

        /// <summary> Packet read serial bus stimulus.Overload generalizes read packet construction</summary>
        protected virtual void AppendPacketReadControl(
                SpieDataBuffer<WordPack> packPtr,
                ref int packIndex)
        {
            // With no trailing data bytes, clears bit 0x80 of the current pack, which is the "more
            // packs follow" flag set on earlier packs.
            if (0 < PacketReadDataBytes)
                // Bulk read packet is being constructed block the in read packet
                AppendPacketReadData(PacketReadDataBytes, packPtr, ref packIndex);
            else
                // No Destination OP packet
                packPtr.data[packIndex].cmdVal &= 0xFF7F;
        }  // //

        /// <summary> Packet read serial bus stimulus.Generalizes read packet construction</summary>
        protected void AppendPacketReadData(
                int dataBytes,
                SpieDataBuffer<WordPack> packPtr,
                ref int packIndex)
        {
            // Generate pack for all but last DestOpDataBit(s) packet
            for (; 1 < dataBytes; dataBytes -= 2)
            {
                // Each full iteration consumes two source bytes, high byte first, into one 16-bit
                // data pack.
                ++packIndex;
                packPtr.data[packIndex].cmdVal = 0x109B; // Formerly asserted CDIO
                // Writing register address for dynamic register read 
                if (this.m_SrcDataBuffer != null) packPtr.data[packIndex].dataVal
                        = (ushort)(this.m_SrcDataBuffer[this.m_SrcDataBufferIdx++] << 8
                                | this.m_SrcDataBuffer[this.m_SrcDataBufferIdx++]);
                else packPtr.data[packIndex].dataVal = 0;
            } // //
            // An odd remaining byte goes into a final 8-bit pack; otherwise the last 16-bit pack
            // is marked as the end by clearing 0x80.
            if (0 < dataBytes)
            {
                // Generate last DestOpdata bit(s) packet
                ++packIndex;
                packPtr.data[packIndex].cmdVal = 0x81B;
                // Writing register address for dynamic register read 
                if (this.m_SrcDataBuffer != null)
                    packPtr.data[packIndex].dataVal = this.m_SrcDataBuffer[this.m_SrcDataBufferIdx++];
                else packPtr.data[packIndex].dataVal = 0;
            }
            else
                // No Destination OP packet
                packPtr.data[packIndex].cmdVal &= 0xFF7F;
        }  // //

        /// <summary> Generic packet returned error handler.
        /// </summary>
        protected virtual void EvaluateErrorCode(ushort[] rtrnData)
        {
            // Base ILB packets carry no completion code; derived classes override to decode one.
            ; // No Op - baseline AIF V6 no error codes, implemented by derived classes
        }  // //
        #endregion

        #region helper methods
        /// <summary> Build packet read spie command sequence.
        /// </summary>
        private byte LaunchPacketRead()
        {
            int packCount = PackCountPacketRead;
            // Packet ID is shifted into bits 7-5 so it can be ORed straight into the header and
            // compared against the reply.
            ushort packID = (ushort)(this.NextPacketId() << PacketIdShift);

            // Prepare spie data
            using (SpieDataBuffer<WordPack> packPtr = new SpieDataBuffer<WordPack>(packCount))
            {
                this.SetupHeader(packPtr, packCount);

                int msgIdx = 0;

                // Dest Address
                packPtr.data[msgIdx].cmdVal = 0x80E;
                // Every sequence starts by selecting the device, then the ILB register, then data
                // packs; this order is the same in all builders here.
                packPtr.data[msgIdx].dataVal = (ushort)this.m_SerialDevice.DeviceAddress;
                ++msgIdx;

                // ILB Launch Read
                packPtr.data[msgIdx].cmdVal = 0x80D;
                packPtr.data[msgIdx].dataVal = LaunchPacketReg;
                ++msgIdx;

                packPtr.data[msgIdx].cmdVal = 0x109B;	// dataBufShort without flush as opcode

                // The header pack leaves 0x80 set only if more packs follow;
                // AppendPacketReadControl clears it when nothing does.
                packPtr.data[msgIdx].dataVal = (ushort)(this.ReadPacketHeader | packID);
                this.AppendPacketReadControl(packPtr, ref msgIdx);

                // Setup I/O
                this.SetupBlockingIo();

                // perform I/O
                try
                {
                    // Errors are logged and swallowed here, so the caller still polls for a reply
                    // even if the launch write failed.
                    this.BufferMgr.WriteWait(packPtr, packPtr.Size, this.BufferIoCtrl, -1); // infinite timeout
                }
                catch(System.Exception e) 
                { 
                    SerialAddressBufferMgr.TimeStampRuntimeError(
                            "ILBAIFPacketAddress::launchPacketRead, " + e.Message); 
                } //
            } // //

            // Return the AIF packet Id for comparison below
            return (byte)packID;
        }  // //

        /// <summary> Build packet poll spie command sequence.
        /// </summary>
        private bool PollPacketReady()
        {
            // A separate array for return values because response does not map
            // directly into ILB data structure
            ushort[] rtnData = new ushort[3];

            // Three packs: device address, status register select, one 8-bit read.
            using (SpieDataBuffer<WordPack> packPtr = new SpieDataBuffer<WordPack>(3))
            {
                this.SetupHeader(packPtr, 3);

                int opIdx = 0;

                // Dest Address
                packPtr.data[opIdx].cmdVal = 0x80E;
                // The post-increment index both fills this pack and advances to the next.
                packPtr.data[opIdx++].dataVal = (ushort)this.m_SerialDevice.DeviceAddress;

                // ILB Check Packet Status
                packPtr.data[opIdx].cmdVal = 0x80D;
                packPtr.data[opIdx++].dataVal = StatusReg;

                // ILB Check Packet Status
                packPtr.data[opIdx].cmdVal = 0x81B;
                packPtr.data[opIdx++].dataVal = 0;

                // Packet ready polling delay
                DoSbusDelay(PacketReadyDelay, true);

                // Setup I/O
                this.SetupBlockingIo();

                // perform I/O
                try
                {
                    // Byte count is twice the word count because rtnData holds 16-bit words; a
                    // failed read is passed on to the caller.
                    this.BufferMgr.ReadWait(packPtr, packPtr.Size, rtnData, (uint)(2 * rtnData.Length), this.BufferIoCtrl, -1);
                }
                catch(System.Exception e) 
                { 
                    SerialAddressBufferMgr.TimeStampRuntimeError(
                            "ILBAIFPacketAddress::pollPacketReady, " + e.Message); 
                } //
            }

            // Check the status bit
            return 0x2 == (rtnData[2] & 0x2);
        }  // //

        /// <summary> Build packet length spie command sequence.
        /// </summary>
        private ushort GetPacketLength()
        {
            // A separate array for return values because response does not map directly into ILB data structure
            ushort[] rtnData = new ushort[3];

            // Prepare spie data
            using (SpieDataBuffer<WordPack> packPtr = new SpieDataBuffer<WordPack>(3))
            {
                // Same three-pack pattern as PollPacketReady but selecting the packet length
                // register.
                this.SetupHeader(packPtr, 3);

                int opIdx = 0;

                // Dest Address
                packPtr.data[opIdx].cmdVal = 0x80E;
                packPtr.data[opIdx++].dataVal = (ushort)this.m_SerialDevice.DeviceAddress;

                // ILB Packet Length
                packPtr.data[opIdx].cmdVal = 0x80D;
                packPtr.data[opIdx++].dataVal = PacketLengthReg;

                packPtr.data[opIdx].cmdVal = 0x81B;
                packPtr.data[opIdx++].dataVal = 0;

                // Packet length polling delay
                DoSbusDelay(PacketLengthDelay, true);

                // Setup I/O
                this.SetupBlockingIo();

                // perform I/O
                try
                {
                    this.BufferMgr.ReadWait(packPtr, packPtr.Size, rtnData, (uint)(2 * rtnData.Length), this.BufferIoCtrl, -1);
                }
                catch(System.Exception e) 
                { 
                    SerialAddressBufferMgr.TimeStampRuntimeError(
                            "ILBAIFPacketAddress::getPacketLength, " + e.Message); 
                } // //
            } //

            // Return the Packet length
            return (ushort)(rtnData[2] & 0xFF);
        }  // //

        /// <summary> Assert hardware setup for packet read.
        /// </summary>
        private void SetupDataTransfer()
        {
            // Writes ReadNextPacketCmd to the read-mode register so the following length and data
            // reads refer to the next buffered packet.
            using (SpieDataBuffer<WordPack> packPtr = new SpieDataBuffer<WordPack>(3))
            {
                this.SetupHeader(packPtr, 3);

                packPtr.data[0].cmdVal = 0x80E;
                packPtr.data[0].dataVal = (ushort)this.m_SerialDevice.DeviceAddress;

                packPtr.data[1].cmdVal = 0x80D;
                packPtr.data[1].dataVal = PacketBufferReadModeReg;

                packPtr.data[2].cmdVal = 0x81B;
                packPtr.data[2].dataVal = ReadNextPacketCmd;

                // Setup I/O
                this.SetupBlockingIo();

                // perform I/O
                try
                {
                    this.BufferMgr.WriteWait(packPtr, packPtr.Size, this.BufferIoCtrl, -1);
                }
                catch(System.Exception e) 
                { 
                    SerialAddressBufferMgr.TimeStampRuntimeError(
                            "ILBAIFPacketAddress::setupDataTransfer, " + e.Message); 
                } //
            } //
        }  // //

        /// <summary> Analyze rtrnData header to determine if the proper response packet has arrived.
        /// </summary>
        private void ParsePacketHeader(
                ushort hdrExpected,
                ushort[] rtrnData,
                int packetBytes)
        {
            // Word 2 is the first word after the two command echo words, holding the returned
            // packet header.
            ushort hdrRtrn = rtrnData[RtrnPacketHeaderIndx];

            // Matches only the packet ID and source/destination bits above bit 5, then requires
            // the error command 0x1F in the low five bits.
            if (hdrExpected >> PacketIdShift == hdrRtrn >> PacketIdShift
                    && PacketErrorCmd == (hdrRtrn & CommandMask))
            {
                // Top four bits of the header are the source endpoint, identifying which endpoint
                // reported the error.
                int endpointID = hdrRtrn >> SourceIdShift;

                switch (endpointID)
                {
                    case LANEndpointID:
                        SerialAddressBufferMgr.TimeStampRuntimeError("LAN Read Error");
                        break;
                    case PSoCDEndpointID:
                        SerialAddressBufferMgr.TimeStampRuntimeError(
                                "PSoCD Read Error");
                        break;
                    case PSoCAEndpointID:
                        SerialAddressBufferMgr.TimeStampRuntimeError(
                                "PSoCA Read Error");
                        break;
                    case ILBEndpointID:
                        SerialAddressBufferMgr.TimeStampRuntimeError("ILB Read Error");
                        break;
                    case USBEndpointID:
                        SerialAddressBufferMgr.TimeStampRuntimeError("USB Read Error");
                        break;
                    case V6EndpointID:
                        // It's a V6 packet
                        if (V6ErrorByteLength == packetBytes)
                        {
                            // For a three-byte V6 error packet, the error code is the high byte of
                            // the word following the header.
                            endpointID = rtrnData[3] >> 8;

                            switch (endpointID)
                            {
                                case V6PacketSizeWrong:
                                    SerialAddressBufferMgr.TimeStampRuntimeError(
                                            "V6 Read Error: Packet Size Wrong");
                                    break;
                                case V6InvalidRegisterAddress:
                                    SerialAddressBufferMgr.TimeStampRuntimeError(
                                            "V6 Read Error: Invalid Register Address");
                                    break;
                                case V6PacketUnknown:
                                    SerialAddressBufferMgr.TimeStampRuntimeError(
                                            "V6 Read Error: Packet Unknown");
                                    break;
                                default:
                                    break;
                            } //
                        } //

                        // Logged for every V6 error, after any detailed message above.
                        SerialAddressBufferMgr.TimeStampRuntimeError("V6 Read Error");
                        break;

                    case WBDIFEndpointID:
                        SerialAddressBufferMgr.TimeStampRuntimeError(
                                "WBDIF Read Error");
                        break;
                    case PSoCMAEndpointID:
                        SerialAddressBufferMgr.TimeStampRuntimeError(
                                "PSoCMA Read Error");
                        break;
                    case PSoCMDEndpointID:
                        SerialAddressBufferMgr.TimeStampRuntimeError(
                                "PSoCMD Read Error");
                        break;
                    case BroadcastEndpointID:
                        SerialAddressBufferMgr.TimeStampRuntimeError(
                                "Broadcast Read Error");
                        break;
                    default:
                        SerialAddressBufferMgr.TimeStampRuntimeError(
                                "Undefined Endpoint Error"); // Endpoint error
                        break;
                } //
            } //
        }  // //

        /// <summary> Build packet read spie command sequence.
        /// </summary>
        private void ReadPacketData(
                int dataBytes,
                ref ushort[] rtrnData)
        {
            // Two fixed packs plus one per two bytes, rounded up; the returned array is sized to
            // match. Example: 5 bytes gives 2 + 3 = 5 words.
            int packCount = 2 + (dataBytes + 2 - 1) / 2;
            rtrnData = new ushort[packCount];

            // Prepare spie data
            using (SpieDataBuffer<WordPack> packPtr = new SpieDataBuffer<WordPack>(packCount))
            {
                int msgIdx = 0;

                this.SetupHeader(packPtr, packCount);

                // Dest Address
                packPtr.data[msgIdx].cmdVal = 0x80E;
                packPtr.data[msgIdx].dataVal = (ushort)this.m_SerialDevice.DeviceAddress;

                ++msgIdx;

                // ILB Read Packet
                packPtr.data[msgIdx].cmdVal = 0x80D;
                packPtr.data[msgIdx].dataVal = ReadPacketReg;
                // Dummy zero data packs clock the packet bytes back out of the read register.
                for (; 1 < dataBytes; dataBytes -= 2)
                {
                    ++msgIdx;

                    packPtr.data[msgIdx].cmdVal = 0x109B; // Formerly asserted CDIO
                    packPtr.data[msgIdx].dataVal = 0;
                } // //

                if (0 < dataBytes)
                {
                    ++msgIdx;

                    packPtr.data[msgIdx].cmdVal = 0x81B;
                    packPtr.data[msgIdx].dataVal = 0;
                }
                else packPtr.data[msgIdx].cmdVal &= 0xFF7F;

                // Setup I/O
                this.SetupBlockingIo();

                // perform I/O
                try
                {
                    // A failure sets rtrnData to null, so the shift below would throw a
                    // NullReferenceException.
                    this.BufferMgr.ReadWait(packPtr, packPtr.Size, rtrnData, (uint)(2 * packCount), this.BufferIoCtrl, -1);
                }
                catch(System.Exception e) 
                { 
                    rtrnData = null;

                    SerialAddressBufferMgr.TimeStampRuntimeError(
                            "ILBAIFPacketAddress::readPacketData, " + e.Message); 
                } // //
            } // //

            // An odd final byte arrives in the low half of its word; shifting moves it to the high
            // half to match the byte order of the full words.
            if (0 < dataBytes) rtrnData[packCount - 1] <<= 8;

            // Network to host byte order
            for (int cntr = 3; cntr < packCount; ++cntr)
            {
                // Starts at word 3, skipping the two command echoes and the header; payload words
                // arrive big-endian.
                rtrnData[cntr] = (ushort)IPAddress.NetworkToHostOrder((short)rtrnData[cntr]);
            } // //
        }  // //

        /// <summary> Write requested register values</summary>
        private void vwriteValues<DataType, PackType>(int count, DataType[] valueArray)
            where DataType : struct
            where PackType : struct, IPackInterface
        {
            // Zero header means no write command was configured.
            if (0 == this.WritePacketHeader)
            {
                SerialAddressBufferMgr.TimeStampRuntimeError(
                        "ILBAIFPacketAddress.vwriteValues, read-only");
            } // //

            // Check parameters
            int dataValueCount;	// Number of data values

            int arrayIndx = 0;
            ushort dataSize = (ushort)(8 * Marshal.SizeOf(typeof(DataType)));

            DataType dataFiller = new DataType();
            // Remainder of DataBitCount within one element. Example: 18 bits with 16-bit elements
            // gives 2, so the filler mask becomes 0b11.
            ushort bitShift = (ushort)(this.DataBitCount % (8 * Marshal.SizeOf(typeof(DataType))));

            if (0 != bitShift)
            {
                ulong fillvalue = SafeIntegerTypeConverter.ConvertTo<ulong>(dataFiller);

                for (int cntr = 0; cntr < bitShift; ++cntr) fillvalue = (fillvalue << 1) | 1;

                dataFiller = SafeIntegerTypeConverter.ConvertTo<DataType>(fillvalue);
            } // //

            if (0 < count)
            {
                if (null == valueArray)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError(
                            "ILBAIFPacketAddress::vwriteValues, null buffer");
                } // //

                arrayIndx = 0;
            } // //

            if (this.DataBitCount > 0)
            {
                // Optimized for unit sizes less than four words.
                int unitSize = 8 * Marshal.SizeOf(typeof(DataType));
                // Elements needed to carry DataBitCount, rounded up. Example: 18 bits in 16-bit
                // elements gives 2.
                dataValueCount = (this.DataBitCount + (unitSize - 1)) / unitSize;
            }
            else
                dataValueCount = (this.m_Bytes + Marshal.SizeOf(typeof(DataType)) - 1)
                        / Marshal.SizeOf(typeof(DataType));

            // Take smaller of two
            if (count < dataValueCount) dataValueCount = count;

            // Create a single pack instance
            int packCount = PacketWriteHeaderPacks + dataValueCount + 2;
            using (SpieDataBuffer<PackType> packPtr = new SpieDataBuffer<PackType>(packCount))
            {
                int packIndx = 0;

                this.SetupHeader(packPtr, packCount);

                // Dest Address
                packPtr.data[packIndx].cmdVal = 0x80E;
                packPtr.data[packIndx].dataVal = (ushort)this.m_SerialDevice.DeviceAddress;
                ++packIndx;

                // ILB Register Write
                packPtr.data[packIndx].cmdVal = 0x80D;
                packPtr.data[packIndx].dataVal = LaunchPacketReg;
                ++packIndx;

                // Header pack: write header with a fresh packet ID in bits 7-5.
                packPtr.data[packIndx].cmdVal = 0x101B;
                packPtr.data[packIndx].dataVal = (ulong)(this.WritePacketHeader
                        | this.NextPacketId() << PacketIdShift);

                if (0 < PacketRegisterBytes)
                {
                    // Register write packet has further data.
                    packPtr.data[packIndx].cmdVal |= 0x80;
                    ++packIndx;

                    // Width field in bits 15-11 is the byte count times 8. Example: 2 register
                    // bytes gives 16 bits, 0x101B.
                    packPtr.data[packIndx].cmdVal = (ushort)(PacketRegisterBytes << 3 << 8 | 0x1B);
                    // asserted CDIO
                    packPtr.data[packIndx].dataVal = this.Control;
                } // //

                if (0 < PacketDevicePreambleBytes)
                {
                    // Write preamble write packet has further data.
                    packPtr.data[packIndx].cmdVal |= 0x80;
                    ++packIndx;

                    packPtr.data[packIndx].cmdVal = (ushort)(PacketDevicePreambleBytes << 3 << 8 | 0x1B);
                    // asserted CDIO
                    packPtr.data[packIndx].dataVal = this.WritePreamble;
                } //

                // Push specified size in driver operations because data arrays are native framework int
                for (uint cntr = 0; cntr < dataValueCount; ++cntr)
                {
                    packPtr.data[packIndx].cmdVal |= 0x80;
                    ++packIndx;

                    // Pack width is the element size in bits, so each array element is sent whole.
                    packPtr.data[packIndx].cmdVal = (ushort)(dataSize << 8 | 0x1B); // asserted CDIO
                    packPtr.data[packIndx].dataVal
                            = SafeIntegerTypeConverter.ConvertTo<ulong>(valueArray[arrayIndx++]);

                    // Optional solution until processing determined.
                    if (SafeIntegerTypeConverter.ConvertTo<ulong>(dataFiller) != 0)
                    {
                        // Fill value alternative
                        packPtr.data[packIndx].dataVal &= SafeIntegerTypeConverter.ConvertTo<ulong>(dataFiller);
                        dataFiller = new DataType();
                    } // //
                } // //

                // Setup I/O
                this.SetupBlockingIo();

                // perform I/O
                try
                {
                    this.BufferMgr.WriteWait(packPtr, packPtr.Size, this.BufferIoCtrl, -1);
                }
                catch(System.Exception e) 
                { 
                    SerialAddressBufferMgr.TimeStampRuntimeError(
                            "ILBAIFPacketAddress::vwriteValues, " + e.Message); 
                } // //
            } // //
        }  // //

        /// <summary> Return requested register value</summary>
        private void vreadValues<DataType>(int count, DataType[] buffer)
        {
            // Check parameters
            if (0 == this.ReadPacketHeader || 0 == this.ReplyPacketHeader)
            {
                SerialAddressBufferMgr.TimeStampRuntimeError(
                        "ILBAIFPacketAddress::vreadValues, write-only");
            } // //

            ushort packIndx;
            int packCount;
            int packBytes, dataValueCount;
            ushort[] rtrnData = null;

            try
            {
                if (0 < count)
                {
                    if (null == buffer)
                    {
                        SerialAddressBufferMgr.TimeStampRuntimeError(
                                "ILBAIFPacketAddress::vreadValues, null buffer");
                    } // //

                    if (0 < this.PacketReadDataBytes)
                    {
                        // For dynamic-address reads, the caller's buffer contents become the bytes
                        // sent in the read packet.
                        byte[] tmp = new byte[count * Marshal.SizeOf(typeof(DataType))];

                        AddressHandles.AddressHandle.CopyContinuousData<DataType, byte>(
                                        count, buffer, count * Marshal.SizeOf(typeof(DataType)), tmp);

                        this.m_SrcDataBuffer = tmp;
                        this.m_SrcDataBufferIdx = 0;
                    } // //
                } // //

                // Return single data value for all packCount
                if (this.DataBitCount > 0)
                {
                    // Bytes needed for DataBitCount, rounded up. Example: 18 bits gives 3 bytes.
                    packBytes = (this.DataBitCount + 7) / 8;

                    // Optimized for unit sizes less than four words.
                    int unitSize = 8 * Marshal.SizeOf(typeof(DataType));
                    dataValueCount = (this.DataBitCount + (unitSize - 1)) / unitSize;
                }
                else
                {
                    packBytes = this.ByteSize;
                    dataValueCount = (packBytes + Marshal.SizeOf(typeof(DataType)) - 1)
                            / Marshal.SizeOf(typeof(DataType));
                } //

                // Take the smaller of two count
                if (count < (uint)dataValueCount)
                {
                    dataValueCount = count;
                    // When count limits the result, packBytes shrinks to exactly the bytes those
                    // elements hold.
                    packBytes = dataValueCount * Marshal.SizeOf(typeof(DataType));
                } // //

                packIndx = 0;

                ushort packIndxPrev = 0;
                // Expected reply is the configured reply header plus the packet ID used by this
                // launch.
                ushort repHeader = (ushort)(this.ReplyPacketHeader | this.LaunchPacketRead());

                // Prepare spie data
                for (; ; )
                {
                    // Loop to poll for packet ready condition
                    packCount = 0;
                    rtrnData = null;
                    bool ready = false;
                    // Bound is LoopTimeout / PacketReadyDelay = 1 / 40e-6 = 25000 polls.
                    for (int i = 0; i < LoopTimeout / PacketReadyDelay; ++i)
                    {
                        ready = PollPacketReady();
                        if (ready) break;

                        ;     // No Op
                    } // //

                    if (!ready)
                    {
                        // Logged only; the sequence carries on and tries to read whatever is
                        // buffered.
                        SerialAddressBufferMgr.TimeStampRuntimeError(
                                "ILBAIFPacketAddress::vreadValues, pollPacketReady");
                    } // //

                    // Must precede GetPacketLength so the length applies to the next buffered
                    // packet.
                    this.SetupDataTransfer();

                    for (int i = 0; i < LoopTimeout / PacketLengthDelay; ++i)
                    {
                        // Get packet length
                        packCount = GetPacketLength();
                        // A packet shorter than two bytes cannot hold a header, so polling
                        // continues.
                        if (2 <= packCount) break;

                        ;     // No Op
                    } // //

                    if (2 > packCount)
                    {
                        SerialAddressBufferMgr.TimeStampRuntimeError(
                                "ILBAIFPacketAddress::vreadValues, packetLengthBytes");
                    } // //

                    // AIF notes
                    // Data register = returned value
                    // 12(ILBC):20(ILBD) = 16bit(DW0):9(DW1)(top bits to Data register(MSBs))
                    // 12(ILBC):20(ILBD) = 32bit(DW0):5(DW1)(top bits to Data register(MSBs))
                    // 12(ILBC):20(ILBD) = 20bit(DW0):5(DW1)(stuff Data register(MSBs) with zero)
                    // 12(ILBC):20(ILBD) = 32bit(DW0):1(DW1)(top bits to Data register(MSBs))
                    // 12(ILBC):20(ILBD) = ?????(DW0):5(DW1)(top bits to Data register(MSBs))
                    // DWn == data input register

                    // Do I/O
                    // Read packet and break out of loop if error-free
                    this.ReadPacketData(packCount, ref rtrnData);
                    // Header word of the returned packet.
                    packIndx = rtrnData[RtrnPacketHeaderIndx];

                    // Reply packet header same as read with reversed source/destination Ids
                    // Compare packet IDs, exit loop on equal
                    if (repHeader == packIndx)
                    {
                        // Exit loop to evaluate error condition prior to decode response..
                        break;
                    }

                    // Catch repeat error packets but return only true reply
                    // Compare packet IDs, for exit loop on equal
                    if (packIndxPrev == packIndx)
                    {
                        SerialAddressBufferMgr.TimeStampRuntimeError(
                                "ILBAIFPacketAddress::vreadValues, Packet buffer exhausted");
                    }
                    else
                    {
                        // Determine class of error associated with neither Read or Reply Packet being received
                        this.ParsePacketHeader(
                                                        repHeader,
                                                        rtrnData,
                                                        packCount);
                    } // //

                    // Remembers this header so a repeat on the next pass can be detected.
                    packIndxPrev = packIndx;
                } // //

                // Evaluate detailed errors after returning assertion guard(s) are satisfied
                this.EvaluateErrorCode(rtrnData); // Implementation per derived class

                if (0 < dataValueCount)
                {
                    byte[] tmp = new byte[packBytes];
                    // Offset 4 + packCount - packBytes takes the last packBytes bytes of the
                    // packet, past the echo words and header; packCount here is the packet length
                    // in bytes.
                    Buffer.BlockCopy(
                            rtrnData, 4 + packCount - packBytes, tmp, 0, packBytes);

                    AddressHandles.AddressHandle.CopyContinuousData<byte, DataType>(
                                    packBytes, tmp, dataValueCount, buffer);
                }

                // Cleared on both paths so later reads never reuse this call's source bytes.
                this.m_SrcDataBuffer = null;
            }
            catch
            {
                this.m_SrcDataBuffer = null; throw; // Notify environment of exception
            } //
        } // //
        #endregion
    } // class ILBAIFPacketAddress
} // namespace
