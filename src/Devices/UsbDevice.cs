using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;

using HwMgr.Latches;

namespace HwMgr.Devices
{
    /// <summary>
    /// Base for hot-pluggable USB devices; m_Handle and m_DeviceString are set only while
    /// connected.
    /// </summary>
    public abstract class UsbDevice:HardwareDevice, IHotplugDevice
    {
        protected DeviceString m_DeviceString;
        protected string m_ExtensionString;
        protected System.Runtime.InteropServices.SafeHandle m_Handle;
        protected string[] m_LatchFiles;
        protected bool m_IsConnected;

        public abstract string Identifier { get; }
        public abstract UsbDevice ConnectToUsbDevice(DeviceString devStr);
        public abstract bool RemoveUsbDevice();
        public abstract void MoveConnectionTo(UsbDevice targetDevice);
        public abstract bool CheckRevision(List<LatchBase> devLatches);

        public UsbDevice(string nameIn, string assemblyIdIn)
            : base(nameIn, assemblyIdIn)
        {
            m_Handle = null;
            m_DeviceString = null;
            m_IsConnected = false;
        }

        public string[] LatchFiles
        {
            get { return m_LatchFiles; }
        }

        public override string ExtensionString
        {
            get { return m_ExtensionString; }
        }

        public DeviceString DeviceString
        {
            get { return m_DeviceString; }
        }

        public bool IsConnected
        {
            get { return m_IsConnected; }
        }

        public SafeHandle GetHandle()
        {
            return m_Handle;
        }

        /// <summary>
        /// Latch file paths from the latchfile elements of a usbdevice description, each combined
        /// with xmlPath. Every USB device must name at least one, or this throws with kindLabel and
        /// the device name.
        /// </summary>
        protected string[] ReadLatchFiles(XElement xmlDesc, string xmlPath, string kindLabel)
        {
            var tmpPathList = new List<string>();
            foreach (XElement e in xmlDesc.Elements("latchfile"))
                tmpPathList.Add(Path.Combine(xmlPath, e.Value));

            if (tmpPathList.Count < 1)
                throw new Exception(kindLabel + "No Latch file defined: " + this.Name);

            return tmpPathList.ToArray();
        }

        /// <summary>
        /// Checks the revision latch named by a revision element against its min and max limits.
        /// A device with no revision element always passes.
        /// </summary>
        protected bool CheckRevision(XElement revisionXml, List<LatchBase> devLatches)
        {
            if (revisionXml == null)
            {
                return true;
            }

            // Locate the identification latch
            XElement latchXml = revisionXml.Element("latch");
            if (latchXml == null)
                throw new HardwareManagerException(GetType().Name + ".CheckRevision(): latch xml entry missing: " + revisionXml);

            // The latch name carries the per-assembly suffix, so the check must follow
            // ConnectToUsbDevice.
            string latchName = latchXml.Value + m_ExtensionString;
            HdwLatch latch = null;
            foreach (LatchBase latchX in devLatches)
            {
                // The last latch with a matching name wins; a match that is not an HdwLatch leaves
                // latch null.
                if (latchX.Name == latchName)
                    latch = latchX as HdwLatch;
            }
            if (latch == null)
            {
                return false;
            }

            // Now check the minimum revision from the latch
            UInt16 code = 0;
            latch.Get(ref code);

            Boolean isValid = true;
            if (revisionXml.Element("min") != null)
            {
                // Limits are parsed as hexadecimal; for example min "0A" accepts codes of 10 and
                // above.
                UInt16 min = Convert.ToUInt16(revisionXml.Element("min").Value, 16);
                isValid &= (code >= min);
            }
            if (revisionXml.Element("max") != null)
            {
                UInt16 max = Convert.ToUInt16(revisionXml.Element("max").Value, 16);
                isValid &= (code <= max);
            }

            if (isValid)
            {
                // HardwareBuilt is only set on success; a failed check leaves it unchanged.
                HardwareBuilt = true;
            }
            return isValid;
        }

        /// <summary>
        /// Hands the open connection (device string, handle, extension string) to the target.
        /// Ownership moves rather than being shared: only the target disposes the handle. Does
        /// nothing while not connected.
        /// </summary>
        protected void MoveConnection(UsbDevice target)
        {
            if (m_IsConnected)
            {
                target.m_DeviceString = m_DeviceString;
                m_DeviceString = null;

                target.m_Handle = m_Handle;
                m_Handle = null;

                target.m_IsConnected = m_IsConnected;
                m_IsConnected = false;

                target.m_ExtensionString = m_ExtensionString;
                m_ExtensionString = null;
            }
        }

        /// <summary>
        /// Marks the device unbuilt and disconnected and disposes its handle; false when no
        /// handle was held.
        /// </summary>
        protected bool ReleaseConnection()
        {
            HardwareBuilt = false;
            m_IsConnected = false;
            if (m_Handle != null)
            {
                m_Handle.Dispose();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws if no handle is held, for example when called twice or before a connection.
        /// </summary>
        public virtual void Erase()
        {
            m_Handle.Dispose();
            m_Handle = null;
            m_DeviceString = null;
        }


        /// <summary>
        /// This method will search for all the devices that match the GUID specified and will
        /// return a list of those device paths. This should be called to build the list of
        /// specific devices that are connected. The method in the base class is intentionally
        /// generic so individual derived classes can call this function with their own class
        /// GUIDs. 
        /// </summary>
        /// <param name="paths"></param>
        /// <param name="guid"></param>
        protected static void GetInterfacePaths(List<string> paths, string guid)
        {
            // Throws a FormatException when guid is not a valid GUID string.
            Guid classGuid = new Guid(guid);
            IntPtr hDevInfo = SetupDiGetClassDevs(ref classGuid, null, IntPtr.Zero,
                DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            if (INVALID_HANDLE_VALUE == hDevInfo)
                return;

            SP_DEVICE_INTERFACE_DATA spDeviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
            spDeviceInterfaceData.cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));

            int index = 0;
            uint szBuffer = 256;

            while (SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref classGuid, (uint)index,
                ref spDeviceInterfaceData))
            {
                // Bumped before the detail call so a failed detail read still moves on to the next
                // interface.
                ++index;

                UInt32 nRequiredLen;
                SP_DEVINFO_DATA spDeviceInfoData = new SP_DEVINFO_DATA();
                spDeviceInfoData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

                SP_DEVICE_INTERFACE_DETAIL_DATA spDeviceInterfaceDetailData
                    = new SP_DEVICE_INTERFACE_DETAIL_DATA();

                // cbSize must be the native size of the struct header, not of the managed struct:
                // 8 on 64-bit, and 4 plus one char (6 with Unicode) on 32-bit.
                if (IntPtr.Size == 8) // for 64 bit operating systems
                    spDeviceInterfaceDetailData.cbSize = 8;
                else // for 32 bit systems
                    spDeviceInterfaceDetailData.cbSize = 4 + (uint)Marshal.SystemDefaultCharSize;

                // szBuffer is fixed at 256, so a path needing more is skipped rather than resized.
                if (SetupDiGetDeviceInterfaceDetail(hDevInfo, ref spDeviceInterfaceData,
                   ref spDeviceInterfaceDetailData, szBuffer, out nRequiredLen, ref spDeviceInfoData))
                {
                    paths.Add(spDeviceInterfaceDetailData.DevicePath);
                }
            }

            // Only reached when the list was created, since an invalid handle returned early.
            SetupDiDestroyDeviceInfoList(hDevInfo);
        }
    }
}
