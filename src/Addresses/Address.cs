/*
 * Models one hardware register whose values travel through width-specific read, write and echo
 * methods. Public methods check Access first, then hand off to protected vread/vwrite/vecho/vinfo
 * overrides in subclasses. A Shadow records the last value written. Reads on a WriteOnly address,
 * or on a WriteRead address when maskedWrite is true, are answered from that shadow and skip the
 * hardware. Init must run after configuration has set the properties, so that a configured
 * InitialValue can seed the shadow.
 */
using HwMgr.Addresses.Pci;
using HwMgr.Devices;
using System;
using System.Collections.Generic;
using HwMgr.Latches;

namespace HwMgr.Addresses
{
    /// <summary>
    /// Subclasses must implement DefaultAccess and the four integer vread and vwrite overloads. The
    /// float/double, echo and info hooks have defaults that either throw or do nothing.
    /// </summary>
    public abstract class Address : IAddress
    {
        protected String m_AddressTypeString;
        /// <summary>
        /// Becomes true only when the InitialValue setter runs. This lets AddressInit tell a
        /// configured value of 0 apart from no configured value.
        /// </summary>
        protected bool m_InitialValueSet;
        protected bool m_UsesFloatingPointNumbers;
        private HardwareDevice m_device;
        private uint m_Size;
        private AccessType m_Access;
        /// <summary>
        /// Holds the value last stored by write, WriteReal or echoWrite, or seeded by Init. Reads
        /// fall back to it when hardware cannot be read.
        /// </summary>
        private Shadow m_Shadow;
        private ulong m_InitialValue;

        public abstract AccessType DefaultAccess { get; }

        public Address(HardwareDevice deviceIn)
        {
            m_device = deviceIn;
            // DefaultAccess is virtual and is called here, so a subclass override runs before that
            // subclass's constructor body. An override must therefore return a constant and must
            // not depend on fields the subclass constructor sets.
            m_Access = DefaultAccess;
            m_InitialValueSet = false;
            m_Shadow = new Shadow();
            m_UsesFloatingPointNumbers = false;
        }

        /// <summary>
        /// The XmlProperty tags give the configuration attribute name that each property is loaded
        /// from.
        /// </summary>
        [XmlProperty("size")]
        public virtual uint Size { get { return m_Size; } set { m_Size = value; } }

        [XmlProperty("access")]
        public virtual AccessType Access { get { return m_Access; } set { m_Access = value; } }

        [XmlProperty("value")]
        public virtual ulong InitialValue
        {
            get { return m_InitialValue; }
            set
            {
                m_InitialValue = value;
                // Any assignment marks the value as configured, even an assignment of zero.
                m_InitialValueSet = true;
            }
        }

        /// <summary>
        /// Comes from the owning device. For a SerialDevice this is the suffix built when its
        /// SubAddress is set.
        /// </summary>
        public string ExtensionString { get { return m_device.ExtensionString; } }

        public bool UseFloatingPointValues { get { return m_UsesFloatingPointNumbers; } }

        protected Shadow Shadow { get { return m_Shadow; } }

        /// <summary>
        /// Overrides such as RamAddress call this first, so the shadow is seeded before they do
        /// their own setup.
        /// </summary>
        public virtual void Init()
        {
            AddressInit();
        }

        /// <summary>
        /// With no configured value, the shadow is left untouched at its default of 0.
        /// </summary>
        protected virtual void AddressInit()
        {
            if (m_InitialValueSet)
            {
                m_Shadow.u64 = m_InitialValue;
            }
        }

        public virtual void SetAddressTypeString(String type)
        {
            m_AddressTypeString = type;
        }

        /// <summary>
        /// The base implementation returns the function code unchanged. Subclasses handle their own
        /// codes (code 0 returns the register or offset) and pass every other code down to here.
        /// </summary>
        public virtual int Ctrl(int function, ref object data)
        {
            return function;
        }

        /// <summary>
        /// A write to a ReadOnly address is silently dropped and raises no error. The hardware
        /// write comes before the shadow update, so if vwrite throws, the shadow keeps its old
        /// value. A narrow write changes only the low bits of the shadow: writing 0xAA over
        /// 0x1122334455667788 leaves 0x11223344556677AA.
        /// </summary>
        public void write(byte value)
        {
            if (this.Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.u8 = value;
            }
        }

        public void write(ushort value)
        {
            if (this.Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.u16 = value;
            }
        }

        public void write(uint value)
        {
            if (this.Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.u32 = value;
            }
        }

        public void write(UInt64 value)
        {
            if (this.Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.u64 = value;
            }
        }

        /// <summary>
        /// The base vwrite(float) throws unless a subclass overrides it. In that case the shadow is
        /// not updated. A float occupies only the low 32 bits of the shadow.
        /// </summary>
        public void WriteReal(float value)
        {
            if (this.Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.RealFloat = value;
            }
        }

        public void WriteReal(Double value)
        {
            if (this.Access != AccessType.ReadOnly)
            {
                vwrite(value);
                m_Shadow.RealDouble = value;
            }
        }

        /// <summary>
        /// The shadow is used only for WriteOnly access, or for WriteRead access when the caller
        /// passes maskedWrite true. ReadOnly, ReadWrite and a WriteRead read without maskedWrite
        /// all go to vread.
        /// </summary>
        public void read(out byte rtrn, bool maskedWrite = false)
        {
            if ((this.Access == AccessType.WriteOnly) || ((this.Access == AccessType.WriteRead) && (maskedWrite == true)))
            {
                rtrn = m_Shadow.u8;
            }
            else
            {
                vread(out rtrn);
            }
        }

        public void read(out ushort rtrn, bool maskedWrite = false)
        {
            if ((this.Access == AccessType.WriteOnly) || ((this.Access == AccessType.WriteRead) && (maskedWrite == true)))
            {
                rtrn = m_Shadow.u16;
            }
            else
            {
                vread(out rtrn);
            }
        }

        public void read(out uint rtrn, bool maskedWrite = false)
        {
            if ((this.Access == AccessType.WriteOnly) || ((this.Access == AccessType.WriteRead) && (maskedWrite == true)))
            {
                rtrn = m_Shadow.u32;
            }
            else
            {
                vread(out rtrn);
            }
        }

        public void read(out UInt64 rtrn, bool maskedWrite = false)
        {
            if ((this.Access == AccessType.WriteOnly) || ((this.Access == AccessType.WriteRead) && (maskedWrite == true)))
            {
                rtrn = m_Shadow.u64;
            }
            else
            {
                vread(out rtrn);
            }
        }

        /// <summary>
        /// When served from the shadow, the low 32 bits are reinterpreted as a float without
        /// calling vread. So even an address with no float support returns a value in this case.
        /// </summary>
        public void ReadReal(out float rtrn, bool maskedWrite = false)
        {
            if ((this.Access == AccessType.WriteOnly) || ((this.Access == AccessType.WriteRead) && (maskedWrite == true)))
            {
                rtrn = m_Shadow.RealFloat;
            }
            else
            {
                vread(out rtrn);
            }
        }

        public void ReadReal(out Double rtrn, bool maskedWrite = false)
        {
            if ((this.Access == AccessType.WriteOnly) || ((this.Access == AccessType.WriteRead) && (maskedWrite == true)))
            {
                rtrn = m_Shadow.RealDouble;
            }
            else
            {
                vread(out rtrn);
            }
        }

        /// <summary>
        /// vecho returns a packet count and may add packets to stream; the base version adds none
        /// and returns 0. The shadow is updated through the overridable update method rather than
        /// directly. A ReadOnly address returns 0 and leaves both stream and shadow untouched.
        /// </summary>
        public int echoWrite(byte value, int pause, List<DataPacket> stream)
        {
            int cnt = 0;
            if (AccessType.ReadOnly != this.Access)
            {
                cnt = vecho(value, pause, stream);
                update(value);
            }
            return cnt;
        }

        public int echoWrite(UInt16 value, int pause, List<DataPacket> stream)
        {
            int cnt = 0;
            if (AccessType.ReadOnly != this.Access)
            {
                cnt = vecho(value, pause, stream);
                update(value);
            }
            return cnt;
        }

        public int echoWrite(UInt32 value, int pause, List<DataPacket> stream)
        {
            int cnt = 0;
            if (AccessType.ReadOnly != this.Access)
            {
                cnt = vecho(value, pause, stream);
                update(value);
            }
            return cnt;
        }

        public int echoWrite(UInt64 value, int pause, List<DataPacket> stream)
        {
            int cnt = 0;
            if (AccessType.ReadOnly != this.Access)
            {
                cnt = vecho(value, pause, stream);
                update(value);
            }
            return cnt;
        }

        /// <summary>
        /// Unlike echoWrite, this never changes the shadow. bitWidth stays 0 for ReadOnly addresses
        /// and for subclasses that keep the default vinfo.
        /// </summary>
        public int echoInfo(byte value, int pause, out uint bitWidth)
        {
            bitWidth = 0;
            int cnt = 0;
            if (AccessType.ReadOnly != this.Access)
            {
                cnt = vinfo(value, pause, out bitWidth);
            }
            return cnt;
        }

        public int echoInfo(UInt16 value, int pause, out uint bitWidth)
        {
            bitWidth = 0;
            int cnt = 0;
            if (AccessType.ReadOnly != this.Access)
            {
                cnt = vinfo(value, pause, out bitWidth);
            }
            return cnt;
        }

        public int echoInfo(UInt32 value, int pause, out uint bitWidth)
        {
            bitWidth = 0;
            int cnt = 0;
            if (AccessType.ReadOnly != this.Access)
            {
                cnt = vinfo(value, pause, out bitWidth);
            }
            return cnt;
        }

        public int echoInfo(UInt64 value, int pause, out uint bitWidth)
        {
            bitWidth = 0;
            int cnt = 0;
            if (AccessType.ReadOnly != this.Access)
            {
                cnt = vinfo(value, pause, out bitWidth);
            }
            return cnt;
        }

        protected abstract void vread(out byte rtrn);

        protected abstract void vread(out ushort rtrn);

        protected abstract void vread(out uint rtrn);

        protected abstract void vread(out UInt64 rtrn);

        /// <summary>
        /// The float and double hooks throw HardwareManagerException by default, so ReadReal and
        /// WriteReal fail unless a subclass supports them. The exception is a ReadReal served from
        /// the shadow.
        /// </summary>
        protected virtual void vread(out float rtrn)
        {
            throw new HardwareManagerException("Address.vread(out float) not supported for address");
        }

        protected virtual void vread(out Double rtrn)
        {
            throw new HardwareManagerException("Address.vread(out double) not supported for address");
        }

        protected abstract void vwrite(byte value);

        protected abstract void vwrite(ushort value);

        protected abstract void vwrite(uint value);

        protected abstract void vwrite(UInt64 value);

        protected virtual void vwrite(float value)
        {
            throw new HardwareManagerException("Address.vwrite(float) not supported for address");
        }

        protected virtual void vwrite(Double value)
        {
            throw new HardwareManagerException("Address.vwrite(float) not supported for address");
        }

        /// <summary>
        /// The update hooks are called only by echoWrite. By default they store the value in the
        /// shadow with the same narrow-width masking that write uses.
        /// </summary>
        protected virtual void update(byte value)
        {
            m_Shadow.u8 = value;
        }

        protected virtual void update(ushort value)
        {
            m_Shadow.u16 = value;
        }

        protected virtual void update(uint value)
        {
            m_Shadow.u32 = value;
        }

        protected virtual void update(UInt64 value)
        {
            m_Shadow.u64 = value;
        }

        /// <summary>
        /// The default echo adds nothing to the stream and reports 0 packets.
        /// </summary>
        protected virtual int vecho(byte value, int pause, List<DataPacket> stream)
        {
            return 0;
        }

        protected virtual int vecho(ushort value, int pause, List<DataPacket> stream)
        {
            return 0;
        }

        protected virtual int vecho(uint value, int pause, List<DataPacket> stream)
        {
            return 0;
        }

        protected virtual int vecho(UInt64 value, int pause, List<DataPacket> stream)
        {
            return 0;
        }

        protected virtual int vinfo(byte value, int pause, out uint bitWidth)
        {
            bitWidth = 0;
            return 0;
        }

        protected virtual int vinfo(ushort value, int pause, out uint bitWidth)
        {
            bitWidth = 0;
            return 0;
        }

        protected virtual int vinfo(uint value, int pause, out uint bitWidth)
        {
            bitWidth = 0;
            return 0;
        }

        protected virtual int vinfo(ulong value, int pause, out uint bitWidth)
        {
            bitWidth = 0;
            return 0;
        }

        /// <summary>
        /// Walks the latches in array order and passes each one its position as i. It adds up the
        /// returned counts and keeps the largest width reported. For example, widths 8, 16 and 4
        /// give maxWidth 16. An empty array returns 0 with maxWidth 0.
        /// </summary>
        protected int GetLatchInfo(ControlLatch[] ctlLatches, ulong[] ctlValues, int pause, out uint maxWidth)
        {
            uint localWidth = 0;
            int count = 0;
            maxWidth = 0;
            uint i = 0;
            foreach(ControlLatch latch in ctlLatches)
            {
                count += latch.ioInfo(i, pause, out localWidth);
                if (localWidth > maxWidth)
                {
                    maxWidth = localWidth;
                }
                i++;
            }
            return count;
        }

    }

}
