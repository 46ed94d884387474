/*
 * Builds command words for a serial device with two registers and moves single byte values to and
 * from it through the buffer manager. AD5232Info turns a register number and an EE flag into fixed
 * read and write command words plus delay values. AD5232RegAddress creates one in Init, so Init
 * has to run before any vwrite or vread. A write sends the write command ORed with the byte, then
 * a NOP word, and does not wait. A read puts delay words between the read command and a trailing
 * NOP and takes the result from the last word received. AD5232RegAddressP1 instead sends the
 * command, busy-waits, and then clocks out the NOP.
 */
using System;
using System.Threading;
using Agilent.Physics.Timing;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
    public class AD5232Info
    {
        //AD5232 AD CMD
        private const int MaxByteLength = 1;
        /// <summary>
        /// The register bit goes to bit 8. Only bit 0 of the register number is kept, so registers
        /// 1 and 3 give the same command.
        /// </summary>
        private const int AdrsBitShift = 8;
        private const int NopCmdVal = 0x00;
        private const int AdrsBits = 1;
        /// <summary>
        /// The command values use the top nibble. EE and non-EE forms differ only there, and the
        /// register bit and the data byte fill the lower bits.
        /// </summary>
        private const int EeWriteCmdVal = 0x3000;
        private const int EeReadCmdVal = 0x9000;
        private const int ReadCmdVal = 0xA000;
        private const int WriteCmdVal = 0xB000;

        private int m_Register;
        private ushort m_ReadCmd;
        private ushort m_WriteCmd;

        protected bool m_isEeAddress;

        private double m_ReadDelay;
        private double m_WriteDelay;

        public AD5232Info(int registerIn, bool eeAdrs)
        {
            m_Register = registerIn;
            m_isEeAddress = eeAdrs;
            // Example: register 1, not EE gives (1 << 8) | 0xA000 = 0xA100. Register 0, EE gives
            // 0x9000.
            m_ReadCmd = (ushort)(((m_Register & 0x0001) << AdrsBitShift) | (m_isEeAddress ? EeReadCmdVal : ReadCmdVal));
            m_WriteCmd = (ushort)(((m_Register & 0x0001) << AdrsBitShift) | (m_isEeAddress ? EeWriteCmdVal : WriteCmdVal));
            m_ReadDelay = 0.0013;  // Based on measurements (15 us was too short)
            // Only EE writes get a nonzero write delay. Non-EE writes have none.
            m_WriteDelay = m_isEeAddress ? 0.1 : 0.0;
        }

        public ushort ReadCmd
        {
            get { return m_ReadCmd; }
        }

        public ushort WriteCmd
        {
            get { return m_WriteCmd; }
        }

        public ushort NopCmd
        {
            get { return NopCmdVal; }
        }

        public double ReadDelay
        {
            get { return m_ReadDelay; }
        }
        public double WriteDelay
        {
            get { return m_WriteDelay; }
        }
        public int MaxByteAdrs
        {
            get { return 0; }
        }
    }

    [XmlType("AD5232Reg")]
    [SimulationType(typeof(RamAddress))]
    public class AD5232RegAddress : SerialAddress
    {
        protected AD5232Info m_AdInfo;
        /// <summary>
        /// A write frame has four words. This code fills index 2 with the command and index 3 with
        /// the NOP, after SetupHeader and SetupAddressAndDirection.
        /// </summary>
        private const int NumDataWords = 4;

        public AD5232RegAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }

        /// <summary>
        /// The size is fixed at one, and anything assigned to it is discarded.
        /// </summary>
        public override uint Size
        {
            get { return 1; }
            set { }
        }

        public override AccessType DefaultAccess { get { return AccessType.ReadWrite; } }

        [XmlProperty("register")]
        public int Register { get; set; }

        public override void Init()
        {
            base.Init();
            // The EE flag is always false here, so this class uses the non-EE commands and a zero
            // write delay. Register must already be set when Init runs.
            m_AdInfo = new AD5232Info(Register, false);
        }

        protected override void vwrite(byte value)
        {
            using (SpieDataBuffer<WordPack> txBuff = new SpieDataBuffer<WordPack>(NumDataWords))
            {
                SetupHeader(txBuff, NumDataWords);
                SetupAddressAndDirection(txBuff, 16, false, false);
                // The byte fills the low eight bits, below the register bit. Example: register 1,
                // value 0x80 gives 0xB000 | 0x100 | 0x80 = 0xB180.
                txBuff.data[2].dataVal = (ushort)(m_AdInfo.WriteCmd  | value);

                txBuff.data[3].cmdVal = 0x101B;
                txBuff.data[3].dataVal = m_AdInfo.NopCmd;

                // Failures are logged with a time stamp and not rethrown, so callers see no error.
                try
                {
                    BufferMgr.WriteNoWait(txBuff, txBuff.Size);
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("AD5232RegAddress.vwrite, " + exc.Message);
                }
            }
        }

        protected override void vwrite(ushort value)
        {
            // Wider values are cut to their low byte. For example, 0x1234 sends 0x34.
            vwrite((byte)value);
        }
        protected override void vwrite(uint value)
        {
            vwrite((byte)value);
        }
        protected override void vwrite(ulong value)
        {
            vwrite((byte)value);
        }

        protected override void vread(out byte rtrn)
        { 
            // SBusDelayCount turns ReadDelay into a count at DevSpeed. The count is then split
            // into a high and a low 16-bit half.
            int delay = (int)SBusDelayCount(m_AdInfo.ReadDelay, DevSpeed);
            ushort delayHigh = (ushort)((uint)delay >> 16);
            ushort delayLow = (ushort)delay;

            // Each unit of delayHigh adds one 0xFFFF delay word, and a nonzero delayLow adds one
            // more. Example: a count of 0x12345 gives 4 + 1 + 1 = 6 words. They are command at 2,
            // 0xFFFF at 3, 0x2345 at 4 and NOP at 5. A count of 0 keeps four words.
            int numDataWords = NumDataWords + delayHigh;
            if (delayLow != 0)
            {
                numDataWords += 1;
            }
            ushort[] rxBuff = new ushort[numDataWords];

            using (SpieDataBuffer<WordPack> txBuff = new SpieDataBuffer<WordPack>(numDataWords))
            {
                SetupHeader(txBuff, numDataWords);
                SetupAddressAndDirection(txBuff, 16, false, false);
                int idx = 2;
                txBuff.data[idx].dataVal = m_AdInfo.ReadCmd;
                for (int count = 0; count < delayHigh; count++)
                {
                    ++idx;
                    txBuff.data[idx].cmdVal = 0x104F;
                    txBuff.data[idx].dataVal = 0xFFFF;
                }
                if (delayLow != 0)
                {
                    ++idx;
                    txBuff.data[idx].cmdVal = 0x104F;
                    txBuff.data[idx].dataVal = delayLow;
                }

                ++idx;
                txBuff.data[idx].cmdVal = 0x101B;
                txBuff.data[idx].dataVal = m_AdInfo.NopCmd;
                SetupBlockingIo();
                try
                {
                    // The byte count is words times two, because the receive buffer holds 16-bit
                    // words.
                    BufferMgr.ReadWait(txBuff, txBuff.Size, rxBuff,
                                       (uint)numDataWords * 2, BufferIoCtrl, -1);
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("AD5232RegAddress.vread, " + exc.Message);
                }
            }
            // The low byte of the last word, which lines up with the NOP slot, is the register
            // value. If ReadWait throws, the buffer is still zero and 0 is returned.
            rtrn = (byte)rxBuff[numDataWords-1];
        }

        protected override void vread(out ushort rtrn)
        {
            byte temp = 0;
            vread(out temp);
            // The byte is widened with no sign extension.
            rtrn = temp;
        }
        protected override void vread(out uint rtrn)
        {
            byte temp = 0;
            vread(out temp);
            rtrn = temp;
        }
        protected override void vread(out ulong rtrn)
        {
            byte temp = 0;
            vread(out temp);
            rtrn = temp;
        }
    }

    /// <summary>
    /// Reads use a three-word frame with no delay words. The wait happens on the host between two
    /// transfers.
    /// </summary>
    public abstract class AD5232RegAddressP1 : AD5232RegAddress
    {
        private const int NumReadWords = 3;

        public AD5232RegAddressP1(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }

        protected override void vread(out byte rtrn)
        {
            DelayTimer delayTimer = new DelayTimer();
            ushort[] rxBuffer = new ushort[NumReadWords];

            //setup transmit buffer
            using (SpieDataBuffer<WordPack> txBuff = new SpieDataBuffer<WordPack>(NumReadWords))
            {
                SetupHeader(txBuff, NumReadWords);
                SetupAddressAndDirection(txBuff, 16, false, false);
                txBuff.data[2].dataVal = m_AdInfo.ReadCmd;
                try
                {
                    BufferMgr.WriteNoWait(txBuff, txBuff.Size);   //send command
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("AD5232RegAddressP1::vread, " + exc.Message);
                }

                // The same buffer is reused with the command slot changed to NOP, so the second
                // transfer only clocks the data back.
                txBuff.data[2].dataVal = m_AdInfo.NopCmd;   //end data is nop

                //Fetch data from AD - //allow delay for AD to get register data, tell we are ready for register data
                delayTimer.SetDelay(m_AdInfo.ReadDelay);
                // This spin keeps the thread busy for the whole ReadDelay.
                do { } while (!delayTimer.DelayDone());

                //retrieve the register data from the AD with SBUS_READ_WAIT
                SetupBlockingIo();
                try
                {
                    BufferMgr.ReadWait(txBuff, txBuff.Size, rxBuffer,
                                    5 + 1, BufferIoCtrl, -1); //5 because it does (1 pack read + 1 nop writebit)
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("AD5232RegAddressP1::vread, " + exc.Message);
                }
            }
            // The register value is the low byte of received word index 2.
            rtrn = (byte)rxBuffer[2];
        }
    }
}
