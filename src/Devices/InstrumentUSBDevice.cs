using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

using HwMgr.Latches;

namespace HwMgr.Devices
{
    /// <summary>
    /// A USB instrument reached through VISA as the resource USB0::0xVID::0xPID::SERIAL::INSTR.
    /// A connection holds no session: the instrument is connected once it answers "*IDN?".
    /// </summary>
    public class InstrumentUSBDevice : UsbDevice
    {
        private string m_Identifier;

        // Revision range description for the target device
        private XElement m_RevisionXml;

        /// <summary>
        /// Throws if no latchfile element is present; a missing deviceid element gives a null
        /// reference.
        /// </summary>
        public InstrumentUSBDevice(string nameIn, string assemblyIdIn, XElement xmlDesc, string xmlPath)
            : base(nameIn, assemblyIdIn)
        {
            m_Identifier = xmlDesc.Element("deviceid").Value;
            m_LatchFiles = ReadLatchFiles(xmlDesc, xmlPath, "USB Instrument Device - ");
            m_RevisionXml = xmlDesc.Element("revision");
        }

        public override string Identifier
        {
            get { return m_Identifier; }
        }

        /// <summary>
        /// Asks the instrument named by the vendor id, product id and serial of the device string
        /// for its identity; null when it does not answer, and always off Windows.
        /// </summary>
        public override UsbDevice ConnectToUsbDevice(DeviceString devStr)
        {
            if (!NativeIoAvailable)
            {
                return null;
            }

            string resourceName = ResourceName(devStr);
            if (resourceName == null || IviDevice.QueryIdentity(resourceName) == null)
            {
                return null;
            }

            m_DeviceString = devStr;
            m_IsConnected = true;
            m_ExtensionString = new SuffixAllocator(AssemblyId).GetSuffix();
            return this;
        }

        public override bool RemoveUsbDevice()
        {
            bool wasConnected = m_IsConnected;
            HardwareBuilt = false;
            m_IsConnected = false;
            return wasConnected;
        }

        public override void MoveConnectionTo(UsbDevice targetDevice)
        {
            var instrumentTarget = targetDevice as InstrumentUSBDevice;
            if (instrumentTarget == null)
                throw new HardwareManagerException("InstrumentUSBDevice.MoveConnectionTo(UsbDevice): Invalid target, expect derived InstrumentUSBDevice");

            MoveConnection(instrumentTarget);
        }

        public override bool CheckRevision(List<LatchBase> devLatches)
        {
            return CheckRevision(m_RevisionXml, devLatches);
        }

        /// <summary>
        /// Builds USB0::0x0957::0x0ACD::SERIAL::INSTR from "Vid_0957&amp;Pid_0acd" and the ID;
        /// null when the device part does not hold both ids in hexadecimal.
        /// </summary>
        private static string ResourceName(DeviceString devStr)
        {
            ushort vendorId = 0;
            ushort productId = 0;
            bool vendorFound = false;
            bool productFound = false;
            foreach (string part in devStr.Device.Split('&'))
            {
                int separator = part.IndexOf('_');
                if (separator < 0)
                    continue;
                string key = part.Substring(0, separator);
                string value = part.Substring(separator + 1);
                if (key.Equals("Vid", StringComparison.OrdinalIgnoreCase))
                    vendorFound = ushort.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out vendorId);
                else if (key.Equals("Pid", StringComparison.OrdinalIgnoreCase))
                    productFound = ushort.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out productId);
            }
            if (!vendorFound || !productFound)
                return null;

            return String.Format("USB0::0x{0:X4}::0x{1:X4}::{2}::INSTR", vendorId, productId, devStr.ID);
        }
    }
}
