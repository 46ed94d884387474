namespace HwMgr.Devices
{
    /// <summary>
    /// The device string of a PCI device behind a non-transparent bridge. Its Device part holds
    /// the PCI ids separated by colons: vendor, device, bridge vendor, bridge device, subsystem
    /// vendor, subsystem device, and so on. Two strings are equal when their text is.
    /// </summary>
    public class PciDeviceString : DeviceString
    {
        private readonly string[] m_Ids;

        public PciDeviceString(DeviceString orig)
            : base(orig)
        {
            m_Ids = orig.Device.Split(':');
        }

        public string PciVendor
        {
            get { return Id(0); }
        }

        public string PciDevice
        {
            get { return Id(1); }
        }

        public string PciSubsystemVendor
        {
            get { return Id(4); }
        }

        public string PciSubsystemDevice
        {
            get { return Id(5); }
        }

        /// <summary>
        /// The id at the given place, or empty when the string has fewer.
        /// </summary>
        private string Id(int index)
        {
            return index < m_Ids.Length ? m_Ids[index] : string.Empty;
        }
    }
}
