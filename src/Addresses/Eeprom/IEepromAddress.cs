namespace HwMgr.Addresses.Eeprom {
    /// <summary>
    ///     Which bus/bridge are we talking to the Eeprom through.
    /// </summary>
    public interface IEepromAddress : IAddress {
        /// <summary>
        /// Highest valid offset, inclusive.
        /// </summary>
        int MaxAddress { get; }

        /// <summary>
        ///     Which com port: usually board type, subtype or board serial number.
        /// </summary>
        int SlotValue { get; }

        EepromAddress.BusType AddressBusType { get; }

        EepromAddress.Status GetStatus ();

        /// <summary>
        ///     read count bytes from offset into array passed in.
        /// </summary>
        /// <param name="byteCount">Number of bytes to write.</param>
        /// <param name="trgtPtr">array for data being read</param>
        /// <param name="startOffset">Offset in to eeprom</param>
        /// <exception cref="HwAddressEepromException">Failures in the read() method</exception>
        void read (int byteCount, byte[] trgtPtr, int startOffset);

        /// <summary>
        ///     write N bytes from memory to Eeprom employing an address register.
        /// </summary>
        /// <param name="byteCount">Number of bytes to write.</param>
        /// <param name="trgtPtr">An initialized pointer to at least twice the number of bytes required for the write.</param>
        /// <param name="startOffset">Offset in to eeprom</param>
        /// <exception cref="HwAddressEepromException">Failures in the write() method</exception>
        void write (int byteCount, byte[] trgtPtr, int startOffset);
    }
}
