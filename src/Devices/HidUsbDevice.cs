using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32.SafeHandles;

using HwMgr.Latches;

namespace HwMgr.Devices
{
    /// <summary>
    /// A USB HID front panel, opened through its HID interface path and driven with output
    /// reports.
    /// </summary>
    public class HidUsbDevice : UsbDevice
    {
        #region hid.dll
        [StructLayout(LayoutKind.Sequential)]
        private struct HIDP_CAPS
        {
            public ushort Usage;
            public ushort UsagePage;
            public ushort InputReportByteLength;
            public ushort OutputReportByteLength;
            public ushort FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;
            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }

        private const int HIDP_STATUS_SUCCESS = 0x00110000;

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetPreparsedData(SafeFileHandle hidDeviceObject, out IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_FreePreparsedData(IntPtr preparsedData);

        [DllImport("hid.dll", SetLastError = true)]
        private static extern int HidP_GetCaps(IntPtr preparsedData, out HIDP_CAPS capabilities);

        /// <summary>
        /// Fills buffer with the device's serial number string in UTF-16; fails when the device
        /// has none.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        private static extern bool HidD_GetSerialNumberString(SafeFileHandle hidDeviceObject, byte[] buffer, uint bufferLength);
        #endregion

        /// <summary>
        /// GUID_DEVINTERFACE_HID, the interface class of every HID collection.
        /// </summary>
        private const string HID_GUID = "{4d1e55b2-f16f-11cf-88cb-001111000030}";

        /// <summary>
        /// A USB string descriptor holds at most 126 UTF-16 characters, plus the terminator.
        /// </summary>
        private const int SerialNumberBufferSize = 254;

        private string m_Identifier;

        // Revision range description for the target device
        private XElement m_RevisionXml;

        /// <summary>
        /// Output report length, report id byte included; read from the device on connect.
        /// </summary>
        private int m_OutputReportLength;

        /// <summary>
        /// Throws if no latchfile element is present; a missing deviceid element gives a null
        /// reference.
        /// </summary>
        public HidUsbDevice(string nameIn, string assemblyIdIn, XElement xmlDesc, string xmlPath)
            : base(nameIn, assemblyIdIn)
        {
            m_Identifier = xmlDesc.Element("deviceid").Value;
            m_LatchFiles = ReadLatchFiles(xmlDesc, xmlPath, "HID USB Device - ");
            m_RevisionXml = xmlDesc.Element("revision");
        }

        public override string Identifier
        {
            get { return m_Identifier; }
        }

        /// <summary>
        /// Opens the first present HID interface whose path holds the vendor and product ids of
        /// the device string ("Vid_0957&amp;Pid_0acd") and whose serial number is the ID. A
        /// device that reports no serial number is known by its ids alone, as is any device when
        /// the ID is empty. Off Windows no interface is listed, so this returns null.
        /// </summary>
        public override UsbDevice ConnectToUsbDevice(DeviceString devStr)
        {
            var paths = new List<string>();
            GetInterfacePaths(paths, HID_GUID);

            foreach (string path in paths)
            {
                if (path.IndexOf(devStr.Device, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                SafeFileHandle handle = HardwareDevice.CreateFile(path, FileAccess.ReadWrite, FileShare.ReadWrite,
                    IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
                if (handle.IsInvalid)
                    continue;

                string serial = ReadSerialNumber(handle);
                int reportLength;
                if ((devStr.ID.Length == 0 || serial == null || string.Equals(serial, devStr.ID, StringComparison.OrdinalIgnoreCase))
                    && TryGetOutputReportLength(handle, out reportLength))
                {
                    m_OutputReportLength = reportLength;
                    m_DeviceString = devStr;
                    m_Handle = handle;
                    m_IsConnected = true;
                    m_ExtensionString = new SuffixAllocator(AssemblyId).GetSuffix();
                    return this;
                }
                handle.Dispose();
            }
            return null;
        }

        public override bool RemoveUsbDevice()
        {
            return ReleaseConnection();
        }

        public override void MoveConnectionTo(UsbDevice targetDevice)
        {
            var hidTarget = targetDevice as HidUsbDevice;
            if (hidTarget == null)
                throw new HardwareManagerException("HidUsbDevice.MoveConnectionTo(UsbDevice): Invalid target, expect derived HidUsbDevice");

            if (m_IsConnected)
            {
                hidTarget.m_OutputReportLength = m_OutputReportLength;
            }
            MoveConnection(hidTarget);
        }

        public override bool CheckRevision(List<LatchBase> devLatches)
        {
            return CheckRevision(m_RevisionXml, devLatches);
        }

        /// <summary>
        /// Sends the LED pattern as one output report: report id 0, then the value's bytes, least
        /// significant first, as many as the report holds. Throws when no device is open or the
        /// write fails.
        /// </summary>
        public void WriteLED(uint value)
        {
            if (m_Handle == null || m_Handle.IsClosed)
                throw new HardwareManagerException("HidUsbDevice.WriteLED(): device not connected: " + Name);

            byte[] report = new byte[m_OutputReportLength];
            byte[] valueBytes = BitConverter.GetBytes(value);
            Array.Copy(valueBytes, 0, report, 1, Math.Min(valueBytes.Length, report.Length - 1));

            bool written;
            uint bytesWritten;
            using (var pin = new AutoPin(report))
            {
                written = HardwareDevice.WriteFile(m_Handle, pin.Ptr, (uint)report.Length, out bytesWritten, IntPtr.Zero);
            }
            if (!written)
            {
                throw new HardwareManagerException(String.Format("HidUsbDevice.WriteLED(): write failed: Win32 error code 0x{0:X8}",
                    Marshal.GetLastWin32Error()));
            }
        }

        /// <summary>
        /// The device's serial number string, or null when it reports none.
        /// </summary>
        private static string ReadSerialNumber(SafeFileHandle handle)
        {
            byte[] buffer = new byte[SerialNumberBufferSize];
            if (!HidD_GetSerialNumberString(handle, buffer, (uint)buffer.Length))
                return null;

            string serial = Encoding.Unicode.GetString(buffer);
            int end = serial.IndexOf('\0');
            return end < 0 ? serial : serial.Substring(0, end);
        }

        /// <summary>
        /// Reads the output report length from the HID capabilities; false when the collection
        /// has no output report.
        /// </summary>
        private static bool TryGetOutputReportLength(SafeFileHandle handle, out int length)
        {
            length = 0;
            IntPtr preparsedData;
            if (!HidD_GetPreparsedData(handle, out preparsedData))
                return false;

            try
            {
                HIDP_CAPS caps;
                if (HidP_GetCaps(preparsedData, out caps) != HIDP_STATUS_SUCCESS)
                    return false;
                length = caps.OutputReportByteLength;
            }
            finally
            {
                HidD_FreePreparsedData(preparsedData);
            }
            return length > 0;
        }
    }
}
