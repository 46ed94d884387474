namespace HwMgr.Addresses.Serial
{
    /// <summary>
    /// Serial bus driver control codes that clear the reset and lockup latches of the bus
    /// masters. BusSyncAddress.Ctrl passes them to the driver as they are.
    /// </summary>
    public enum SERIAL_IOCTRL
    {
        /// <summary>
        /// Clears the master reset of the middle bank; the driver replies with 212 bytes.
        /// </summary>
        CLEAR_MASTER_RESET = 0x2000,
        CLEAR_MASTER_RESET_ALL_BANKS = 0x2001,
        SURGICAL_PORT_MASTER_RESET = 0x2002,
        CLEAR_MASTER_RESET_ALL_BANKS_HIGH = 0x2003,
        CLEAR_MASTER_RESET_ALL_BANKS_MIDDLE = 0x2004,
        CLEAR_MASTER_RESET_ALL_BANKS_LOW = 0x2005,
        CLEAR_MASTER_LOCKUP = 0x2006,
        CLEAR_MASTER_LOCKUP_ALL_BANKS = 0x2007,
        SURGICAL_PORT_MASTER_LOCKUP = 0x2008,
        CLEAR_MASTER_LOCKUP_ALL_BANKS_MIDLOW = 0x2009
    }
}
