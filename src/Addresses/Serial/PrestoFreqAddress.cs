/*
 * Reads and writes a 64-bit frequency setting held in four consecutive 16-bit registers, starting
 * at Register. A write sends one frame of six LongPack packets holding the four words. A read
 * builds a 17-packet frame that sends, for each register, Control, the register request, the read
 * device address and a capture packet, and then reassembles the replies. Init has to run first to
 * load the read device address from the second extra sub-address and to force Register to a
 * supported start register. Narrower overloads widen to, or truncate from, the 64-bit methods.
 */
using System;

using Device = HwMgr.Devices.HardwareDevice;
using MS8 = System.Byte;
using MS16 = System.UInt16;
using MS32 = System.UInt32;
using MS64 = System.UInt64;
using System.Xml.Serialization;

namespace HwMgr.Addresses.Serial
{
    [XmlType("SpiePrestoFreqAddress")]
    public class PrestoFreqAddress : SerialAddress
    {
        #region fields
        protected const MS8 packetWidth = 24;

        const MS16 readCommand = 1;
        const MS16 regShift = 2;
        const MS16 writePackets = 6;
        const MS16 readPackets = 17;
        const MS16 readRegBits = 8;
        const MS16 readDataBits = 17;

        const MS16 writeDataShift = 8;
        const MS16 valueShift = 16;
        /// <summary>
        /// Start registers 2 through 22 are 4 apart, so each 64-bit access covers
        /// Register..Register+3; ramLoadReg sits 8 after stepFreqReg.
        /// </summary>
        const MS16 preStartReg = 2;
        const MS16 startFreqReg = 6;
        const MS16 incrementFreqReg = 10;
        const MS16 stopFreqReg = 14;
        const MS16 postStopReg = 18;
        const MS16 stepFreqReg = 22;
        const MS16 ramLoadReg = 30;
        const MS16 valueMask = 0xffff;

        private MS16 m_ReadDevAdrs;
        #endregion

        public PrestoFreqAddress(Device devIn, System.Threading.EventWaitHandle abortHandle) : base(devIn, abortHandle)
        {
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteRead; }
        }

        #region public properties
        [XmlProperty("register")]
        public int Register
        {
            set;
            get;
        }
        protected MS16 ReadAddress
        {
            get { return m_ReadDevAdrs; }
        }
        #endregion public properties

        #region public functions
        public override void Init()
        {
            base.Init();
            if (m_ExtraSubAddresses.Count < 2)
                throw (new System.Exception("PrestoAddress.Init(): Two subaddress entries required in latch definition"));
            m_ReadDevAdrs = (MS16)m_ExtraSubAddresses[1];
            // Any unlisted value becomes postStopReg; for example, 7 becomes 18.
            if (Register != preStartReg &&
                Register != startFreqReg &&
                Register != incrementFreqReg &&
                Register != stopFreqReg &&
                Register != postStopReg &&
                Register != stepFreqReg &&
                Register != ramLoadReg)
            {
                Register = postStopReg;
            }
        }
        #endregion public functions

        #region protected functions

        protected override void vwrite(byte value)
        {
            this.vwrite((MS64)value);
        }

        protected override void vwrite(MS16 value)
        {
            this.vwrite((MS64)value);
        }

        protected override void vwrite(MS32 value)
        {
            this.vwrite((MS64)value);
        }

        protected override void vwrite(MS64 value)
        {
            using (SpieDataBuffer<LongPack> pdata = new SpieDataBuffer<LongPack>(writePackets))
            {
                this.SetupAddressAndDirection<LongPack>(pdata, 0, false, false);
                MS32 rawData;
                MS32 reg = (MS32)Register;
                // ii is pre-decremented, so indices 5, 4, 3 and 2 are filled in that order: index
                // 5 gets the low word with Register and index 2 the high word with Register+3.
                // Example: Register 6 with value 0x1234 makes index 5 = 0x123400 | 0x18 = 0x123418
                // and index 4 = 7 << 2 = 0x1C. No strobe packet follows.
                for (int ii = writePackets; ii > regShift; )
                {
                    rawData = (MS32)((value & valueMask) << writeDataShift); //two bytes to byte-steer
                    value >>= valueShift;
                    rawData |= (reg++ << regShift);
                    pdata.data[--ii].cmdVal = 0x181B;
                    if (DataOrder.LsbFirst == Order)
                        pdata.data[ii].cmdVal |= 32;
                    pdata.data[ii].dataVal = rawData;
                }

                this.SetupHeader<LongPack>(pdata, writePackets);
                try
                {
                    BufferMgr.WriteNoWait<LongPack>(pdata, pdata.Size);
                }
                catch (System.Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("PrestoFreqAddress::vwrite(u64), " + exc.Message);
                }
            }
        }
        /// <summary>
        /// Returns the low 8 bits of the 64-bit read; all four registers are still read.
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            MS64 longValue;
            this.vread(out longValue);
            rtrn = (byte)longValue;
        }

        protected override void vread(out MS16 rtrn)
        {
            MS64 longValue;
            this.vread(out longValue);
            rtrn = (MS16)longValue;
        }

        protected override void vread(out MS32 rtrn)
        {
            MS64 longValue;
            this.vread(out longValue);
            rtrn = (MS32)longValue;
        }

        protected override void vread(out MS64 rtrn)
        {
            rtrn = 0;
            MS32 reg = (MS32)Register;
            MS32[] inpack = new MS32[readPackets];
            using (SpieDataBuffer<LongPack> pdata = new SpieDataBuffer<LongPack>(readPackets))
            {
                // Index 0 is filled here with the low 16 bits of the device address; this read
                // does not call SetupAddressAndDirection.
                pdata.data[0].cmdVal = 0x080E;
                pdata.data[0].dataVal = (MS16)(m_SerialDevice.DeviceAddress);
                // The inner ii++ steps fill four packets per pass, in groups 1-4, 5-8, 9-12 and
                // 13-16, one group per register from Register to Register+3. Each request word is
                // (reg << 2) | 1.
                for (int ii = readCommand; ii < (readPackets); ii++)
                {
                    pdata.data[ii].cmdVal = 0x080D;
                    pdata.data[ii++].dataVal = Control;
                    pdata.data[ii].cmdVal = 0x081B;
                    if (DataOrder.LsbFirst == Order)
                        pdata.data[ii].cmdVal |= 32;
                    pdata.data[ii++].dataVal = (reg++ << regShift) | 1u;
                    pdata.data[ii].cmdVal = 0x080D;
                    pdata.data[ii++].dataVal = m_ReadDevAdrs;
                    pdata.data[ii].cmdVal = 0x111B;
                    if (DataOrder.LsbFirst == Order)
                        pdata.data[ii].cmdVal |= 32;
                    pdata.data[ii].dataVal = 0;
                }
                this.SetupHeader<LongPack>(pdata, readPackets);

                SetupBlockingIo();
                try
                {
                    BufferMgr.ReadWait(pdata,
                                pdata.Size,
                                inpack,
                                (MS32)(sizeof(MS32) * inpack.Length),
                                BufferIoCtrl,
                                -1);
                }
                catch (System.Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("PrestoFreqAddress::vread(u64), " + exc.Message);
                }
            }
            // Replies at 16, 12, 8 and 4 are taken from the highest register down, so Register
            // ends up in the low 16 bits; each reply is masked but not shifted. rtrn was zeroed
            // earlier, and a failed ReadWait leaves inpack zeroed, which gives 0.
            for (int ii = readPackets - 1; ii > 0; ii -= 4)
            {
                rtrn <<= valueShift;
                rtrn |= (inpack[ii] & valueMask);
            }
        }
        #endregion protected functions
    }
}
