/*
 * Drives a serial register whose packet holds a register number field and a data field at bit
 * positions set in the configuration. Init takes the packet width as the higher end of the two
 * fields, builds the data mask, and places the masked register number into a packet shadow. vwrite
 * merges the masked value into that shadow and sends it without waiting. vread either returns the
 * base Shadow right after a flagged write, or sends the register number with 0x80 ORed in and
 * takes the third received element. The update overrides mask values to the data width before the
 * base class stores them.
 */
using System;
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
    [XmlType("AD9954")]
    [SimulationType(typeof(RamAddress))]
    public class AD9954Address : SerialAddress
    {
        private int m_PacketWidth;
        private ulong m_RegNum;
        /// <summary>
        /// This holds the last packet built, and vwrite and vread both edit it in place.
        /// </summary>
        private ulong m_PacketShadow;
        /// <summary>
        /// The data mask sits unshifted, with DataWidth low bits set. m_ClearMask is that mask
        /// shifted to DataStart and inverted.
        /// </summary>
        private ulong m_SetMask;
        private ulong m_ClearMask;
        private int m_Shift;
        private int m_RegShift;
        /// <summary>
        /// Set by a write when Access is zero or WriteRead. The next vread clears it and returns
        /// Shadow without reading the device.
        /// </summary>
        private bool m_Writing;

        public AD9954Address(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }

        public override AccessType DefaultAccess { get { return AccessType.WriteOnly; } }

        [XmlProperty("register")]
        public ulong Register { get { return m_RegNum; } set { m_RegNum = value; } }
        [XmlProperty("registerstart")]
        public int RegStart { get { return m_RegShift; } set { m_RegShift = value; } }
        [XmlProperty("registerwidth")]
        public int RegWidth { get; set; }
        [XmlProperty("datastart")]
        public int DataStart { get { return m_Shift; } set { m_Shift = value; } }
        [XmlProperty("datawidth")]
        public int DataWidth { get; set; }

        public override void Init()
        {
            base.Init();
            // Example: RegStart 24, RegWidth 8, DataStart 0, DataWidth 24 gives max(32, 24) = 32
            // bits.
            m_PacketWidth = FindWidth();
            m_PacketShadow = InitialValue;
            int idx = 0;
            m_SetMask = 0;
            // For example, DataWidth 24 gives 0xFFFFFF, and a width of 0 gives a zero mask.
            for (; idx < DataWidth; idx++)
            {
                m_SetMask = m_SetMask << 1 | 1;
            }
            // Example: mask 0xFFFF with DataStart 8 clears bits 8 to 23 of the shadow.
            m_ClearMask = ~(m_SetMask << m_Shift);
            idx = 0;
            uint regMask = 0;
            for (; idx < RegWidth; idx++)
            {
                regMask = (regMask << 1) | 1;
            }
            // Register is cut to RegWidth bits here. For example, 0x25 with width 5 becomes 0x05,
            // and the Register property then reads back the cut value.
            m_RegNum &= regMask;
            m_PacketShadow &= ~(ulong)(regMask << RegStart);
            ulong temp = m_RegNum << RegStart;
            m_PacketShadow |= temp;

            m_Writing = false;
        }

        protected override void vwrite(byte value)
        {
            vwrite((uint)value);
        }
        protected override void vwrite(ushort value)
        {
            vwrite((uint)value);
        }
        protected override void vwrite(uint value)
        {
            using (SpieDataBuffer<LongPack> txBuff = new SpieDataBuffer<LongPack>(3))
            {
                if ((Access == 0) || (Access == AccessType.WriteRead))
                {
                    m_Writing = true;
                }
                // The value is masked to DataWidth bits before being shifted to DataStart, so the
                // extra bits can't reach the register field.
                value &= (uint)m_SetMask;
                m_PacketShadow &= m_ClearMask;
                m_PacketShadow &= (m_RegNum & 0x7F) << m_RegShift;
                m_PacketShadow |= value << m_Shift;

                SetupAddressAndDirection(txBuff, (ushort)m_PacketWidth, true, false);
                // The 32-bit path sends only the low 32 bits of the shadow.
                txBuff.data[2].dataVal = (uint)m_PacketShadow;
                SetupHeader(txBuff, 3);
                try
                {
                    BufferMgr.WriteNoWait(txBuff, txBuff.Size);
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("AD9954Address::vwrite(u32), " + exc.Message);
                }
            }
        }

        protected override void vwrite(ulong value)
        {
            // The 64-bit path uses LongLongPack elements, so the whole 64-bit shadow goes out.
            using (SpieDataBuffer<LongLongPack> txBuff = new SpieDataBuffer<LongLongPack>(3))
            {
                if ((Access == 0) || (Access == AccessType.WriteRead))
                {
                    m_Writing = true;
                }
                value &= m_SetMask;
                m_PacketShadow &= m_ClearMask;
                m_PacketShadow &= (m_RegNum & 0x7F) << m_RegShift;
                m_PacketShadow |= value << m_Shift;

                SetupAddressAndDirection(txBuff, (ushort)m_PacketWidth, true, false);
                txBuff.data[2].dataVal = m_PacketShadow;
                SetupHeader(txBuff, 3);
                try
                {
                    BufferMgr.WriteNoWait(txBuff, txBuff.Size);
                }
                catch (Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("AD9954Address::vwrite(u64), " + exc.Message);
                }
            }
        }

        protected override void vread(out byte rtrn)
        {
            uint value32;
            vread(out value32);
            rtrn = (byte)value32;
        }
        protected override void vread(out ushort rtrn)
        {
            uint value32;
            vread(out value32);
            rtrn = (ushort)value32;
        }
        protected override void vread(out uint rtrn)
        {
            uint[] rxBuff = new uint[3];
            // Only the first read after a flagged write is answered from Shadow. Later reads go to
            // the device.
            if (m_Writing)
            {
                m_Writing = false;
                rtrn = (uint)Shadow;
            }
            else
            {
                using (SpieDataBuffer<LongPack> txBuff = new SpieDataBuffer<LongPack>(3))
                {
                    rtrn = 0;
                    SetupAddressAndDirection(txBuff, (ushort)m_PacketWidth, true, false);

                    // rtrn is zero here, so the data field ends up cleared and the register field
                    // gets 0x80 ORed in. For example, RegNum 3 at RegStart 8 puts 0x8300 in the
                    // packet.
                    rtrn = rtrn & (uint)m_SetMask;
                    m_PacketShadow &= m_ClearMask;
                    m_PacketShadow |= (m_RegNum | 0x80) << m_RegShift;
                    m_PacketShadow |= rtrn << m_Shift;
                    rtrn = (uint)m_PacketShadow;
                    txBuff.data[2].dataVal = rtrn;
                    SetupHeader(txBuff, 3);
                    SetupBlockingIo();
                    try
                    {
                        // Three 32-bit elements make 12 bytes.
                        BufferMgr.ReadWait(txBuff, txBuff.Size, rxBuff,
                                           4 * (uint)rxBuff.Length, BufferIoCtrl, -1);
                    }
                    catch (Exception exc)
                    {
                        SerialAddressBufferMgr.TimeStampRuntimeError("AD9954Address::vread, " + exc.Message);
                    }
                }
                // The reply is in element 2. If ReadWait throws, 0 is used.
                rtrn = rxBuff[2];
            }
            // Both paths extract the data field. Example: raw 0x12345678 with DataStart 8 and
            // DataWidth 16 gives 0x123456 & 0xFFFF = 0x3456.
            rtrn = rtrn >> m_Shift;
            rtrn &= (uint)m_SetMask;
        }
        protected override void vread(out ulong rtrn)
        {
            ulong[] rxBuff = new ulong[3];
            if (m_Writing)
            {
                m_Writing = false;
                rtrn = (ulong)Shadow;
            }
            else
            {
                using (SpieDataBuffer<LongLongPack> txBuff = new SpieDataBuffer<LongLongPack>(3))
                {
                    rtrn = 0;
                    SetupAddressAndDirection(txBuff, (ushort)m_PacketWidth, true, false);

                    rtrn = rtrn & (uint)m_SetMask;
                    m_PacketShadow &= m_ClearMask;
                    m_PacketShadow |= (m_RegNum | 0x80) << m_RegShift;
                    m_PacketShadow |= rtrn << m_Shift;
                    rtrn = m_PacketShadow;
                    txBuff.data[2].dataVal = rtrn;
                    SetupHeader(txBuff, 3);
                    SetupBlockingIo();
                    try
                    {
                        // Three 64-bit elements make 24 bytes.
                        BufferMgr.ReadWait(txBuff, txBuff.Size, rxBuff,
                                           8 * (uint)rxBuff.Length, BufferIoCtrl, -1);
                    }
                    catch (Exception exc)
                    {
                        SerialAddressBufferMgr.TimeStampRuntimeError("AD9954Address::vread, " + exc.Message);
                    }
                }
                rtrn = rxBuff[2];
            }
            rtrn = rtrn >> m_Shift;
            rtrn &= m_SetMask;
        }
        /// <summary>
        /// Values are masked to DataWidth bits before the base class stores them. For example,
        /// DataWidth 4 turns 0xAB into 0x0B.
        /// </summary>
        protected override void update(byte value)
        {
            base.update((byte)(value & m_SetMask));
        }
        protected override void update(ushort value)
        {
            base.update((ushort)(value & m_SetMask));
        }
        protected override void update(uint value)
        {
            base.update((uint)(value & m_SetMask));
        }
        protected override void update(ulong value)
        {
            base.update(value & m_SetMask);
        }

        /// <summary>
        /// The higher field end sets the packet width used for every transfer.
        /// </summary>
        private int FindWidth()
        {
            int regWidth = RegStart + RegWidth;
            int dataWidth = DataStart + DataWidth;
            return regWidth > dataWidth ? regWidth : dataWidth;
        }
    }
}
