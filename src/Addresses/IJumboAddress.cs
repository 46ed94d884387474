//
// IJumboIoAddress provides the interface which implements the byte swap action for IO read and writes
//


namespace HwMgr.Addresses
{
    /// <summary>
    /// Block address whose reads and writes swap byte order; count and startPos are in elements.
    /// </summary>
    public interface IJumboAddress : IAddress
    {
        // ----------------------------------------
        // Number of bytes accessed per Read and Write
        // ----------------------------------------
        int ElementSize { get; }
        int NumElements { get; }
        int ByteSize { get; }

        // ----------------------------------------
        // Non generic Method Definitions, defines the methods that must be implemented
        // ----------------------------------------
        void read (int count, byte[] value, int startPos, bool maskedWrite = false);
        void read (int count, ushort[] value, int startPos, bool maskedWrite = false);
        void read (int count, uint[] value, int startPos, bool maskedWrite = false);
        void read (int count, ulong[] value, int startPos, bool maskedWrite = false);

        void write (int count, byte[] value, int startPos);
        void write (int count, ushort[] value, int startPos);
        void write (int count, uint[] value, int startPos);
        void write (int count, ulong[] value, int startPos);

        // ----------------------------------------
        // GENERIC Method Definitions, allows a generic type to be used as any of the supported datatypes bytes, short, int, long
        // ----------------------------------------
        void read<DataType> (int count, DataType[] value, int startPos, bool maskedWrite = false)
            where DataType : struct;

        void write<DataType> (int count, DataType[] value, int startPos)
            where DataType : struct;
    }
}
