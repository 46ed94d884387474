/*
 * Writes a configurable data field within one serial packet and keeps the rest of the packet in a
 * cached shadow word. The configuration puts a fixed register number at RegisterStart across
 * RegisterWidth bits and the data at DataStart across DataWidth bits. Init turns these into masks
 * and seeds m_PacketShadow from InitialValue, so it has to run before any access. Each write
 * merges new data into the shadow and sends the whole word in a 3-packet frame, while reads send a
 * shadow word and extract the data field from the reply. The update overloads clip values to the
 * data width before the base class sees them.
 */
using System;
using HwMgr.Devices;
using MS16 = System.UInt16;
using MS32 = System.UInt32;
using MS64 = System.UInt64;
using Primative = System.UInt32;
using System.Xml.Serialization;

namespace HwMgr.Addresses.Serial
{
    [XmlType("RegSb2")]
    class RegSb2Address : SerialAddress
    {
        #region fields
        private int m_Register = 0;
        private int m_RegisterStart = 0;
        private int m_RegisterWidth = 0;
        private int m_DataStart = 0;
        private int m_DataWidth = 0;
        /// <summary>
        /// DataWidth low bits set; m_ClearMask is the complement of this mask moved up by m_Shift.
        /// </summary>
        private Primative m_SetMask = 0;
        private Primative m_ClearMask = 0;
        private int m_Shift = 0;
        /// <summary>
        /// Shared by reads and writes, so bits outside the data field persist from one call to the
        /// next.
        /// </summary>
        private Primative m_PacketShadow=0;
        private int m_PacketWidth;
        #endregion

        public RegSb2Address(HardwareDevice hdwIn, System.Threading.EventWaitHandle abortHandle)
                        : base(hdwIn, abortHandle)
        {
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        #region public functions
        public override void Init()
        {
            base.Init();

            m_Shift = m_DataStart;
            m_PacketShadow = (UInt32)InitialValue;
            m_PacketWidth = Width;
            int ii = 0;
            // Builds DataWidth one-bits: DataWidth 8 gives 0xFF, 32 or more gives all ones, and 0
            // gives 0, in which case writes leave the shadow unchanged.
            for (m_SetMask = 0; ii < m_DataWidth; ii++)
            {
                m_SetMask <<= 1;
                m_SetMask |= 1;
            }
            // Example: m_SetMask 0xFF with DataStart 4 gives ~0xFF0 = 0xFFFFF00F.
            m_ClearMask = ~(m_SetMask << m_Shift);

            ii = 0;
            Primative temp = 0;
            for (; ii < m_RegisterWidth; ii++)
            {
                temp <<= 1;
                temp |= 1;
            }
            // Register is clipped to RegisterWidth bits and stored back, so the Register getter
            // returns the clipped value after Init. Example: RegisterStart 8, RegisterWidth 4 and
            // Register 0x15 place 5 in bits 8..11.
            m_Register &= (int)temp;
            m_PacketShadow &= ~(temp << m_RegisterStart);
            m_PacketShadow |= (UInt32)(m_Register << m_RegisterStart);
        }
        #endregion public functions

        #region public properties
        [XmlProperty("register")]
        public int Register
        {
            set { m_Register = value; }
            get { return m_Register; }
        }

        [XmlProperty("registerstart")]
        public int RegisterStart
        {
            set { m_RegisterStart = value; }
            get { return m_RegisterStart; }
        }

        [XmlProperty("registerwidth")]
        public int RegisterWidth
        {
            set { m_RegisterWidth = value; }
            get { return m_RegisterWidth; }
        }

        [XmlProperty("datastart")]
        public int DataStart
        {
            set { m_DataStart = value; }
            get { return m_DataStart; }
        }

        [XmlProperty("datawidth")]
        public int DataWidth
        {
            set { m_DataWidth = value; }
            get { return m_DataWidth; }
        }

        /// <summary>
        /// The higher end of the two fields: a register at 8 of width 4 ends at 12 and data at 0 of
        /// width 8 ends at 8, so Width is 12.
        /// </summary>
        public int Width
        {
            get
            {
                if (m_RegisterStart + m_RegisterWidth > m_DataStart + m_DataWidth)
                    return (m_RegisterStart + m_RegisterWidth);
                return (m_DataStart + m_DataWidth);
            }
        }
        #endregion

        #region protected functions
        protected override void vread(out byte rtrn)
        {
            MS32 uintValue;
            this.vread(out uintValue);
            rtrn = (byte)uintValue;
        }

        protected override void vread(out MS32 rtrn)
        {
            MS32[] inpack = new MS32[3];

            using (SpieDataBuffer<LongPack> pdata = new SpieDataBuffer<LongPack>(3))
            {
                this.SetupAddressAndDirection<LongPack>(pdata, (MS16)m_PacketWidth, true, false);
                // Readable access sends the cached packet shadow. Otherwise the data field is zeroed
                // in m_PacketShadow itself, which also changes what later writes send.
                if (Access == AccessType.ReadOnly || Access == AccessType.WriteRead) // return current value
                    rtrn = m_PacketShadow;
                else
                {
                    rtrn = 0;
                    m_PacketShadow &= m_ClearMask;
                    m_PacketShadow |= (rtrn << m_Shift);
                    rtrn = m_PacketShadow;
                }
                // Index 2 carries the word sent along with the read request.
                pdata.data[2].dataVal = rtrn;
                this.SetupHeader<LongPack>(pdata, 3);
                SetupBlockingIo();
                try
                {
                    BufferMgr.ReadWait(pdata, pdata.Size, inpack, (MS32)(sizeof(UInt32) * inpack.Length), BufferIoCtrl, -1);
                }
                catch (System.Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("RegSb2Address.vRead, " + exc.Message);
                }
            }

            rtrn = inpack[2];
            // Example: m_Shift 4, m_SetMask 0xFF and a reply of 0xA5B give 0xA5. A failed ReadWait
            // leaves inpack zeroed, so the result is 0.
            rtrn = (rtrn >> m_Shift) & m_SetMask;
        }
        protected override void vread(out MS64 rtrn)
        {
            MS32 uintValue;
            this.vread(out uintValue);
            rtrn = uintValue;
        }

        protected override void vread(out MS16 rtrn)
        {
            MS32 uintValue;
            this.vread(out uintValue);
            rtrn = (MS16)uintValue;
        }

        protected override void vwrite(byte value)
        {
            this.vwrite((UInt32)value);
        }

        protected override void vwrite(UInt32 value)
        {
            using (SpieDataBuffer<LongPack> pdata = new SpieDataBuffer<LongPack>(3))
            {
                // Bits above DataWidth are dropped, so 0x1FF with m_SetMask 0xFF stores 0xFF. The
                // shadow is updated before sending, so it changes even if the send then fails.
                value &= m_SetMask;
                m_PacketShadow &= m_ClearMask;
                m_PacketShadow |= value << m_Shift;

                this.SetupAddressAndDirection<LongPack>(pdata, (MS16)m_PacketWidth, true, false);

                pdata.data[2].dataVal = m_PacketShadow;
                this.SetupHeader<LongPack>(pdata, 3);
                try
                {
                    // Sent without SetupBlockingIo and without waiting; failures are only logged.
                    BufferMgr.WriteNoWait<LongPack>(pdata, pdata.Size);
                }
                catch (System.Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("RegSb2Address.vWrite, " + exc.Message);
                }
            }
        }
        protected override void vwrite(UInt64 value)
        {
            this.vwrite((UInt32)value);
        }

        protected override void vwrite(MS16 value)
        {
            this.vwrite((Primative)value);
        }
        /// <summary>
        /// Each update overload masks with the unshifted m_SetMask, so the value passed on is the
        /// data field's own bits, not its position in the packet.
        /// </summary>
        protected override void update(byte value)
        {
            base.update((byte)(value & m_SetMask));
        }

        protected override void update(MS16 value)
        {
            base.update((MS16)(value & m_SetMask));
        }

        protected override void update(MS32 value)
        {
            base.update(value & m_SetMask);
        }

        protected override void update(MS64 value)
        {
            base.update(value & m_SetMask);
        }
        #endregion
    }
}
