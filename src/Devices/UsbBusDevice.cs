/*
 * Turns one bus element of the hardware description XML into USB device objects. The constructor
 * requires a bustype child, upper-cases it, and maps it to one of four bus kinds, throwing when it
 * is missing or unknown. LoadUsbScanner later builds one device of the matching class for each
 * usbdevice child and registers it with the shared UsbScanner instance. The description element
 * and XML path kept at construction are handed to every device built.
 */
using System;

using System.Xml.Linq;

namespace HwMgr.Devices
{
    public class UsbBusDevice:HardwareDevice
    {
        public enum UsbBusType { Ftdi, Win, HID, VISA_Instrument }
        private UsbBusType m_BusType;
        /// <summary>
        /// Passed unchanged to each device built, together with that device's own usbdevice
        /// element.
        /// </summary>
        private string m_XmlPath;
        XElement m_XmlDescription;

        public UsbBusDevice(string nameIn, XElement devXml, string xmlPath)
            : base(nameIn, null)
        {
            m_XmlPath = xmlPath;
            m_XmlDescription = devXml;
            var busTypeElement = devXml.Element("bustype");
            if (busTypeElement == null)
                throw new Exception("Missing Usb Bus type: " + nameIn);

            // Upper-casing first makes "WinUsb" and "WINUSB" select the same bus type; the
            // exception message shows the upper-cased value.
            switch (busTypeElement.Value.ToUpper())
            {
                case "FTDIBUS":
                    m_BusType = UsbBusType.Ftdi;
                    break;
                case "WINUSB":
                    m_BusType = UsbBusType.Win;
                    break;
                case "USBHID":
                    m_BusType = UsbBusType.HID;
                    break;
                case "USB_VISA_INSTRUMENT":
                    m_BusType = UsbBusType.VISA_Instrument;
                    break;
                default:
                    throw new Exception("Unsupported usb bus type: " + busTypeElement.Value.ToUpper());
            }
        }

        /// <summary>
        /// The bus type fixed in the constructor selects one builder for all children; a
        /// description with no usbdevice children adds nothing.
        /// </summary>
        public void LoadUsbScanner()
        {
            if (m_BusType == UsbBusType.Ftdi)
            {
                foreach (XElement oUsbElement in m_XmlDescription.Elements("usbdevice"))
                {
                    BuildFtdiDevices(oUsbElement);
                }
            }
            else if (m_BusType == UsbBusType.Win)
            {
                foreach (XElement oUsbElement in m_XmlDescription.Elements("usbdevice"))
                {
                    BuildWinUsbDevices(oUsbElement);
                }
            }
            else if (m_BusType == UsbBusType.HID)
            {
                foreach (XElement oUsbElement in m_XmlDescription.Elements("usbdevice"))
                {
                    BuildHIDUsbDevice(oUsbElement);
                }
            }
            else if (m_BusType == UsbBusType.VISA_Instrument)
            {
                foreach (XElement oUsbElement in m_XmlDescription.Elements("usbdevice"))
                {
                    BuildInstrumentUsbDevices(oUsbElement);
                }
            }
        }

        protected void BuildFtdiDevices(XElement xml)
        {            
            // Every builder needs a name attribute and an assemblyid element on the usbdevice
            // element; if either is missing, .Value throws NullReferenceException before any
            // device is added.
            var oUsbDevice = new FtdiUsbDevice(xml.Attribute("name").Value,
                xml.Element("assemblyid").Value,
                xml,
                m_XmlPath );
            UsbScanner.Instance.AddDevice(oUsbDevice);
        }

        protected void BuildWinUsbDevices(XElement xml)
        {
            var oUsbDevice = new WinUsbDevice(xml.Attribute("name").Value,
                xml.Element("assemblyid").Value,
                xml,
                m_XmlPath);
            UsbScanner.Instance.AddDevice(oUsbDevice);
        }

        protected void BuildInstrumentUsbDevices(XElement xml)
        {
            var oUsbDevice = new InstrumentUSBDevice(xml.Attribute("name").Value,
                xml.Element("assemblyid").Value,
                xml,
                m_XmlPath);
            UsbScanner.Instance.AddDevice(oUsbDevice);
        }

        protected void BuildHIDUsbDevice(XElement xml)
        {
            var oUsbDevice = new HidUsbDevice(xml.Attribute("name").Value,
                xml.Element("assemblyid").Value,
                xml,
                m_XmlPath);
            UsbScanner.Instance.AddDevice(oUsbDevice);
        }
    }
}
