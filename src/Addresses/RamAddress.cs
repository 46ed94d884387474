/*
 * Backs an address with an in-memory byte array of Size bytes instead of hardware. Init allocates
 * the array after base.Init has seeded the shadow. It then stores InitialValue into the array at
 * the width that matches Size. Every read and write uses the bytes from offset 0. When Size is 0
 * the array is null, so reads return 0 and writes are dropped.
 */
using HwMgr.Addresses.Pci;
using HwMgr.Devices;
using System;
using System.Text;


namespace HwMgr.Addresses
{
    public class RamAddress : Address
    {
        private byte[] m_Address;
        /// <summary>
        /// Set by either "subaddress" or "offset". Ctrl code 0 returns it, but it is never used to
        /// index the array.
        /// </summary>
        protected UInt32 m_Offset;

        public RamAddress(HardwareDevice devIn)
            : base(devIn)
        {
        }

        [XmlProperty("subaddress")]
        public UInt32 SubAddress { get { return m_Offset; } set { m_Offset = value; } }

        [XmlProperty("offset")]
        public PciOffset Offset { set { m_Offset = value.Value; } }


        public override AccessType DefaultAccess
        {
            get { return AccessType.ReadWrite; }
        }

        public override void Init()
        {
            base.Init();
            // When Size is 0, m_Address stays null. Calling Init again allocates a fresh zeroed
            // array, which discards the earlier contents.
            if (Size > 0)
            {
                m_Address = new byte[Size];
            }
            if (m_InitialValueSet)
            {
                // This calls vwrite directly and skips the Access check, so a ReadOnly RAM still
                // receives its initial value. Only sizes 1, 2, 4 and 8 store it; any other size
                // leaves the array all zeros.
                switch (Size)
                {
                    case 1: vwrite((byte)InitialValue); break;
                    case 2: vwrite((ushort)InitialValue); break;
                    case 4: vwrite((uint)InitialValue); break;
                    case 8: vwrite(InitialValue); break;
                }
            }
        }

        public override int Ctrl(int function, ref object data)
        {
            switch (function)
            {
                case 0: return (int)m_Offset;
                default: return base.Ctrl(function, ref data);
            }
        }

        /// <summary>
        /// Callers must not read a width larger than Size. BitConverter throws when the array has
        /// fewer bytes than the requested type needs.
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            rtrn = 0;
            if (m_Address != null)
            {
                rtrn = m_Address[0];
            }
        }

        protected override void vread(out ushort rtrn)
        {
            rtrn = 0;
            if (m_Address != null)
            {
                rtrn = BitConverter.ToUInt16(m_Address, 0);
            }
        }

        protected override void vread(out uint rtrn)
        {
            rtrn = 0;
            if (m_Address != null)
            {
                rtrn = BitConverter.ToUInt32(m_Address, 0);
            }
        }

        protected override void vread(out ulong rtrn)
        {
            rtrn = 0;
            if (m_Address != null)
            {
                rtrn = BitConverter.ToUInt64(m_Address, 0);
            }
        }

        protected override void vwrite(byte value)
        {
            if (m_Address != null)
            {
                m_Address[0] = value;
            }
        }

        /// <summary>
        /// Buffer.BlockCopy likewise throws if Size is smaller than the written width.
        /// </summary>
        protected override void vwrite(ushort value)
        {
            if (m_Address != null)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Address, 0, 2);
            }
        }

        protected override void vwrite(uint value)
        {
            if (m_Address != null)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Address, 0, 4);
            }
        }

        protected override void vwrite(ulong value)
        {
            if (m_Address != null)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_Address, 0, 8);
            }
        }
    }
}
