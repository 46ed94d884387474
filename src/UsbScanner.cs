/*
 * Keeps one lazily created registry of USB devices, grouped in lists under a string key. AddDevice
 * files a device under its Identifier, while ConnectToDevice and DisconnectDevice look up the key
 * from a device string's Device value.
 */
using System.Collections.Generic;

namespace HwMgr
{
    public class UsbScanner
    { 
        private static UsbScanner m_Scanner;
        private Dictionary<string, List<HwMgr.Devices.UsbDevice>> m_Devices;

        private UsbScanner()
        {
            m_Devices = new Dictionary<string, List<HwMgr.Devices.UsbDevice>>();
        }

        public Dictionary<string, List<HwMgr.Devices.UsbDevice>> Devices
        {
            get { return m_Devices; }
        }

        public static UsbScanner Instance
        {
            get
            {
                if (m_Scanner == null)
                {
                    m_Scanner = new UsbScanner();
                }
                return m_Scanner;
            }
        }
        public int Count
        {
            get { return m_Devices.Count; }
        }

        public void AddDevice(HwMgr.Devices.UsbDevice newDevice)
        {
            string DevId = newDevice.Identifier;
            if (!m_Devices.ContainsKey(DevId))
            {
                // The first device with a given key creates its list and later ones are appended,
                // so duplicates are kept.
                m_Devices[DevId] = new List<HwMgr.Devices.UsbDevice>();
            }
            m_Devices[DevId].Add(newDevice);
        }


        public List<HwMgr.Devices.UsbDevice> ConnectToDevice(HwMgr.Devices.DeviceString devStr)
        {
            if (m_Devices.ContainsKey(devStr.Device))
            {
                List<HwMgr.Devices.UsbDevice> Devs = m_Devices[devStr.Device];
                // Null comes back both for an unknown key and for an empty list. Otherwise only
                // the first device is connected, but the whole list is returned.
                if (Devs.Count == 0)
                    return null;
                Devs[0].ConnectToUsbDevice(devStr);
                return Devs;
            }
            else
            {
                return null;
            }
        }
        public bool DisconnectDevice(HwMgr.Devices.UsbDevice device)
        {

            if (m_Devices.ContainsKey(device.DeviceString.Device))
            {
                // The device is not removed from the table. It is marked as not built, and
                // RemoveUsbDevice is called on it.
                device.HardwareBuilt = false;

                device.RemoveUsbDevice();
                return true;
            }
            return false;
        }
    }
}
