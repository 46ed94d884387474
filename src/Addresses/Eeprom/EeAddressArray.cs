using HwMgr.Devices;

namespace HwMgr.Addresses.Eeprom
{
    /// <summary>
    /// The "EeArray" address of a latch file: the EEPROM addresses of one device that a single
    /// EEPROM latch spans, in the order they were listed.
    /// </summary>
    public class EeAddressArray
    {
        private readonly HardwareDevice m_Device;
        private readonly IEepromAddress[] m_Addresses;

        public EeAddressArray(HardwareDevice devIn, IEepromAddress[] addresses)
        {
            m_Device = devIn;
            m_Addresses = addresses;
        }

        public IEepromAddress[] Addresses
        {
            get { return m_Addresses; }
        }
    }
}
