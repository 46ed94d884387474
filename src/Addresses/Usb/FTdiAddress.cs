//! \file FTdiAddress.cs



using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{
    /// <summary>
    /// Base class for address classes that are USB Ftdi Devices
    /// </summary>
    public abstract class FtdiAddress : UsbAddress
    {
        protected FtdiUsbDevice m_UsbDevice;

        public FtdiAddress(HardwareDevice devIn) : base(devIn) 
        {
            // Null if the device is not an FtdiUsbDevice; subclasses must not assume it is set.
            m_UsbDevice = devIn as FtdiUsbDevice;
        }
    }
}
