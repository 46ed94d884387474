/*
 * Accesses one register, 0..63, of a serial device. A write sends a 3-packet frame holding the
 * register bits and a 16-bit value. A read sends the register request, then a second device
 * address, and returns the reply word. Init has to run first: it loads that read device address
 * from the second extra sub-address and builds packetShadow, the register bits that both write and
 * read reuse. Every other overload routes through the 16-bit write or read.
 */
using System;
using System.Linq;
using Device = HwMgr.Devices.HardwareDevice;
using MS8 = System.Byte;
using MS16 = System.UInt16;
using MS32 = System.UInt32;
using MS64 = System.UInt64;
using System.Xml.Serialization;

namespace HwMgr.Addresses.Serial
{
    [XmlType("SpiePrestoAddress")]
    public class PrestoAddress : SerialAddress
    {
        #region fields
        protected const MS8 packetWidth = 24;

        const MS16 readCommand = 1;
        const MS16 readDataShift = 1;
        const MS16 regShift = 2;
        const MS16 writePackets = 3;
        const MS16 readPackets = 5;
        const MS16 writeDataShift = 8;
        const MS16 readRegBits = 8;
        const MS16 readDataBits = 17;

        /// <summary>
        /// Register is limited to 6 bits, so Register &lt;&lt; regShift always fits inside
        /// clearMask (252, bits 2..7).
        /// </summary>
        const MS16 maxRegValue = 63;
        const MS16 clearMask = 252;

        private MS16 m_ReadDevAdrs;
        UInt32 packetShadow = 0;
        #endregion

        public PrestoAddress(Device devIn, System.Threading.EventWaitHandle abortHandle) : base(devIn,abortHandle)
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
            // Throws when fewer than two extra sub-addresses are configured; only element [1] is
            // used.
            if (m_ExtraSubAddresses.Count < 2)
                throw (new System.Exception("PrestoAddress.Init(): Two subaddress entries required in latch definition"));
            m_ReadDevAdrs = (MS16)m_ExtraSubAddresses[1];
            // Out-of-range values are masked rather than rejected: 70 becomes 6 and -1 becomes 63.
            if (Register < 0 || Register > maxRegValue)
                Register &= maxRegValue;
            // packetShadow is computed only here, so changing Register later does not affect
            // packets until Init runs again. Example: Register 5 gives 5 << 2 = 0x14.
            packetShadow = (MS32)((Register << regShift) & clearMask);
        }
        #endregion public functions

        #region protected functions

        protected override void vwrite(byte value)
        {
            this.vwrite((MS16)value);
        }

        protected override void vwrite(MS16 value)
        {
            using (SpieDataBuffer<LongPack> pdata = new SpieDataBuffer<LongPack>(writePackets))
            {
                this.SetupAddressAndDirection<LongPack>(pdata, packetWidth, true, false);
                // The value goes to bit 8 and up, beside the register bits: Register 5 with value
                // 0xAB sends 0x14 | 0xAB00 = 0xAB14.
                pdata.data[regShift].dataVal = packetShadow | (MS32)(value << writeDataShift);
                this.SetupHeader<LongPack>(pdata, writePackets);             // trigger and strobe
                try
                {
                    BufferMgr.WriteNoWait<LongPack>(pdata, pdata.Size);
                }
                catch (System.Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("PrestoAddress::vwrite(u16), " + exc.Message);
                }
            }
        }

        protected override void vwrite(MS32 value)
        {
            // Wider writes keep only the low 16 bits.
            this.vwrite((MS16)value);
        }

        protected override void vwrite(MS64 value)
        {
            this.vwrite((MS16)value);
        }

        protected override void vread(out byte rtrn)
        {
            MS16 wordValue;
            this.vread(out wordValue);
            rtrn = (byte)wordValue;
        }

        protected override void vread(out MS16 rtrn)
        {
            MS32[] inpack = new MS32[readPackets];
            using (SpieDataBuffer<LongPack> pdata = new SpieDataBuffer<LongPack>(readPackets))
            {
                // Read frame of 5 packets: index 2 requests the register with readDataShift (1) in
                // the low bit, index 3 sends m_ReadDevAdrs and index 4 returns the data. Width 8
                // is passed here, where writes pass packetWidth.
                this.SetupAddressAndDirection<LongPack>(pdata, 8, true, false);
                pdata.data[regShift].dataVal = packetShadow | readDataShift;
                pdata.data[regShift + readCommand].cmdVal = 0x080D;
                pdata.data[regShift + readCommand].dataVal = m_ReadDevAdrs;
                pdata.data[readPackets - 1].cmdVal = 0x111B;
                if (DataOrder.LsbFirst == Order)
                    pdata.data[readPackets - 1].cmdVal |= 32;
                pdata.data[readPackets - 1].dataVal = 0;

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
                    SerialAddressBufferMgr.TimeStampRuntimeError("PrestoAddress::vread(u16), " + exc.Message);
                }
            }
            // Keeps the low 16 bits of the last reply word; if ReadWait threw, inpack is still
            // zero and so is the result.
            rtrn = (MS16)inpack[readPackets - 1];
        }

        protected override void vread(out MS32 rtrn)
        {
            MS16 wordValue;
            this.vread(out wordValue);
            rtrn = wordValue;
        }

        protected override void vread(out MS64 rtrn)
        {
            MS16 wordValue;
            this.vread(out wordValue);
            rtrn = wordValue;
        }
        #endregion protected functions
    }
}
