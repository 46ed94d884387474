namespace HwMgr.Devices
{
    /// <summary>
    /// FT_STATUS codes returned by the FTD2XX driver calls of FtdiUsbDevice. Constants rather than
    /// an enum, so callers can use them as case labels of a uint switch.
    /// </summary>
    public static class Ftdi
    {
        public const uint FT_OK = 0;
        public const uint FT_INVALID_HANDLE = 1;
        public const uint FT_DEVICE_NOT_FOUND = 2;
        public const uint FT_DEVICE_NOT_OPENED = 3;
        public const uint FT_IO_ERROR = 4;
        public const uint FT_EEPROM_NOT_PROGRAMMED = 15;
    }
}
