using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using HwMgr.TypeConverters;

namespace HwMgr.Addresses
{
    // IAddress provides the basic hardware io for the hardware address,
    //	this interface is publicly published for manipulation access

    [TypeConverter (typeof (HwMgr.TypeConverters.AccessTypeConverter))]
    public enum AccessType
    {
        /// <summary>
        /// WriteRead marks locations such as a fifo, where reading is itself a side-effecting
        /// access.
        /// </summary>
        ReadWrite,
        ReadOnly,
        WriteOnly,
        WriteRead    // this is a special case for things like fifo read 
    }

    public interface IAddress
    {
        #region Properties

        // must remain an unsigned int to facilitate generic model
        // the actual calculated size will be limited by the xml size used
        [XmlProperty ("size")]
        uint Size { get; set; }

        string ExtensionString { get; }

        AccessType Access { get; set; }
        AccessType DefaultAccess { get; }
        /// <summary>
        ///  Using floating point values - set by boolean property useparameterfloatingpointvalues in HardwareCfg.xml
        /// </summary>
        bool UseFloatingPointValues { get; }
        #endregion

        #region Methods

        /// <summary>
        /// Driver-specific control channel; the meaning of function and data depends on each
        /// implementation.
        /// </summary>
        int Ctrl (int function, ref object data);

        void write (byte data);
        void write (ushort data);
        void write (uint data);
        void write (ulong data);
        void WriteReal (float data);
        void WriteReal (double data);

        /// <summary>
        /// maskedWrite lets a read be part of a read-modify-write sequence, as defined by the
        /// implementer.
        /// </summary>
        void read (out byte rtrn, bool maskedWrite = false);
        void read (out ushort rtrn, bool maskedWrite = false);
        void read (out uint rtrn, bool maskedWrite = false);
        void read (out ulong rtrn, bool maskedWrite = false);
        void ReadReal (out float rtrn, bool maskedWrite = false);
        void ReadReal (out double rtrn, bool maskedWrite = false);

        /// <summary>
        /// Queues the value into stream with a pause instead of writing it at once; the return
        /// value is defined by the implementation.
        /// </summary>
        int echoWrite (byte value, int pause, List<DataPacket> stream);
        int echoWrite (ushort value, int pause, List<DataPacket> stream);
        int echoWrite (uint value, int pause, List<DataPacket> stream);
        int echoWrite (ulong value, int pause, List<DataPacket> stream);

        int echoInfo (byte value, int pause, out uint bitWidth);
        int echoInfo (ushort value, int pause, out uint bitWidth);
        int echoInfo (uint value, int pause, out uint bitWidth);
        int echoInfo (ulong value, int pause, out uint bitWidth);

        void SetAddressTypeString (string addressType);
        void Init ();

        #endregion
    }

    /// <summary>
    /// Sequential layout of a header followed by one WordPack, used to match the native buffer
    /// layout.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Scope = "type", Target = "HwMgr.Addresses.BufferAlignmentOverlay")]
    [StructLayout (LayoutKind.Sequential)]
    internal struct BufferAlignmentOverlay
    {
        public SpieDataHeader head;
        public WordPack data;
    }

    // this struct has been fabricated to force alignment of operands
    // at particular byte boundaries.  without this, the spie buffers
    // seem to get 2bytes off alingment, in 8byte operand writes.
    [StructLayout (LayoutKind.Explicit)]
    public struct DoubleUIntOverlay
    {
        [FieldOffset (0)]
        public double DoubleField;
        [FieldOffset (0)]
        public ulong UInt64Field;
    }

    [StructLayout (LayoutKind.Explicit)]
    public struct FloatAndUInt32Overlay
    {
        [FieldOffset (0)]
        public float FloatField;
        [FieldOffset (0)]
        public uint UInt32Field;
    }
}
