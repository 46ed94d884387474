/*
 * Maps typed register reads and writes onto PCI hardware for several address kinds, each bound at
 * construction to the HardwareDevice it was built for. Single-value accesses go one of three ways:
 * as driver I/O control requests carrying the register offset (PciDirectAddress), through a
 * non-transparent bridge device taken from the PciDevice's ExtensionInfo together with a
 * per-address sub-channel, or through the base-class accessors with the byte order reversed
 * (PciSwapEndianAddress). Block accesses on the JumboPciAddress subclasses take an element count
 * and a start index, clamp them to the region size, and pass them to the PCI memory block
 * primitives or to the bridge device. Most classes answer Ctrl function 0 with their register
 * offset and pass every other function to the base class.
 */
using System;
using System.Linq;
using System.Text;
using HwMgr.Devices;
using System.Xml.Linq;
using System.Runtime.InteropServices;

namespace HwMgr.Addresses.Pci
{
    /// <summary>
    /// A write-only block of 32-bit filter registers written through the PCI memory block
    /// primitives. Every read width throws, every write width except UInt32 throws, and a write
    /// that starts at element 0 also raises a strobe bit in the first word it sends.
    /// </summary>
    [XmlType("FeldsparPciFilterRegister")]
    [SimulationType(typeof(JumboRamAddress))]
    public class FeldsparPciFilterRegisterAddress : JumboPciAddress
    {
        /// <summary>
        /// The device is stored as the target of the memory writes only when it is a PciDevice; for
        /// any other device type this constructor assigns nothing.
        /// </summary>
        public FeldsparPciFilterRegisterAddress(HardwareDevice devIn)
            : base(devIn, true)
        {
            if (devIn is PciDevice == true)
            {
                m_PciDevice = (PciDevice)devIn;
            }
        }
        /// <summary>
        /// Function 0 returns the register offset narrowed to int, so an offset above
        /// Int32.MaxValue does not come back intact; all other function codes go to the base class.
        /// </summary>
        public override int Ctrl(int function, ref object data)
        {
            if (function == 0)
            {
                return (int)m_Offset.Value;
            }
            return base.Ctrl(function, ref data);
        }

        /// <summary>
        /// The register cannot be read back, so each of the four read widths throws instead of
        /// returning data.
        /// </summary>
        protected override void vread(Int32 count, byte[] buffer, Int32 startPos)
        {
            throw new Exception("FeldsparPciFilterRegisterAddress::vread: read from write only register requested");
        }
        protected override void vread(Int32 count, UInt16[] buffer, Int32 startPos)
        {
            throw new Exception("FeldsparPciFilterRegisterAddress::vread: read from write only register requested");
        }
        protected override void vread(Int32 count, UInt32[] buffer, Int32 startPos)
        {
            throw new Exception("FeldsparPciFilterRegisterAddress::vread: read from write only register requested");
        }
        protected override void vread(Int32 count, UInt64[] buffer, Int32 startPos)
        {
            throw new Exception("FeldsparPciFilterRegisterAddress::vread: read from write only register requested");
        }

        /// <summary>
        /// Only whole 32-bit words can be written; the byte, 16-bit and 64-bit overloads all throw.
        /// </summary>
        protected override void vwrite(Int32 count, byte[] value_array, Int32 startPos)
        {
            throw new Exception("FeldsparPciFilterRegisterAddress::vwrite: illegal write size");
        }
        protected override void vwrite(Int32 count, UInt16[] value_array, Int32 startPos)
        {
            throw new Exception("FeldsparPciFilterRegisterAddress::vwrite: illegal write size");
        }
        /// <summary>
        /// Clamps the count to the register block, then writes. Example: NumElements 4, startPos 1,
        /// count 5 gives count 3. If startPos is at or beyond NumElements the count may turn zero
        /// or negative, but the following check then skips the write entirely.
        /// </summary>
        protected override void vwrite(Int32 count, UInt32[] value_array, Int32 startPos)
        {
            // The first element is saved before the strobe bit is ORed in so that the caller's
            // array can be put back afterwards. It is read from element 0 whatever startPos is, so
            // the array needs at least one element even when nothing gets written.
            UInt32 orig = value_array[0];
            if (count + startPos > NumElements)
            {
                count = NumElements - startPos;
            }
            if (startPos < NumElements)
            {
                // Only a write that begins at element 0 carries the strobe; a write that begins
                // later sends the data unchanged.
                if (startPos == 0)
                {
                    /*
                     * write_strobe
                     * 
                     * trigger write of valid filter data
                     * write only bit
                     * read returns 0
                     * bit 26
                     */
                    value_array[0] |= (1 << 26);
                    // Example: if element 0 holds 0x00000123, the device receives 0x04000123 with
                    // bit 26 set, and the next line restores 0x00000123 so the caller's buffer
                    // comes back as it was passed in.
                    m_PciDevice.MemWriteIntArray(value_array, (Int32)m_Offset.Value, count);
                    value_array[0] = orig;
                }
                else 
                {
                    // startPos is scaled by the element size and added to the offset, like the
                    // byte offsets PciRegionAddress uses.
                    m_PciDevice.MemWriteIntArray(value_array, (Int32)((UInt64)m_Offset.Value + (UInt32)(startPos * sizeof(UInt32))), count);
                }
            }
        }
        protected override void vwrite(Int32 count, UInt64[] value_array, Int32 startPos)
        {
            throw new Exception("FeldsparPciFilterRegisterAddress::vwrite: illegal write size");
        }
    }
    /// <summary>
    /// Address that allows access to PCI Configuration space.  These Addresses support full 64 bit address spaces.
    /// </summary>
    [XmlType("PCIDirect")]
    [SimulationType(typeof(RamAddress))]
    public class PciDirectAddress : PciAddress
    {
        /// <summary>
        /// Reaches PCI configuration space only through the device's DeviceIoControl calls; there
        /// is no memory-mapped path in this class.
        /// </summary>
        public PciDirectAddress(HardwareDevice devIn) : base(devIn) { }

        public override AccessType DefaultAccess { get { return AccessType.ReadWrite; } }

        /* void::read(value) -- functions for data reads */
        protected override void vread(out System.Byte rtrn)
        {
            // The result is zeroed first, so a missing PciDevice yields 0 rather than an error and
            // the out parameter is always assigned.
            rtrn = 0x00;
            if (m_PciDevice!=null)
            {
                // Every read width sends the same control code and the same fourth argument; only
                // the last argument, the byte count (1, 2, 4 or 8), changes. The driver fills a
                // boxed copy, which is then unboxed into the result.
                object value = rtrn;
                m_PciDevice.DeviceIoControl(0x22600C, m_Offset.Value, 0x00000004, value, 0x00000001);
                rtrn = (System.Byte)value;
            }
        }
        protected override void vread(out System.UInt16 rtrn)
        {
            rtrn = 0x00;
            if (m_PciDevice!=null)
            {
                object value = rtrn;
                m_PciDevice.DeviceIoControl(0x22600C, m_Offset.Value, 0x00000004, value, 0x00000002);        
                rtrn = (System.UInt16)value;
            }
        }
        protected override void vread(out System.UInt32 rtrn)
        {
            rtrn = 0x00;
            if (m_PciDevice != null)
            {
                object value = rtrn;
                m_PciDevice.DeviceIoControl(0x22600C, m_Offset.Value, 0x00000004, value, 0x00000004);
                rtrn = (System.UInt32)value;
            }
        }
        protected override void vread(out System.UInt64 rtrn)
        {
            rtrn = 0x00;
            if (m_PciDevice != null)
            {
                object value = rtrn;
                m_PciDevice.DeviceIoControl(0x22600C, m_Offset.Value, 0x000000004, value, 0x000000008);
                rtrn = (System.UInt64)value;
            }
        }

        /// <summary>
        /// Builds the request for a one-byte write: the 8-byte register offset followed by the
        /// value, laid out in the machine's byte order by BitConverter.
        /// </summary>
        protected class WriteCharValue
        {
            private UInt64 m_Offset;
            private byte m_Value;
            public WriteCharValue(UInt64 offsetIn, byte valIn)
            {
                m_Offset = offsetIn;
                m_Value = valIn;
            }
            /// <summary>
            /// The writes below take the request length from Array, not from this Size property.
            /// </summary>
            public static UInt32 Size
            {
                get{ return (UInt32)Marshal.SizeOf(typeof(WriteCharValue));}                
            }
            public byte[] Array
            {
                get 
                {
                    // 8 offset bytes plus 1 value byte gives a 9-byte request.
                    byte[] bytes = new byte[sizeof(UInt64) + sizeof(byte)];
                    Buffer.BlockCopy(BitConverter.GetBytes(m_Offset), 0, bytes, 0, sizeof(UInt64));
                    // The value is widened to Int16 and only the first of its two bytes is copied;
                    // on a little-endian machine that first byte is the low byte, which is the
                    // value itself.
                    Buffer.BlockCopy(BitConverter.GetBytes((Int16)m_Value), 0, bytes, sizeof(UInt64), sizeof(byte));
                    return bytes;
                }
            }
        }
        /// <summary>
        /// Same layout as the byte request, with a 2-byte value, for a 10-byte request.
        /// </summary>
        protected class WriteShortValue
        {
            private UInt64 m_Offset;
            private UInt16 m_Value;
            public WriteShortValue(UInt64 offsetIn, UInt16 valIn)
            {
                m_Offset = offsetIn;
                m_Value = valIn;
            }
            public static UInt32 Size
            {
                get { return (UInt32)Marshal.SizeOf(typeof(WriteShortValue)); }
            }
            public byte[] Array
            {
                get
                {
                    byte[] bytes = new byte[sizeof(UInt64) + sizeof(UInt16)];
                    Buffer.BlockCopy(BitConverter.GetBytes(m_Offset), 0, bytes, 0, sizeof(UInt64));
                    Buffer.BlockCopy(BitConverter.GetBytes(m_Value), 0, bytes, sizeof(UInt64), sizeof(UInt16));
                    return bytes;
                }
            }
        }
        /// <summary>
        /// Same layout with a 4-byte value, for a 12-byte request.
        /// </summary>
        protected class WriteLongValue
        {
            private UInt64 m_Offset;
            private UInt32 m_Value;
            public WriteLongValue(UInt64 offsetIn, UInt32 valIn)
            {
                m_Offset = offsetIn;
                m_Value = valIn;
            }
            public static UInt32 Size
            {
                get { return (UInt32)Marshal.SizeOf(typeof(WriteLongValue)); }
            }
            public byte[] Array
            {
                get
                {
                    byte[] bytes = new byte[sizeof(UInt64) + sizeof(UInt32)];
                    Buffer.BlockCopy(BitConverter.GetBytes(m_Offset), 0, bytes, 0, sizeof(UInt64));
                    Buffer.BlockCopy(BitConverter.GetBytes(m_Value), 0, bytes, sizeof(UInt64), sizeof(UInt32));
                    return bytes;
                }
            }
        }
        /// <summary>
        /// Same layout with an 8-byte value, for a 16-byte request.
        /// </summary>
        protected class WriteLongLongValue
        {
            private UInt64 m_Offset;
            private UInt64 m_Value;
            public WriteLongLongValue(UInt64 offsetIn, UInt64 valIn)
            {
                m_Offset = offsetIn;
                m_Value = valIn;
            }
            public static UInt32 Size
            {
                get { return (UInt32)Marshal.SizeOf(typeof(WriteLongLongValue)); }
            }
            public byte[] Array
            {
                get
                {
                    byte[] bytes = new byte[sizeof(UInt64) + sizeof(UInt64)];
                    Buffer.BlockCopy(BitConverter.GetBytes(m_Offset), 0, bytes, 0, sizeof(UInt64));
                    Buffer.BlockCopy(BitConverter.GetBytes(m_Value), 0, bytes, sizeof(UInt64), sizeof(UInt64));
                    return bytes;
                }
            }
        }

        /* void::write(value) -- functions for data writes */
        protected override void vwrite(System.Byte value)
        {
            // Without a PciDevice the write is dropped silently; there is no error.
            if (m_PciDevice != null)
            {
                WriteCharValue wc = new WriteCharValue(m_Offset.Value, value);
                // The packed bytes of the request are passed, since the class has no marshalled
                // layout and Marshal.SizeOf throws for it.
                byte[] request = wc.Array;
                // The whole packed request (offset then value) goes to the driver together with
                // its length, 9 bytes in the case of a byte write.
                m_PciDevice.DeviceIoControl(0x22A010, request, (UInt32)request.Length);
            }            
        }
        protected override void vwrite(System.UInt16 value)
        {
            if (m_PciDevice != null)
            {
                WriteShortValue wc = new WriteShortValue(m_Offset.Value, value);
                byte[] request = wc.Array;
                m_PciDevice.DeviceIoControl(0x22A010, request, (UInt32)request.Length);
            }            
        }
        protected override void vwrite(System.UInt32 value)
        {
            if (m_PciDevice != null)
            {
                WriteLongValue wc = new WriteLongValue(m_Offset.Value, value);
                byte[] request = wc.Array;
                m_PciDevice.DeviceIoControl(0x22A010, request, (UInt32)request.Length);
            }            
        }
        protected override void vwrite(System.UInt64 value)
        {
            if (m_PciDevice != null)
            {
                WriteLongLongValue wc = new WriteLongLongValue(m_Offset.Value, value);
                byte[] request = wc.Array;
                m_PciDevice.DeviceIoControl(0x22A010, request, (UInt32)request.Length);
            }            
        }
    }

    /// <summary>
    /// Non Transparent Bridge register interface.
    /// </summary>
    /// <remarks>
    /// This file is the source for a variety of devices -- Solretix configurable, etc.  Therefore it must
    /// remain independant of family type.
    /// </remarks>
    [XmlType("PCINonTransparentBridge")]
    [SimulationType(typeof(RamAddress))]
    public class PciNonTransparentBridgeAddress : Address
    {
        /// <summary>
        /// The assembly id is kept only so that Init can choose the sub-channel from it.
        /// </summary>
        private String m_AssemblyId;
        /// <summary>
        /// Stays null unless the device is a PciDevice whose ExtensionInfo is a
        /// NonTransparentBridgeDevice.
        /// </summary>
        private NonTransparentBridgeDevice m_Device;
        private PciOffset m_AddressOffset;
        /// <summary>
        /// The bridge sub-channel that is passed with every register read and write of this
        /// address.
        /// </summary>
        private byte m_SubChannelId;
        /// <summary>
        /// The bridge device is taken from the PciDevice's ExtensionInfo, while the assembly id is
        /// read from any kind of device.
        /// </summary>
        public PciNonTransparentBridgeAddress(HardwareDevice devIn) : base(devIn)
        {
            if (devIn is PciDevice)
            {
                //PciDevice is the only standard DLL that will know how to talk to the NT bridge.
                // Aggregated architectures that are two functions in PCI space (WebMaster at
                // the moment) will have to subclass their own bridge interface.
                m_Device = (devIn as PciDevice).ExtensionInfo as NonTransparentBridgeDevice;
            }
            m_AssemblyId = devIn.AssemblyId;
        }
        public override AccessType DefaultAccess { get { return AccessType.ReadWrite; } }
        /// <summary>
        /// Offset of register into space
        /// </summary>
        [XmlProperty("offset")]
        public PciOffset AddrOffset
        {
            get { return this.m_AddressOffset; }
            set { this.m_AddressOffset = value; }
        }

        /// <summary>
        /// Chooses the sub-channel from the assembly id: both WBDIF ids use 0, the extension id
        /// uses the region of the offset, and any other id throws. Because of that, AddrOffset must
        /// already be set when Init runs.
        /// </summary>
        public override void Init()
        {
            base.Init();
            if (m_AssemblyId == "FeldsparWBDIF" || m_AssemblyId == "FeldsparWBDIF_Rev1")
            {
                m_SubChannelId = 0;
            }
            else if (m_AssemblyId == "FeldsparWBDIFExtension")
            {
                m_SubChannelId = (byte)(m_AddressOffset.Region);
            }
            else
            {
                throw new Exception("PciNonTransparentBridgeAddress:constructor: unknown assemly id");
            }
        }
        /// <summary>
        /// Function 0 returns the offset narrowed to int; every other function goes to the base
        /// class.
        /// </summary>
        public override int Ctrl(int function, ref object data)
        {
            if (function == 0)
            {
                return (int)m_AddressOffset.Value;
            }
            return base.Ctrl(function, ref data);
        }

        /* void::read(ref value) -- functions for data reads */
        protected override void vread(out System.Byte rtrn)
        {
            // Simple read call - read 1 word
            byte[] work = new byte[4];
            // The bridge is always read a whole aligned 4-byte word at a time, and the wanted byte
            // is then picked out by the low two offset bits. Example: offset 0x106 reads the word
            // at 0x104 and returns work[2].
            this.m_Device.ReadRegisters<byte>(m_AddressOffset.Value & ~(UInt32)3, m_SubChannelId, new ArraySegment<byte>(work), 4);
            rtrn = work[(int)(m_AddressOffset.Value  & 3)];
        }
        protected override void vread(out System.UInt16 rtrn)
        {
            byte[] work = new byte[4];
            this.m_Device.ReadRegisters<byte>(m_AddressOffset.Value & ~(UInt32)3, m_SubChannelId, new ArraySegment<byte>(work), 4);
            // A 16-bit read is allowed only at offsets whose low bits are 0 or 2; with 1 or 3 the
            // halfword would cross the word boundary, so those throw. Example: offset 0x106
            // returns the upper halfword of the word at 0x104.
            switch (m_AddressOffset.Value & 3)
            {
                case 0x00:
                    rtrn = BitConverter.ToUInt16(work,0);
                    break;
                case 0x02:
                    rtrn = BitConverter.ToUInt16(work,2);
                    break;
                default:
                    throw new Exception("PciNonTransparentBridgeAddress:vread(UInt16): unaligned access");
            }
        }
        /// <summary>
        /// Aligned down to a multiple of 4 like the narrower reads, but the whole value is returned
        /// with no lane selection.
        /// </summary>
        protected override void vread(out System.UInt32 rtrn)
        {
            readRegisters<UInt32>(out rtrn);
        }
        protected override void vread(out System.UInt64 rtrn)
        {
            readRegisters<UInt64>(out rtrn);
        }

        /// <summary>
        /// Read-modify-write: the current aligned word is read, one byte lane is replaced, and the
        /// whole word is written back, so this takes one bus read and one write. Example: offset
        /// 0x105, value 0xAB and a current word of 0x11223344 write back 0x1122AB44.
        /// </summary>
        protected override void vwrite(System.Byte value)
        {
            UInt32 work;
            vread(out work);
            switch (m_AddressOffset.Value & 3)
            {
                case 0x00:
                    work = ((UInt32)value & 0xff) | (work & 0xffffff00);
                    break;
                case 0x01:
                    work = (((UInt32)value << 8) & 0x0000ff00) | (work & 0xffff00ff);
                    break;
                case 0x02:
                    work = (((UInt32)value << 16) & 0x00ff0000) | (work & 0xff00ffff);
                    break;
                case 0x03:
                    work = (((UInt32)value << 24) & 0xff000000) | (work & 0x00ffffff);
                    break;
            }
            // This resolves to the UInt32 overload, which writes all four bytes of the aligned
            // word.
            vwrite(work);
        }
        /// <summary>
        /// Same read-modify-write on a halfword lane. Example: offset 0x102, value 0xBEEF and a
        /// current word of 0x11223344 write back 0xBEEF3344; offsets ending in 1 or 3 throw before
        /// anything is written.
        /// </summary>
        protected override void vwrite(System.UInt16 value)
        {
            UInt32 work;
            vread(out work);
            switch (m_AddressOffset.Value & 3)
            {
                case 0x00:
                    work = (value) | (work & 0xffff0000);
                    break;
                case 0x02:
                    work = (((UInt32)value << 16) & 0xffff0000) | (work & 0x0000ffff);
                    break;
                default:
                    throw new Exception("PciNonTransparentBridgeAddress:vread(UInt16): unaligned access");
            }
            vwrite(work);
        }
        protected override void vwrite(System.UInt32 value)
        {
            // Four bytes in BitConverter's machine order are written at the offset rounded down to
            // a multiple of 4.
            m_Device.WriteRegisters<byte>(m_AddressOffset.Value & ~(UInt32)3, m_SubChannelId, new ArraySegment<byte>(BitConverter.GetBytes(value)), 4);
        }                    
        protected override void vwrite(System.UInt64 value)
        {
            // Eight bytes are written starting at the offset rounded down to a multiple of 4, so
            // an offset of 0x106 begins the write at 0x104.
            m_Device.WriteRegisters<byte>(m_AddressOffset.Value & ~(UInt32)3, m_SubChannelId, new ArraySegment<byte>(BitConverter.GetBytes(value)), 8);
        }

        /// <summary>
        /// Reads one element of the given type into a one-element array; the byte count is the
        /// type's marshalled size, 4 for UInt32 and 8 for UInt64.
        /// </summary>
        private void readRegisters<DataType>(out DataType regBuffer) where DataType : struct
        {
            DataType[] work = new DataType[1] ;
            m_Device.ReadRegisters<DataType>(m_AddressOffset.Value & ~(UInt32)3, m_SubChannelId, new ArraySegment<DataType>(work), Marshal.SizeOf(typeof(DataType)));
            regBuffer = work[0];
        }
    }

    /// <summary>
    /// Driver support for the Non transparent bridge interface in a WebMaster device.  This driver uses the bridge device
    /// to read / write the NT bridge window.
    /// </summary>
    [XmlType("PCINonTransparentBridgeRegion")]
    [SimulationType(typeof(JumboRamAddress))]
    public class PciNonTransparentBridgeRegionAddress : JumboPciAddress
    {

        /// <summary>
        /// Stays null unless the device is a PciDevice whose ExtensionInfo is a
        /// NonTransparentBridgeDevice.
        /// </summary>
        NonTransparentBridgeDevice devInfo;
        /// <summary>
        /// Passed as the sub-channel argument of the bridge calls; after construction it can only
        /// be 0, since every other assembly id throws.
        /// </summary>
        private byte m_AssemblyId;

        /// <summary>
        /// Unlike the single-register bridge address, the assembly id is checked here in the
        /// constructor, so an unknown id stops construction itself rather than Init.
        /// </summary>
        public PciNonTransparentBridgeRegionAddress(HardwareDevice devInfoIn) : base(devInfoIn, false)
        {
            if (devInfoIn is PciDevice)
            {
                this.devInfo = (devInfoIn as PciDevice).ExtensionInfo as NonTransparentBridgeDevice;
            }
            if (devInfoIn.AssemblyId == "FeldsparWBDIF" || devInfoIn.AssemblyId == "FeldsparWBDIF_Rev1")
            {
                this.m_AssemblyId = 0;
            }
            else
            {
                throw new Exception("PciNonTransparentBridgeAddress:constructor: unknown assemly id");
            }
        }
        public override int Ctrl(int function, ref object data)
        {
            if (function == 0)
            {
                return (int)Offset.Value;
            }
            return base.Ctrl(function, ref data);
        }

        /// <summary>
        /// Only 32-bit and 64-bit block transfers are supported; the byte and 16-bit overloads
        /// throw.
        /// </summary>
        protected override void vread(Int32 count, byte[] buffer, Int32 startPos)
        {
            throw new Exception("PciNonTransparentBridgeRegionAddress::vread: only int32 reads allowed");
        }
        protected override void vread(Int32 count, UInt16[] buffer, Int32 startPos)
        {
            throw new Exception("PciNonTransparentBridgeRegionAddress::vread: only int32 reads allowed");
        }
        /// <summary>
        /// The element count and start index are both turned into byte quantities before they are
        /// clamped against the region size in bytes.
        /// </summary>
        protected override void vread(Int32 count, UInt32[] buffer, Int32 startPos)
        {
            /*
             * read_from_bridge_window inloines h/w offset settings and does not allow optimized read / write
             * - do this for correctness
             */
            copyFromAddress(new ArraySegment<UInt32>(buffer), count * sizeof(UInt32), startPos * sizeof(UInt32));
        }
        /// <summary>
        /// Same conversion with 8-byte elements, so a count of 3 and a start of 1 become 24 bytes
        /// starting at byte 8.
        /// </summary>
        protected override void vread(Int32 count, UInt64[] buffer, Int32 startPos)
        {
            copyFromAddress<UInt64>(new ArraySegment<UInt64>(buffer), count * sizeof(UInt64), startPos * sizeof(UInt64));
        }

        protected override void vwrite(Int32 count, byte[] value_array, Int32 startPos)
        {
            throw new Exception("PciNonTransparentBridgeRegionAddress::write: only int32 writes allowed");
        }
        protected override void vwrite(Int32 count, UInt16[] value_array, Int32 startPos)
        {
            throw new Exception("PciNonTransparentBridgeRegionAddress::write: only int32 writes allowed");
        }
        protected override void vwrite(Int32 count, UInt32[] value_array, Int32 startPos)
        {
            /*
             * write_to_bridge_window inloines h/w offset settings and does not allow optimized read / write
             * - do this for correctness
             */
            copyToAddress(new ArraySegment<UInt32>(value_array), count * sizeof(UInt32), startPos * sizeof(UInt32));
        }
        protected override void vwrite(Int32 count, UInt64[] value_array, Int32 startPos)
        {
            copyToAddress(new ArraySegment<UInt64>(value_array), count * sizeof(UInt64), startPos * sizeof(UInt64));
        }

        /// <summary>
        /// numBytes and startPos are both in bytes. Example: m_Size 64, 20 UInt32 from element 4
        /// give 80 bytes at byte 16; since 80 + 16 exceeds 64, numBytes drops to 48, written at
        /// Offset + 16. A start at or beyond m_Size writes nothing.
        /// </summary>
        private void copyToAddress<DataType>(ArraySegment<DataType> data, Int32 numBytes, Int32 startPos) where DataType : struct
        {
            if (numBytes + startPos > this.m_Size)
            {
                numBytes = m_Size - startPos;
            }
            if (startPos < this.m_Size)
            {
                this.devInfo.WriteRegisters<DataType>((UInt32)(this.Offset.Value + startPos), m_AssemblyId, data, numBytes);
            }
        }
        /// <summary>
        /// Same clamping as copyToAddress, applied before the bridge fills the caller's array.
        /// </summary>
        private void copyFromAddress<DataType>(ArraySegment<DataType> data, Int32 numBytes, Int32 startPos) where DataType : struct
        {
            if (numBytes + startPos > this.m_Size)
            {
                numBytes = m_Size - startPos;
            }
            if (startPos < this.m_Size)
            {
                this.devInfo.ReadRegisters<DataType>((UInt32)(this.Offset.Value + startPos), m_AssemblyId, data, numBytes);
            }
        }
    }


    /// <summary>
    /// This class provides an interface to a region of memory that is accessed using the PCI_MEM primitives.
    /// These primitives are the fastest way to access the full system hardware registr file -- these primitives allow use of
    /// block transfer capability of the PCI bus
    /// </summary>
    /// <remarks>
    /// This class requrities devices that implement padd-in driver support for chipping capabilities.  This class lets us access block transfer
    /// regions on chippers.
    /// </remarks>
    [XmlType("PciRegion")]
    [SimulationType(typeof(JumboRamAddress))]
    public class PciRegionAddress : JumboPciAddress
    {
        /// <summary>
        /// m_PciDevice is null when the device is not a PciDevice.
        /// </summary>
        public PciRegionAddress(HardwareDevice devIn) : base(devIn, false)
        {
            this.m_PciDevice = devIn as PciDevice;
        }
        public override void Init()
        {
			base.Init();
        }
        public override int Ctrl(int function, ref object data)
        {
            if (function == 0)
            {
                return (int)m_Offset.Value;
            }
            return base.Ctrl(function, ref data);
        }

        /// <summary>
        /// Byte accesses use the start index unchanged as a byte offset, because each element is
        /// one byte.
        /// </summary>
        protected override void vread(Int32 count, byte[] buffer, Int32 startPos)
        {
            count = limitCount(count, startPos, sizeof(byte));
            m_PciDevice.MemReadByteArray((Int32)m_Offset.Value + startPos, buffer, count);
        }
        protected override void vread(Int32 count, UInt16[] buffer, Int32 startPos)
        {
            count = limitCount(count, startPos, sizeof(UInt16));
            // The start index is scaled by 2 to give a byte offset, so element 3 lies 6 bytes past
            // the region offset.
            m_PciDevice.MemReadShortArray((Int32)m_Offset.Value + (startPos * sizeof(UInt16)), buffer, count);
        }
        protected override void vread(Int32 count, UInt32[] buffer, Int32 startPos)
        {
            count = limitCount(count, startPos, sizeof(UInt32));
            m_PciDevice.MemReadIntArray((Int32)m_Offset.Value + (startPos * sizeof(UInt32)), buffer, count);
        }
        protected override void vread(Int32 count, UInt64[] buffer, Int32 startPos)
        {
            count = limitCount(count, startPos, sizeof(UInt64));
            m_PciDevice.MemReadLongArray((Int32)m_Offset.Value + (startPos* sizeof(UInt64)), buffer, count);
        }

        protected override void vwrite(Int32 count, byte[] value_array, Int32 startPos)
        {
            count = limitCount(count, startPos, sizeof(byte));
            m_PciDevice.MemWriteByteArray(value_array, (Int32)m_Offset.Value + startPos, count);
        }
        protected override void vwrite(Int32 count, UInt16[] value_array, Int32 startPos)
        {
            count = limitCount(count, startPos, sizeof(UInt16));
            m_PciDevice.MemWriteShortArray(value_array, (Int32)m_Offset.Value + (startPos * sizeof(UInt16)), count);
        }
        protected override void vwrite(Int32 count, UInt32[] value_array, Int32 startPos)
        {
            count = limitCount(count, startPos, sizeof(UInt32));
            m_PciDevice.MemWriteIntArray(value_array, (Int32)m_Offset.Value + (startPos * sizeof(UInt32)), count);
        }
        protected override void vwrite(Int32 count, UInt64[] value_array, Int32 startPos)
        {
            count = limitCount(count, startPos, sizeof(UInt64));
            m_PciDevice.MemWriteLongArray(value_array, (Int32)m_Offset.Value + (startPos * sizeof(UInt64)), count);
        }

        /// <summary>
        /// Converts the byte size of the region into an element limit and clamps the count against
        /// it. Example: m_Size 16 with UInt32 elements gives a limit of 4; start 3 with count 5
        /// gives 1, start 4 gives 0 through the second branch, and start 5 gives 0 through the
        /// first.
        /// </summary>
        private Int32 limitCount(Int32 count, Int32 start, Int32 elementSize)
        {
            Int32 limit = m_Size / elementSize;
            if (start > limit)
            {
                count = 0;
            }
            else if ((start + count) > limit)
            {
                count = limit - start;
            }
            return count;
        }
    }

    /// <summary>
    /// This class provides a wrapper for the PCI address that swaps endianness when an access transfer is made.  This class is
    /// a workaround for the OS X kernel which has no concept of a 64 bit mapping, and therefore can not issue a 64 bit data transfer
    /// instruction with PCI_MEM.
    /// </summary>
    [XmlType("PCISwapEndian")]
    [SimulationType(typeof(PciSwapEndianAddress))]
    public class PciSwapEndianAddress : PciAddress
    {
        /// <summary>
        /// Every access goes through the base-class accessors, and the byte order is reversed on
        /// the way in and on the way out.
        /// </summary>
        public PciSwapEndianAddress(HardwareDevice devIn) : base(devIn) { }

        public override AccessType DefaultAccess { get { return AccessType.ReadWrite; } }

        public override int Ctrl(int function, ref object data)
        {
            if (function == 0)
            {
                return (int)Offset.Value;
            }
            return base.Ctrl(function, ref data);
        }

        /* void::read(value) -- functions for data reads */
        protected override void vread(out byte rtrn)
        {
            // A single byte has no byte order to reverse, so it passes through unchanged.
            rtrn = this.ReadByte();
        }
        protected override void vread(out System.UInt16 rtrn)
        {
            UInt16 work = this.ReadShort();
            // The two bytes are swapped: 0x1234 read from the device is returned as 0x3412.
            rtrn = (UInt16)(((work & 0x00ff) << 8) | ((work & 0xff00) >> 8));
        }
        protected override void vread(out System.UInt32 rtrn)
        {
            // All four bytes are reversed: 0x11223344 becomes 0x44332211.
            UInt32 work = this.ReadInt();
            rtrn = unchecked(
                    ((work & 0x000000FF) << 24) |
                    ((work & 0x0000FF00) << 8)  |
                    ((work & 0x00FF0000) >> 8)  |
                    ((work & 0xFF000000) >> 24)  );
        }
        protected override void vread(out System.UInt64 rtrn)
        {
            // The bytes are reversed within each 32-bit half, but the two halves keep their
            // places: 0x0102030405060708 becomes 0x0403020108070605.
            UInt64 work = this.ReadLong();
            rtrn = unchecked((
                    ((work & 0x00000000000000FF) << 24) |
                    ((work & 0x000000000000FF00) << 8)  |
                    ((work & 0x0000000000FF0000) >> 8)  |
                    ((work & 0x00000000FF000000) >> 24) |
                    ((work & 0x000000FF00000000) << 24) |
                    ((work & 0x0000FF0000000000) << 8)  |
                    ((work & 0x00FF000000000000) >> 8)  |
                    ((work & 0xFF00000000000000) >> 24)));
        }

        /* void::write(value) -- functions for data writes */
        protected override void vwrite(System.Byte value)
        {
            // Written unchanged, just as a byte read is returned unchanged.
            WriteByte(value);
        }
        protected override void vwrite(System.UInt16 value)
        {
            // Mirrors the 16-bit read, so 0x3412 goes to the device as 0x1234.
            this.WriteShort((UInt16)(((value & 0x00ff ) << 8) | ((value & 0xff00) >> 8)));
        }
        protected override void vwrite(System.UInt32 value)
        {
            // Mirrors the 32-bit read, so writing back a value that was just read restores the
            // original device bytes.
            WriteInt(unchecked(((value & 0x000000FF) << 24) |
                     ((value & 0x0000FF00) << 8)  |
                     ((value & 0x00FF0000) >> 8)  |
                     ((value & 0xFF000000) >> 24) ));
        }
        protected override void vwrite(System.UInt64 value)
        {
            // Uses the same swap within each 32-bit half as the 64-bit read, so a value that is
            // read and then written back comes out unchanged.
            this.WriteLong(unchecked(((value & 0x00000000000000FF) << 24) |
                                ((value & 0x000000000000FF00) << 8)  |
                                ((value & 0x0000000000FF0000) >> 8)  |
                                ((value & 0x00000000FF000000) >> 24) |
                                ((value & 0x000000FF00000000) << 24) |
                                ((value & 0x0000FF0000000000) << 8)  |
                                ((value & 0x00FF000000000000) >> 8)  |
                                ((value & 0xFF00000000000000) >> 24)));
        }
    }
}
