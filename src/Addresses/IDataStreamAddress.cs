namespace HwMgr.Addresses
{
    /// <summary>
    /// Address that moves blocks of elements; count is in elements, not bytes.
    /// </summary>
    internal interface IDataStreamAddress : IAddress
    {
        // ----------------------------------------
        // Method Definitions, defines the methods that must be implemented
        // ----------------------------------------
        // Write/Read commands
        void read (int count, byte[] data, bool maskedWrite = false);
        void read (int count, ushort[] data, bool maskedWrite = false);
        void read (int count, uint[] data, bool maskedWrite = false);
        void read (int count, ulong[] data, bool maskedWrite = false);
        void write (int count, byte[] data);
        void write (int count, ushort[] data);
        void write (int count, uint[] data);
        void write (int count, ulong[] data);
        int GetStreamElementSize ();

        // ----------------------------------------
        // Property Definitions, defines the properties that the address must have
        // ----------------------------------------
        [XmlProperty ("numElements")]
        int NumElements { get; set; }
        int ByteSize { get; }
        bool DoShadow { get; set; }
    }
}
