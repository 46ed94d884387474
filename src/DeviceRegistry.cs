/*
 * Keeps an in-memory list of hardware devices that callers add to, search by device subtype and
 * identifier, remove from, prune and copy out. The Devices property hands out the live list
 * itself, so anything done through it changes the registry directly. Lookups filter by runtime
 * subtype and return the first match, or null when nothing matches.
 */
using HwMgr.Devices;
using System.Collections.Generic;
using System;
using System.Linq;

namespace HwMgr
{
    // We create a simple registry class to store the list of known and assigned devices
    public class DeviceRegistry
    {
        private List<HardwareDevice> m_Registry = new List<HardwareDevice>();

        public DeviceRegistry()
        {
            m_Registry.Clear();
        }

        public List<HardwareDevice> Devices
        {
            get
            {
                return m_Registry;
            }
        }

        public bool AddDevice(HardwareDevice assy)
        {
            bool ret;
            // A null device is rejected with false; duplicates are accepted, because List.Add does
            // not check for them.
            if (assy != null) 
            {
                try
                {
                    m_Registry.Add(assy);
                    ret = true;
                }
                catch
                {
                    ret = false;
                }
            }
            else
                return false;

            return ret;
        }

         public UsbDevice FindUsbDevice(DeviceString dev)
        {
            // Returns null when no UsbDevice has an Identifier equal to dev.Device; if several
            // match, the earliest added wins.
            return m_Registry.OfType<UsbDevice>().Where(
            device => device.Identifier == dev.Device).FirstOrDefault();
        }    

        public PciDevice FindNtbDevice(PciDeviceString dev)
        {
            // Only PciDevices whose ExtensionInfo is a NonTransparentBridgeDevice are tested, so
            // the cast inside the filter cannot yield null.
            return m_Registry.OfType<PciDevice>().Where(
              device => ((device.ExtensionInfo is NonTransparentBridgeDevice) &&
                  ((device.ExtensionInfo as NonTransparentBridgeDevice).DeviceString == dev)
              )).FirstOrDefault();
        }           

        public bool DeleteDevice(HardwareDevice assy)
        {
            bool ret = false;

            if (assy != null)
            {
                // Removes only the first equal entry and returns false if the device is not
                // registered.
                ret = m_Registry.Remove(assy);
            }

            return ret;
        }

        public bool RemoveDevice(HardwareDevice assy)
        {
            bool ret = false;

            if (assy != null)
                ret = m_Registry.Remove(assy);
            else
                ret = true;

            return ret;
        }

        public void DeleteUnsupported()
        {
            // Matches are collected first because removing from m_Registry inside its own foreach
            // would throw InvalidOperationException.
            var dels = new List<HardwareDevice>();

            foreach (HardwareDevice u in m_Registry)
            {
                if(!u.HardwareBuilt)
                {
                    dels.Add(u);
                }
            }

            foreach (HardwareDevice d in dels)
            {
                m_Registry.Remove(d);
            }
        }

        // get new empty list, add it here
        public bool CopyDevices(ref List<HardwareDevice> trgt)
        {
            bool ret = false;

            // Only an empty target is filled; a non-empty one is left untouched and false is
            // returned.
            if(trgt.Count() == 0)
            {
                ret = true;

                foreach(HardwareDevice h in m_Registry)
                {
                    try
                    {
                        trgt.Add(h);
                    }
                    catch
                    {
                        trgt.Clear();           // don't leave in partial state
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }
    }
}
