namespace HwMgr.Addresses.Serial
{
    /// <summary>
    /// Serial bus command words placed in the cmdVal of a pack. For the memory write the bit
    /// count goes in the high byte, e.g. 16 bits gives 0x101B.
    /// </summary>
    public enum PackAction : ushort
    {
        /// <summary>
        /// Selects the assembly (board) by device address; 8 bits of data.
        /// </summary>
        OPC_ASSY_ADDRS_RD = 0x080E,
        /// <summary>
        /// Selects the control register on the addressed assembly; 8 bits of data.
        /// </summary>
        OPC_CTRL_ADDRS_RD = 0x080D,
        /// <summary>
        /// Pauses the bus for the 16-bit count in the data word.
        /// </summary>
        OPC_PAUSE = 0x104F,
        /// <summary>
        /// Shifts data to the selected register; OR the bit count, shifted left 8, into it.
        /// </summary>
        OPC_MEM_WRT = 0x001B,
        /// <summary>
        /// Flag ORed into OPC_MEM_WRT to shift the data least significant bit first.
        /// </summary>
        OPC_MEM_WRT_LSP = 0x0020
    }
}
