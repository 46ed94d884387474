using System.Collections.Generic;
using HwMgr.Devices;

namespace HwMgr
{
    /// <summary>
    /// Finds hotplug non-transparent bridge devices among scanned PCI devices. Entries that are not
    /// PciDevice, or have no NonTransparentBridgeDevice extension, are skipped.
    /// </summary>
    public static class PciNtbDeviceMapper
    {
        /// <summary>
        /// Look through the list of pci devices for a NTB, CE-7707, with the matching bus, device, and function location.
        /// This is used for the hotplug NTB to retrieve the configuration CE-7707 device.
        /// </summary>
        public static PciDevice MapDevice(PciDeviceString path, List<HardwareDevice> pciDevices)
        {
            // Returns the first match in list order, or null when the list is empty or nothing
            // matches.
            for (int i = 0; i < pciDevices.Count; i++)
            {
                if (pciDevices[i] is PciDevice)
                {
                    PciDevice tmpPath = pciDevices[i] as PciDevice;
                    NonTransparentBridgeDevice info = tmpPath.ExtensionInfo as NonTransparentBridgeDevice;

                    if (null != info)
                    {
                        if (info.IsHotplugEnabled())
                        {
                            if (info.HotplugIsMe(path))
                            {
                                return tmpPath;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get an inactive device whose HLIL has not been loaded
        /// </summary>
        public static PciDevice FindInactiveDevice(List<HardwareDevice> pciDevices)
        {
            for (int i = 0; i < pciDevices.Count; i++)
            {
                if (pciDevices[i] is PciDevice)
                {
                    PciDevice lPath = pciDevices[i] as PciDevice;
                    NonTransparentBridgeDevice lInfo = lPath.ExtensionInfo as NonTransparentBridgeDevice;

                    if (null != lInfo)
                    {
                        if (lInfo.IsHotplugEnabled())
                        {
                            // Inactive here means hotplug is active but HotplugDevicePresent
                            // reports the device id as absent.
                            if (lInfo.HotPlugActive == true
                             && lInfo.HotplugDevicePresent(lPath.DeviceId, false) == false)
                            {
                                return lPath;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Throws NullReferenceException when the device's ExtensionInfo is not a
        /// NonTransparentBridgeDevice.
        /// </summary>
        public static bool HotPlugActive(PciDevice device)
        {
            return (device.ExtensionInfo as NonTransparentBridgeDevice).HotPlugActive;
        }
 
    }
}
