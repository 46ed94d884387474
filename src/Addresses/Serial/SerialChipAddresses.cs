using System;
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
    #region MuxAdcAddress
    /// <summary>
    /// Reads a multiplexed ADC through SPI packet buffers. Each read first rewrites the chip's
    /// configuration registers, then sends the conversion sequence twice and takes one word of the
    /// final reply.
    /// </summary>
    [XmlType("Maxim10xx")]
    [SimulationType(typeof(RamAddress))]
    internal class Maxim10xxAddress : MuxAdcAddress
    {
        /// <summary>
        /// Five packets per transfer: two header/address packets followed by three data packets.
        /// </summary>
        private const int READ_PACKETS = 5;
        /// <summary>
        /// Upper limit in Hz on the serial clock for this chip; faster configured speeds are
        /// clamped in Init.
        /// </summary>
        private const int MAX_DATA_SPEED = 2000000;

        /// <summary>
        /// The Maxim1031RegisterSetting enum defines the register values to be written.
        /// </summary>
        enum Maxim1031RegisterSetting
        {
            UnipolarModeRegister = 0xFF,   //Range is 0V to 4.095V
            SetupRegisterDefault = 0x68,   //Shadow to Setup Register    
            AveragingRegisterDefault = 0x20    //Shadow to Averaging Register  
        }

        #region Constructors
        /// <summary>
        /// Maxim10xxAddress constructor
        /// </summary>
        /// <param name="devIn">hareware device</param>
        public Maxim10xxAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }
        #endregion
        /// <summary>
        /// Initializes address object.
        /// </summary>
        public override void Init()
        {
            base.Init();

            // Data field: 10 bits starting at bit 2 of the 16-bit packet.
            m_DataStart = 2;
            m_DataWidth = 10;

            // Register field: 8 bits starting at bit 8.
            m_RegStart = 8;
            m_RegWidth = 8;

            // Values in the register field are masked with ILB_MAX_PAUSE_COUNT before use, and no
            // bits are forced on.
            m_RegClearMask = ILB_MAX_PAUSE_COUNT;
            m_RegSetMask = 0;

            m_PacketWidth = 16;
            // The returned word is shifted right by the data start so that the data field begins
            // at bit 0.
            m_Shift = m_DataStart;

            // The result is taken from the fourth received word, index 3.
            m_ReturnDataIndex = 3;

            // Keeps the configured speed but never above MAX_DATA_SPEED, i.e. 2,000,000.
            Speed.Value = Speed.Value > MAX_DATA_SPEED ? MAX_DATA_SPEED : Speed.Value;

            // Must come after the field widths are set, since the data masks are derived from
            // them.
            SetupMasksForData();

            //This setting is described in SPIe-ADC.doc in 'MAX1033 Register Settings for ADC Backdoor-Software Pre-setup'.
            m_PauseCount = 0x10;
        }

        /// <summary>
        /// Resets Max1033A registers, ready to be written with their configuration.
        /// </summary>
        private void ResetDevice()
        {
            // Write the UnipolarModeRegister register value
            // Write the SetupRegisterDefault register value
            // Write the AveragingRegisterDefault register value

            using (SpieDataBuffer<WordPack> data = new SpieDataBuffer<WordPack>(READ_PACKETS))
            {
                // Three register writes fill data slots 2 to 4; the first reuses the command word
                // that SetupAddressAndDirection set, and the other two get an explicit command of
                // packet width 16 in the high byte and 27 in the low byte.
                SetupHeader(data, READ_PACKETS);
                SetupAddressAndDirection(data, m_PacketWidth, true, false);

                data.data[2].dataVal = (ulong)Maxim1031RegisterSetting.UnipolarModeRegister;
                data.data[3].cmdVal = (UInt16)((m_PacketWidth << 8) | 27);
                data.data[3].dataVal = (ulong)Maxim1031RegisterSetting.SetupRegisterDefault;
                data.data[4].cmdVal = (UInt16)((m_PacketWidth << 8) | 27);
                data.data[4].dataVal = (ulong)Maxim1031RegisterSetting.AveragingRegisterDefault;
                // Sent without waiting, so the configuration is only queued ahead of the read
                // buffers that follow.
                BufferMgr.WriteNoWait(data, data.Size);
            }
        }

        /// <summary>
        /// Perform the read operation.  This function will insert a pause in the byte stream
        /// for maxim1033a devices.
        /// </summary>
        /// <param name="rtrn">byte to copy result to</param>
        /// <exception cref="HardwareManagerException">Thrown if read operation fails</exception>
        protected override void vread(out ushort rtrn)
        {
            // Reset and configuration are sent before every read, so each read also rewrites the
            // chip's registers.
            ushort[] rxData = new ushort[READ_PACKETS];
            ResetDevice();

            // The sequence is sent twice and only the reply to the second pass lands in rxData for
            // use; both passes write into the same array.
            for (int i = 0; i < 2; i++)
            {
                using (SpieDataBuffer<WordPack> data = new SpieDataBuffer<WordPack>(READ_PACKETS))
                {
                    SetupHeader(data, READ_PACKETS);
                    SetupAddressAndDirection(data, m_PacketWidth, true, false);

                    // With access 0 or WriteRead, the packet value comes from the shadow register;
                    // otherwise it comes from the packet shadow passed through the register clear
                    // and set masks.
                    if ((this.Access == 0) || (this.Access == AccessType.WriteRead))
                    {
                        rtrn = this.Shadow.u16;
                    }
                    else
                    {
                        rtrn = m_PacketShadow;
                        rtrn = (ushort)(rtrn & m_RegClearMask);
                        rtrn = (ushort)(rtrn | m_RegSetMask);
                    }

                    data.data[2].dataVal = rtrn;
                    // Command 0x104F in slot 3 carries the pause count, putting a pause in the
                    // byte stream between the two data packets.
                    data.data[3].cmdVal = 0x104F;
                    data.data[3].dataVal = m_PauseCount;
                    data.data[4].cmdVal = (UInt16)((m_PacketWidth << 8) | 27);
                    if ((this.Access == 0) || (this.Access == AccessType.WriteRead))
                    {
                        rtrn = this.Shadow.u16;
                    }
                    else
                    {
                        rtrn = m_PacketShadow;
                        rtrn = (ushort)(rtrn & m_RegClearMask);
                        rtrn = (ushort)(rtrn | m_RegSetMask);
                    }

                    data.data[4].dataVal = rtrn;

                    SetupBlockingIo();
                    try
                    {
                        BufferMgr.ReadWait(data, data.Size, rxData, 10, BufferIoCtrl);
                    }
                    catch (Exception exc)
                    {
                        // A failed read is time-stamped and passed on to the caller.
                        SerialAddressBufferMgr.TimeStampRuntimeError("MuxAdcAddress.vRead, " + exc.Message);
                    }
                }
            }

            rtrn = rxData[m_ReturnDataIndex];

            // Extracts the data field: shift right by the data start, then mask; e.g. 0x0FFC >> 2
            // = 0x3FF.
            rtrn = (ushort)(rtrn >> m_Shift);
            rtrn = (ushort)(rtrn & m_SetMask);
        }
    }
    #endregion

    #region RubyDacAddress
    /// <summary>
    /// LTC2622 DAC address (Serial device)
    /// </summary>
    [XmlType("LTC2622")]
    [SimulationType(typeof(RamAddress))]
    internal class LTC2622Address : SerialAddress
    {
        /// <summary>
        /// One 24-bit data packet after the two header packets.
        /// </summary>
        private const int READ_PACKETS = 3;
        #region Fields

        /// <summary>
        /// Stores Register number.
        /// </summary>
        protected int m_RegNum;

        #endregion
        #region Constructors

        /// <summary>
        /// LTC2622Address Constructor.
        /// </summary>
        /// <param name="devIn">SpieInXmlDevice object</param>
        public LTC2622Address(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }

        #endregion
        #region Accessors

        /// <summary>
        /// Get the register number.
        /// </summary>
        [XmlProperty("register")]
        public int Register
        {
            get
            {
                return m_RegNum;
            }
            set
            {
                m_RegNum = value;
            }
        }

        /// <summary>
        /// Set access type Write only, since LTC2622 can't be read.
        /// </summary>
        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.WriteOnly;
            }
        }

        #endregion
        #region Functions

        /// <summary>
        /// Initializes address object.
        /// </summary>
        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Perform the read operation (not supported, returns 0).
        /// </summary>
        /// <param name="rtrn">byte to copy result to</param>
        protected override void vread(out byte rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation (not supported, returns 0).
        /// </summary>
        /// <param name="rtrn">uint to copy result to</param>
        protected override void vread(out uint rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation (not supported, returns 0).
        /// </summary>
        /// <param name="rtrn">ulong to copy result to</param>
        protected override void vread(out ulong rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation (not supported, returns 0).
        /// </summary>
        /// <param name="rtrn">ushort to copy result to</param>
        protected override void vread(out ushort rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ushort to write</param>
        protected override void vwrite(ushort value)
        {
            using (SpieDataBuffer<WordPack> data = new SpieDataBuffer<WordPack>(READ_PACKETS))
            {
                SetupHeader(data, READ_PACKETS);
                SetupAddressAndDirection(data, 24, true, false);
                // Builds a 24-bit word: 0x3 in bits 23..20, the register number's low 4 bits in
                // bits 19..16, and the 12-bit value in bits 15..4. For example, register 1 with
                // value 0xABC gives 0x31ABC0.
                data.data[2].dataVal = (ulong)((0x300000) | ((m_RegNum & 0xF) << 16)); // See page 16 in LTC2622 datasheet.
                data.data[2].dataVal |= (ulong)((value & 0xFFF) << 4);

                try
                {
                    BufferMgr.WriteNoWait(data, data.Size);
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("LTC2622Address.vWrite, " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">byte to write</param>
        protected override void vwrite(byte value)
        {
            // Wider and narrower writes are cast to ushort, and only the low 12 bits are kept.
            vwrite((ushort)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">uint to write</param>
        protected override void vwrite(uint value)
        {
            vwrite((ushort)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ulong to write</param>
        protected override void vwrite(ulong value)
        {
            vwrite((ushort)value);
        }

        #endregion

    }
    #endregion
    
    #region AD9650Address
    /// <summary>
    /// Uses the same 24-bit register protocol as HMC7043 and has no logic of its own.
    /// </summary>
    [XmlType("AD9650")]
    [SimulationType(typeof(RamAddress))]
    internal class AD9650Address : HMC7043Address
    {

        #region Constructors

        /// <summary>
        /// AD9650Address constructor
        /// </summary>
        /// <param name="devIn">SpieInXmlDevice object</param>
        public AD9650Address(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }

        #endregion

    }
    #endregion
    #region HMC7043Address
    /// <summary>
    /// Reads and writes 8-bit registers through 24-bit SPI words. Register number occupies bits
    /// 17..8 and data bits 7..0.
    /// </summary>
    [XmlType("HMC7043")]
    [SimulationType(typeof(RamAddress))]
    internal class HMC7043Address : SerialAddress
    {
        private const int READ_PACKETS = 3;
        #region Fields

        /// <summary>
        /// Stores Register number.
        /// </summary>
        protected int m_RegNum;

        #endregion

        #region Constructors

        /// <summary>
        /// HMC7043Address constructor.
        /// </summary>
        /// <param name="devIn">SpieInXmlDevice object</param>
        public HMC7043Address(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }

        #endregion
        #region Accessors

        /// <summary>
        /// Get the register number.
        /// </summary>
        [XmlProperty("register")]
        public int Register
        {
            get
            {
                return m_RegNum;
            }
            set
            {
                m_RegNum = value;
            }
        }

        /// <summary>
        /// Set access type Read Write.
        /// </summary>
        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.ReadWrite;
            }
        }

        #endregion
        #region Functions

        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Sends a 24-bit frame with bit 7 set and the 10-bit register number in bits 17..8, then
        /// takes the low byte of the third received word.
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            ushort[] rxData = new ushort[READ_PACKETS];

            using (SpieDataBuffer<WordPack> data = new SpieDataBuffer<WordPack>(READ_PACKETS))
            {
                SetupHeader(data, READ_PACKETS);
                SetupAddressAndDirection(data, 24, true, false);
                data.data[2].dataVal = (ulong)((0x80) | (((m_RegNum & 0x3FF) << 8)));

                SetupBlockingIo();
                try
                {
                    // A failed read is time-stamped and passed on to the caller.
                    BufferMgr.ReadWait(data, data.Size, rxData, 6, BufferIoCtrl);
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("MuxAdcAddress.vRead, " + exc.Message);
                }
            }

            // The third SDO packet is the data we are looking for.
            rtrn = (byte)(rxData[2] & 0xFF);
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">uint to copy result to</param>
        /// <exception cref="HardwareManagerException">Thrown if read operation fails</exception>

        protected override void vread(out uint rtrn)
        {
            byte rxByte;
            this.vread(out rxByte);
            rtrn = rxByte;
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">ulong to copy result to</param>
        /// <exception cref="HardwareManagerException">Thrown if read operation fails</exception>
        protected override void vread(out ulong rtrn)
        {
            byte rxByte;
            this.vread(out rxByte);
            rtrn = rxByte;
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">ushort to copy result to</param>
        /// <exception cref="HardwareManagerException">Thrown if read operation fails</exception>
        protected override void vread(out ushort rtrn)
        {
            byte rxByte;
            this.vread(out rxByte);
            rtrn = rxByte;
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">byte to write</param>
        protected override void vwrite(byte value)
        {
            using (SpieDataBuffer<WordPack> data = new SpieDataBuffer<WordPack>(READ_PACKETS))
            {
                SetupHeader(data, READ_PACKETS);
                SetupAddressAndDirection(data, 24, true, false);
                // The write uses the same register field as a read, without bit 7; the data byte is
                // OR'ed into bits 7..0. For example, register 0x005 with value 0x12 sends 0x000512.
                data.data[2].dataVal = (ulong)(((m_RegNum & 0x3FF) << 8));
                data.data[2].dataVal |= value;

                try
                {
                    BufferMgr.WriteNoWait(data, data.Size);
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("MuxAdcAddress.vRead, " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">uint to write</param>
        protected override void vwrite(uint value)
        {
            // Wider writes keep only the low byte.
            vwrite((byte)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ushort to write</param>
        protected override void vwrite(ushort value)
        {
            vwrite((byte)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ulong to write</param>
        protected override void vwrite(ulong value)
        {
            vwrite((byte)value);
        }

        #endregion

    }
    #endregion
    #region ADF4355Address
    /// <summary>
    /// Write-only 32-bit register access; the register number goes in the low 4 bits of each word.
    /// </summary>
    [XmlType("ADF4355")]
    [SimulationType(typeof(RamAddress))]
    internal class ADF4355Address : SerialAddress
    {
        private const int READ_PACKETS = 3;
        #region Fields

        /// <summary>
        /// Stores Register number.
        /// </summary>
        protected int m_RegNum;

        #endregion

        #region Constructors

        /// <summary>
        /// ADF4355Address constructor.
        /// </summary>
        /// <param name="devIn">SpieInXmlDevice object</param>
        public ADF4355Address(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }

        #endregion
        #region Accessors

        /// <summary>
        /// Get the register number.
        /// </summary>
        [XmlProperty("register")]
        public int Register
        {
            get
            {
                return m_RegNum;
            }
            set
            {
                m_RegNum = value;
            }
        }

        /// <summary>
        /// Set access type Write Only (Read Only access is disabled due to lack of internal Read Back source).
        /// </summary>
        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.WriteOnly;
            }
        }

        #endregion
        #region Functions

        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">byte to copy result to</param>
        protected override void vread(out byte rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">uint to copy result to</param>

        protected override void vread(out uint rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">ulong to copy result to</param>
        protected override void vread(out ulong rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">ushort to copy result to</param>
        protected override void vread(out ushort rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">byte to write</param>
        protected override void vwrite(byte value)
        {
            vwrite((uint)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">uint to write</param>
        protected override void vwrite(uint value)
        {
            using (SpieDataBuffer<LongPack> data = new SpieDataBuffer<LongPack>(READ_PACKETS))
            {
                SetupHeader(data, READ_PACKETS);
                SetupAddressAndDirection(data, 32, true, false);
                
                // The register number's low 4 bits fill bits 3..0, and the value supplies bits
                // 31..4. For example, value 0x12345678 to register 6 sends 0x12345676.
                data.data[2].dataVal = (ulong)(m_RegNum & 0xF);

                // The lowest 4 bits of the value are the register address bits and are replaced
                // by the register number; the remaining bits are or'ed in.
                data.data[2].dataVal |= (value & 0xFFFFFFF0);

                try
                {
                    BufferMgr.WriteNoWait(data, data.Size);
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("ADF4355Address.vWrite, " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ushort to write</param>
        protected override void vwrite(ushort value)
        {
            vwrite((uint)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ulong to write</param>
        protected override void vwrite(ulong value)
        {
            // A ulong write keeps only the low 32 bits.
            vwrite((uint)value);
        }

        #endregion

    }
    #endregion
    #region TracAddress

    /// <summary>
    /// Write-only 32-bit SPI word with bit 31 forced on and bit 30 forced off.
    /// </summary>
    [XmlType("Trac")]
    [SimulationType(typeof(RamAddress))]
    internal class TracAddress : SerialAddress
    {
        private const int READ_PACKETS = 3;
        #region Constructors

        /// <summary>
        /// TracAddress constructor
        /// </summary>
        /// <param name="devIn">SpieInXmlDevice object</param>
        public TracAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }


        #endregion

        #region Accessors

        /// <summary>
        /// Set access type Write Only (no support for YTO backdoor read).
        /// </summary>
        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.WriteOnly;
            }
        }

        #endregion

        #region Functions

        /// <summary>
        /// Initializes address object.
        /// </summary>
        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Perform the read operation (not supported by YTO).
        /// </summary>
        /// <param name="rtrn">byte to copy result to</param>
        protected override void vread(out byte rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation (not supported by YTO).
        /// </summary>
        /// <param name="rtrn">uint to copy result to</param>
        protected override void vread(out uint rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation (not supported by YTO).
        /// </summary>
        /// <param name="rtrn">ulong to copy result to</param>
        protected override void vread(out ulong rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation (not supported by YTO).
        /// </summary>
        /// <param name="rtrn">ushort to copy result to</param>
        protected override void vread(out ushort rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">byte to write</param>
        protected override void vwrite(byte value)
        {
            vwrite((uint)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">uint to write</param>
        protected override void vwrite(uint value)
        {
            using (SpieDataBuffer<LongPack> data = new SpieDataBuffer<LongPack>(READ_PACKETS))
            {
                SetupHeader(data, READ_PACKETS);
                SetupAddressAndDirection(data, 32, true, false);
                // Bits 31 and 30 of the value are dropped and bit 31 is set; e.g. 0xFFFFFFFF is
                // sent as 0xBFFFFFFF.
                data.data[2].dataVal = 0x80000000;
                data.data[2].dataVal |= value & 0x3FFFFFFF; //Need to clear bit 31 & 30

                try
                {
                    BufferMgr.WriteNoWait(data, data.Size);
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("TracAddress.vWrite, " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ushort to write</param>
        protected override void vwrite(ushort value)
        {
            vwrite((uint)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ulong to write</param>
        protected override void vwrite(ulong value)
        {
            vwrite((uint)value);
        }

        #endregion

    }
    #endregion

    #region LTC2262Address
    /// <summary>
    /// Write-only 16-bit SPI word: bit 15 set, register number in bits 13..8, data byte OR'ed into
    /// the low bits.
    /// </summary>
    [XmlType("LTC2262")]
    [SimulationType(typeof(RamAddress))]
    internal class LTC2262Address : SerialAddress
    {
        private const int READ_PACKETS = 3;
        #region Fields

        /// <summary>
        /// Stores Register number.
        /// </summary>
        protected int m_RegNum;

        #endregion

        #region Constructors

        /// <summary>
        /// LTC2262Address constructor.
        /// </summary>
        /// <param name="devIn">SpieInXmlDevice object</param>
        public LTC2262Address(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }

        #endregion
        #region Accessors

        /// <summary>
        /// Get the register number.
        /// </summary>
        [XmlProperty("register")]
        public int Register
        {
            get
            {
                return m_RegNum;
            }
            set
            {
                m_RegNum = value;
            }
        }

        /// <summary>
        /// Set access type Write Only.
        /// </summary>
        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.WriteOnly;
            }
        }

        #endregion
        #region Functions

        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Perform the read operation (not supported, returns 0).
        /// </summary>
        /// <param name="rtrn">byte to copy result to</param>
        protected override void vread(out byte rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation (not supported, returns 0).
        /// </summary>
        /// <param name="rtrn">uint to copy result to</param>

        protected override void vread(out uint rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation (not supported, returns 0).
        /// </summary>
        /// <param name="rtrn">ulong to copy result to</param>
        protected override void vread(out ulong rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the read operation (not supported, returns 0).
        /// </summary>
        /// <param name="rtrn">ushort to copy result to</param>
        protected override void vread(out ushort rtrn)
        {
            rtrn = 0;
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ushort to write</param>
        protected override void vwrite(ushort value)
        {
            // Only the low byte of a ushort write is sent.
            vwrite((byte)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">byte to write</param>
        protected override void vwrite(byte value)
        {
            using (SpieDataBuffer<WordPack> data = new SpieDataBuffer<WordPack>(READ_PACKETS))
            {
                SetupHeader(data, READ_PACKETS);
                SetupAddressAndDirection(data, 16, true, false);
                // The register number sits above the data byte in bits 13..8; e.g.
                // register 1 with value 0xFF sends 0x81FF.
                data.data[2].dataVal = (ulong)((0x8000) | (((m_RegNum & 0x3F) << 8)));
                data.data[2].dataVal |= value;

                try
                {
                    BufferMgr.WriteNoWait(data, data.Size);
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("LTC2262Address.vWrite, " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">uint to write</param>
        protected override void vwrite(uint value)
        {
            // uint and ulong writes go through the ushort overload, so only the low 8 bits
            // survive.
            vwrite((ushort)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ulong to write</param>
        protected override void vwrite(ulong value)
        {
            vwrite((ushort)value);
        }

        #endregion

    }
    #endregion // LTC2262Address

    #region AD9208Address
    /// <summary>
    /// Reads and writes 8-bit registers through 24-bit SPI words. Register number occupies bits
    /// 18..8 (11 bits) and bit 7 is set on reads.
    /// </summary>
    [XmlType("AD9208")]
    [SimulationType(typeof(RamAddress))]
    internal class AD9208Address : SerialAddress
    {
        private const int READ_PACKETS = 3;
        #region Fields

        /// <summary>
        /// Stores Register number.
        /// </summary>
        protected int m_RegNum;

        #endregion

        #region Constructors

        /// <summary>
        /// AD9208Address constructor.
        /// </summary>
        /// <param name="devIn">SpieInXmlDevice object</param>
        public AD9208Address(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }

        #endregion
        #region Accessors

        /// <summary>
        /// Get the register number.
        /// </summary>
        [XmlProperty("register")]
        public int Register
        {
            get
            {
                return m_RegNum;
            }
            set
            {
                m_RegNum = value;
            }
        }

        /// <summary>
        /// Set access type Read Write.
        /// </summary>
        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.ReadWrite;
            }
        }

        #endregion
        #region Functions

        public override void Init()
        {
            base.Init();
        }

        protected override void vread(out byte rtrn)
        {
            ushort[] rxData = new ushort[READ_PACKETS];

            using (SpieDataBuffer<WordPack> data = new SpieDataBuffer<WordPack>(READ_PACKETS))
            {
                SetupHeader(data, READ_PACKETS);
                SetupAddressAndDirection(data, 24, true, false);
                // Read frame: bit 7 set, and the 11-bit register number shifted into bits 18..8;
                // the reply byte is taken from the third received word.
                data.data[2].dataVal = (ulong)((0x80) | (((m_RegNum & 0x7FF) << 8)));

                SetupBlockingIo();
                try
                {
                    BufferMgr.ReadWait(data, data.Size, rxData, 6, BufferIoCtrl);
                }
                catch (Exception exc)
                {
                    // A failed read is time-stamped and passed on to the caller.
                    SerialAddressBufferMgr.TimeStampRuntimeError("AD9208Address.vRead, " + exc.Message);
                }
            }

            // The third SDO packet is the data we are looking for.
            rtrn = (byte)(rxData[2] & 0xFF);
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">uint to copy result to</param>
        /// <exception cref="HardwareManagerException">Thrown if read operation fails</exception>

        protected override void vread(out uint rtrn)
        {
            byte rxByte;
            this.vread(out rxByte);
            rtrn = rxByte;
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">ulong to copy result to</param>
        /// <exception cref="HardwareManagerException">Thrown if read operation fails</exception>
        protected override void vread(out ulong rtrn)
        {
            byte rxByte;
            this.vread(out rxByte);
            rtrn = rxByte;
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">ushort to copy result to</param>
        /// <exception cref="HardwareManagerException">Thrown if read operation fails</exception>
        protected override void vread(out ushort rtrn)
        {
            byte rxByte;
            this.vread(out rxByte);
            rtrn = rxByte;
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">byte to write</param>
        protected override void vwrite(byte value)
        {
            using (SpieDataBuffer<WordPack> data = new SpieDataBuffer<WordPack>(READ_PACKETS))
            {
                SetupHeader(data, READ_PACKETS);
                SetupAddressAndDirection(data, 24, true, false);
                data.data[2].dataVal = (ulong)(((m_RegNum & 0x7FF) << 8));
                // The data byte is OR'ed into bits 7..0. For example, register 0x010 with value
                // 0x05 sends 0x001005.
                data.data[2].dataVal |= value;

                try
                {
                    BufferMgr.WriteNoWait(data, data.Size);
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("AD9208Address.vRead, " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">uint to write</param>
        protected override void vwrite(uint value)
        {
            vwrite((byte)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ushort to write</param>
        protected override void vwrite(ushort value)
        {
            vwrite((byte)value);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">ulong to write</param>
        protected override void vwrite(ulong value)
        {
            vwrite((byte)value);
        }

        #endregion

    }
    #endregion
}
