/*
 * Maps a fixed-size EEPROM header onto a USB device's EEPROM. Only a compact record (hardware id,
 * five revision bytes and one more revision byte) is kept in the chip's user area. The other
 * header fields come from a per-hardware-id template table that Init loads from an XML extensions
 * file. Init must run before write, read or GetStatus, because all three use m_InfoTable. write
 * looks up the entry for the header's id, reprograms the device's USB descriptors from it, and
 * then stores the compact record. read rebuilds a full header from the template, the stored record
 * and the serial number, and returns all 0xFF when the record is missing or unknown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Xml.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using HwMgr.Devices;
using HwMgr.Addresses.Eeprom;
using Agilent.Physics.Logging;
using System.Diagnostics;


namespace HwMgr.Addresses.Eeprom
{
    [XmlType("FT4232hHeaderEepromAddress")]
    public class FT4232hHeaderEepromAddress : EepromAddress
    {
        
        /// <summary>
        /// ConfigureDevice writes this value into the device's VendorId field.
        /// </summary>
        protected const UInt16 AGILENT_PID = 0x95F;
        /// <summary>
        /// Set with an `as` cast, so it is null when the device is of another type; the read, write
        /// and status paths all dereference it.
        /// </summary>
        protected FtdiUsbDevice m_UsbDevice;
        /// <summary>
        /// Null means the serial number is not yet known. ConfigureDevice fills it from a written
        /// header, and ReadSerialNumber fills it from the device otherwise.
        /// </summary>
        private string m_SerialNumber;
        /// <summary>
        /// Built by Init; write, read, GetStatus and Compact2Header all look ids up in it.
        /// </summary>
        private FtdiHeaderExtensionTable m_InfoTable;

        public FT4232hHeaderEepromAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            m_UsbDevice = devIn as FtdiUsbDevice;
            m_SerialNumber = null;
            m_BusType = EepromAddress.BusType.Usb;
        }

        /// <summary>
        /// A file name, resolved relative to HardwareManager.Instance.XmlDirectory by Init.
        /// </summary>
        [XmlProperty("extensions")]
        public String Extensions
        {
            get;
            set;
        }

        public override int MaxAddress
        {
            get
            {
                // Addresses 0 through size-1 cover exactly one EeHeader, matching the only
                // byteCount that read and write act on.
                return Marshal.SizeOf(typeof(EepromHeader.EeHeader)) - 1;
            }
        }

        public override int SlotValue
        {
            get
            {
                return 0;
            }
        }

        public override void Init()
        {
            base.Init();
            // Extensions must be set (from XML) before Init, since it is combined into the path
            // here.
            String extenstionConfigFile = Path.Combine(HardwareManager.Instance.XmlDirectory, Extensions);
            XDocument config;

            try
            {
                config = XDocument.Load(extenstionConfigFile);
            }
            catch (Exception exc)
            {
                // Wraps the load failure so the message names the full path that was tried.
                throw new Exception("Unable to open Extensions file: " + extenstionConfigFile, exc);
            }

            m_InfoTable = new FtdiHeaderExtensionTable();
            // Each <entry> becomes one table entry and must have hwid, partnum, assembly,
            // description, pid, power and selfpowered children; a missing one makes its `.Value`
            // access throw.
            foreach (XElement revision in config.Descendants("entry"))
            {
                // Without a revision attribute the entry stays REV_UNDEFINED and is added to the
                // base-id table instead of the exact-id table.
                UInt16 rev = EepromHeader.REV_UNDEFINED;
                if (revision.Element("hwid").Attribute("revision") != null)
                {
                    rev = Convert.ToUInt16(revision.Element("hwid").Attribute("revision").Value);
                    // The revision must fit in 5 bits (0..31). For example, 33 & ~0x1F is 32,
                    // which is non-zero. This case is only traced, and the value is still encoded
                    // below.
                    if ((rev & ~0x1F) != 0)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, String.Format("revision cannot be greater than {0}", 31));
                    }
                }

                FtdiHeaderExtensionTable.Entry entry = new FtdiHeaderExtensionTable.Entry();

                // load template eeprom header from the xml
                ushort hwid = 0;
                EepromHeader.EncodeBaseHdwId(ushort.Parse(revision.Element("hwid").Value), ref hwid);
                if (rev != EepromHeader.REV_UNDEFINED)
                {
                    EepromHeader.EncodeBdRevision(rev, ref hwid);
                }
                // The template stores the id in network (big-endian) order, matching the header
                // layout. Add and write convert it back with NetworkToHostOrder before keying or
                // looking up.
                entry.TemplateHeader.hardware_Id = (UInt16)IPAddress.HostToNetworkOrder((Int16)hwid);

                string partnum = revision.Element("partnum").Value;
                // Values of 12 or more characters are only traced, and the template keeps its
                // default partNumber.
                if (partnum.Length < 12)
                {
                    entry.TemplateHeader.partNumber = partnum;
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, String.Format("<{0}> content is too long. Content must be under {1} characters.", "partnum", 12));
                }

                string name = revision.Element("assembly").Value;
                // The same rule applies with a limit of 26: longer names are traced and left out
                // of the template.
                if (name.Length < 26)
                {
                    entry.TemplateHeader.name = name;
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, String.Format("<{0}> content is too long. Content must be under {1} characters.", "assembly", 26));
                }

                entry.Description = revision.Element("description").Value;
                // The pid is parsed as hexadecimal, so "1A2B" gives 0x1A2B. Power is decimal, and
                // selfpowered must parse as "true" or "false".
                entry.UsbPID = Convert.ToUInt16(revision.Element("pid").Value, 16);
                entry.Power = UInt16.Parse(revision.Element("power").Value);
                entry.SelfPowered = Convert.ToBoolean(revision.Element("selfpowered").Value);
                // A later entry with the same key replaces an earlier one in the chosen
                // dictionary.
                m_InfoTable.Add(entry, (rev != EepromHeader.REV_UNDEFINED));
            }
        }

        public override void write(Int32 byteCount, byte[] srcPtr, Int32 startOffset)
        {
            // Only a write of exactly one whole header does anything; any other byteCount returns
            // without touching the device.
            if (Marshal.SizeOf(typeof(EepromHeader.EeHeader)) == byteCount)
            {
                EepromHeader.EeHeader header = new EepromHeader.EeHeader(srcPtr);
                FtdiHeaderExtensionTable.Entry info;
                // The header holds the id big-endian, so it is converted to host order before the
                // table lookup.
                UInt16 hardwareId = (UInt16)IPAddress.NetworkToHostOrder((Int16)header.hardware_Id);
                info = m_InfoTable[hardwareId];
                if (info != null)
                {
                    // ConfigureDevice erases the EEPROM, so the user-area write below has to come
                    // after it.
                    this.ConfigureDevice(ref header, ref info);
                }
                else
                {
                    StringBuilder errorBuilder = new StringBuilder();
                    short revNumber = EepromHeader.ExtractBdRevision(hardwareId);
                    errorBuilder.Append("FT4232hHeaderEepromAddress::write. ");
                    errorBuilder.Append("No USB parameters exist for ");
                    errorBuilder.AppendFormat("HWID {0}, Rev {1}", hardwareId, revNumber);
                    throw new Exception(errorBuilder.ToString());
                }

                CompactHeader compactHeader = new CompactHeader();
                Header2Compact(header, ref compactHeader);

                UInt32 free;
                // The compact record is 8 bytes: a 2-byte id, 5 array bytes and 1 byte. It is
                // written only when the status is OK and at least that many user-area bytes are
                // free; otherwise the method returns without an error.
                UInt32 ftStatus = m_UsbDevice.FT_Ee_UASize(out free);
                if ((ftStatus == (UInt32)FtdiUsbDevice.FTCKERROR.FT_OK) && (Marshal.SizeOf(typeof(CompactHeader)) <= free))
                {
                    using (AutoPin writePin = new AutoPin(compactHeader))
                    {
                        // writePin.Ptr supplies the native pointer and is only used inside the
                        // using block.
                        m_UsbDevice.FT_Ee_UAWrite(writePin.Ptr, (UInt32)Marshal.SizeOf(typeof(CompactHeader)));
                    }
                }
            }
        }

        public override void read(Int32 byteCount, byte[] trgtPtr, Int32 startOffset)
        {
            // As in write, only a request for exactly one whole header is served.
            if (Marshal.SizeOf(typeof(EepromHeader.EeHeader)) == byteCount)
            {
                CompactHeader compactHeader;
                compactHeader = new CompactHeader();
                UInt32 bytesRead;
                UInt32 ftStatus = (UInt32)FtdiUsbDevice.FTCKERROR.FT_OK;
                using (AutoPin readPin = new AutoPin(compactHeader))
                {
                    ftStatus = m_UsbDevice.FT_Ee_UARead(readPin.Ptr, (UInt32)Marshal.SizeOf(typeof(CompactHeader)), out bytesRead);
                    // The native read filled the pinned memory, so the struct is rebuilt from it
                    // before the pin is released.
                    compactHeader =
                        (CompactHeader)Marshal.PtrToStructure(readPin.Ptr, typeof(CompactHeader));
                }
                // A failed or short read, or an id unknown to the table, fills the target with
                // 0xFF, the erased-memory pattern.
                if ((ftStatus == (UInt32)FtdiUsbDevice.FTCKERROR.FT_OK) && (Marshal.SizeOf(typeof(CompactHeader)) == bytesRead) &&
                    m_InfoTable.Contains((UInt16)IPAddress.NetworkToHostOrder((Int16)compactHeader.hardware_Id)))
                {

                    EepromHeader.EeHeader fullHeader = new EepromHeader.EeHeader();
                    Compact2Header(compactHeader, ref fullHeader);

                    // Copies byteCount bytes, which equals the full header size because of the
                    // check above.
                    Buffer.BlockCopy(fullHeader.ByteBuffer, 0, trgtPtr, 0, byteCount);
                }
                else
                {
                    for (int index = 0; index < byteCount; index++)    // Defaulted to an unprogrammed state
                    {
                        trgtPtr[index] = 0xFF;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same read and validity test as read, so StatusDefault here means read would
        /// return real header data instead of 0xFF.
        /// </summary>
        public override EepromAddress.Status GetStatus()
        {
            CompactHeader compactHeader;
            compactHeader = new CompactHeader();
            UInt32 bytesRead = 0;
            UInt32 ftStatus = (UInt32)FtdiUsbDevice.FTCKERROR.FT_OK;
            using (AutoPin readPin = new AutoPin(compactHeader))
            {
                ftStatus = m_UsbDevice.FT_Ee_UARead(readPin.Ptr, (UInt32)Marshal.SizeOf(typeof(CompactHeader)), out bytesRead);
                compactHeader =
                    (CompactHeader)Marshal.PtrToStructure(readPin.Ptr, typeof(CompactHeader));
            }

            if ((ftStatus == (UInt32)FtdiUsbDevice.FTCKERROR.FT_OK) && (Marshal.SizeOf(typeof(CompactHeader)) == bytesRead) &&
                m_InfoTable.Contains((UInt16)IPAddress.NetworkToHostOrder((Int16)compactHeader.hardware_Id)))
            {
                return EepromAddress.Status.StatusDefault;
            }

            return EepromAddress.Status.StatusUnprogrammed;
        }

        protected void ConfigureDevice(ref EepromHeader.EeHeader header, ref FtdiHeaderExtensionTable.Entry extensions)
        {
            FtdiUsbDevice.Ft_Program_Data FTData;
            FTData = new FtdiUsbDevice.Ft_Program_Data();

            // These blank strings of 8, 3 and 50 characters serve as buffers that FT_EERead fills
            // with the device's current values.
            string Manufacturer = new string(new char[8]);
            string ManufacturerId = new string(new char[3]);
            string Description = new string(new char[50]);

            // cache serial number
            this.CacheSerialNumber(header.serialNumber);

            FTData.Signature1 = 0x00000000;
            FTData.Signature2 = 0xffffffff;
            FTData.Version = 4;        // EEPROM structure with FT4232H extenstions
            FTData.Manufacturer = Manufacturer;
            FTData.ManufacturerId = ManufacturerId;
            FTData.Description = Description;
            FTData.SerialNumber = new string(new char[13]);

            // Read EEPROM values prior to erase and reprogram.  This is to keep the values that we do not manage.
            // If we don't do this module device name "FT4232H" will not be preserved
            uint status = m_UsbDevice.FT_EERead(ref FTData);
            // A never-programmed EEPROM is accepted, so a blank chip can still be configured.
            if (status != Ftdi.FT_OK && status != Ftdi.FT_EEPROM_NOT_PROGRAMMED)
            {
                throw new Exception("FT4232hHeaderEepromAddress::ConfigureDevice: EEPROM read failed");
            }

            FTData.VendorId = AGILENT_PID;
            FTData.ProductId = extensions.UsbPID;
            FTData.Manufacturer = "AGILENT";
            FTData.ManufacturerId = "AG";
            FTData.Description = extensions.Description;
            // This comes from the header passed to write, which was cached a few lines above.
            FTData.SerialNumber = this.m_SerialNumber;
            FTData.MaxPower = extensions.Power;
            FTData.PnP = 0x01;      // Always set.
            FTData.SelfPowered = (UInt16)((extensions.SelfPowered) ? 1 : 0);
            FTData.SerNumEnable8 = 0x1;
            FTData.USBVersionEnable = 0x1;
            FTData.USBVersion = 0x200;  // USB 2.0

            // Programming happens after the erase, using FTData, which holds the values just read
            // merged with those set above.
            m_UsbDevice.FT_EraseEe();
            m_UsbDevice.FT_EeProgram(FTData);
        }

        private void Compact2Header(CompactHeader compact, ref EepromHeader.EeHeader header)
        {
            // The lookup needs an id the table contains; read checks Contains before calling this.
            FtdiHeaderExtensionTable.Entry ext = m_InfoTable[(UInt16)IPAddress.NetworkToHostOrder((Int16)compact.hardware_Id)];

            // Starts from the template's bytes, then overlays the fields kept in the user area and
            // the serial number.
            header = new EepromHeader.EeHeader(ext.TemplateHeader.ByteBuffer);
            header.hardware_Id = compact.hardware_Id;
            header.pciMatlHwRev = compact.pciMatlHwRev;
            header.ofRevision = compact.ofRevision;
            String serNum = null;
            ReadSerialNumber(ref serNum);
            header.serialNumber = serNum;
            string serialized;
            // The result is whatever StringToHeader rebuilds from the text form of the assembled
            // header.
            EepromHeader.HeaderToString(header, out serialized);
            EepromHeader.StringToHeader(serialized, out header);
        }

        private void Header2Compact(EepromHeader.EeHeader header, ref CompactHeader compact)
        {
            compact.hardware_Id = header.hardware_Id;
            compact.pciMatlHwRev = header.pciMatlHwRev;
            compact.ofRevision = header.ofRevision;
        }

        private void ReadSerialNumber(ref String serialNumber)
        {
            // The device is only queried when no serial number is cached yet.
            if (null == m_SerialNumber)
            {
                byte[] SerialNumberArr = new byte[64];
                UInt32 pDevType = 0;
                UInt32 pDeviceID = 0;
                m_UsbDevice.FTGetDeviceInfo(ref pDevType, ref pDeviceID, SerialNumberArr, null);
                // Takes the first 12 bytes, min(64, 12), and the next line drops the last
                // character, leaving 11. For example, "ABC123456789" becomes "ABC12345678".
                m_SerialNumber = Encoding.ASCII.GetString(SerialNumberArr, 0,
                                                          Math.Min(SerialNumberArr.Length, 12));
                // trim off extra chars
                m_SerialNumber = m_SerialNumber.Substring(0, m_SerialNumber.Length - 1);
            }
            serialNumber = m_SerialNumber;
        }

        private void CacheSerialNumber(String serialNumber)
        {
            m_SerialNumber = serialNumber;
        }

        /// <summary>
        /// The record is stored in the user area in sequential layout: hardware_Id at 0,
        /// pciMatlHwRev at 2 through 6 and ofRevision at 7, 8 bytes in all.
        /// </summary>
        private struct CompactHeader
        {
            public UInt16 hardware_Id;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = (5))]
            public byte[] pciMatlHwRev;
            public byte ofRevision;
        }
    }

    /// <summary>
    /// Resolves a host-order hardware id to an Entry. An exact match in the revisioned table wins;
    /// otherwise the id's base id is looked up among entries loaded without a revision. So a base
    /// entry for id B serves every revision of B that has no revisioned entry of its own.
    /// </summary>
    public class FtdiHeaderExtensionTable
    {
        public class Entry
        {
            public EepromHeader.EeHeader TemplateHeader;
            public String Description;
            public UInt16 UsbPID;
            public UInt16 Power;
            public Boolean SelfPowered;

            /// <summary>
            /// These are the defaults for any field the XML leaves unset: hardware_Id 0xFFFF, PID
            /// 0xFFFF, power 500 and self-powered.
            /// </summary>
            public Entry()
            {
                TemplateHeader = new EepromHeader.EeHeader();
                TemplateHeader.hardware_Id = UInt16.MaxValue;
                Description = String.Empty;
                UsbPID = 0xFFFF;
                Power = 500;
                SelfPowered = true;
            }
        }

        Dictionary<UInt16, Entry> m_BaseTable = new Dictionary<UInt16, Entry>();
        Dictionary<UInt16, Entry> m_RevisionTable = new Dictionary<UInt16, Entry>();

        public Entry this[UInt16 HardwareID]
        {
            get
            {
                Entry retVal = null;
                if (m_RevisionTable.ContainsKey(HardwareID))
                {
                    retVal = m_RevisionTable[HardwareID];
                }
                else
                {
                    UInt16 baseId = (UInt16)EepromHeader.ExtractBaseHdwId(HardwareID);
                    if (m_BaseTable.ContainsKey(baseId))
                    {
                        retVal = m_BaseTable[baseId];
                    }

                }
                // The result is null when neither dictionary matches; write turns that into an
                // exception.
                return retVal;
            }
        }

        public Boolean Add(Entry newEntry, Boolean revisioned)
        {
            Dictionary<UInt16, Entry> tbl;
            // The template id is big-endian, so it is converted to host order to match the ids
            // used by lookups.
            UInt16 hardwareId = (UInt16)IPAddress.NetworkToHostOrder((Int16)newEntry.TemplateHeader.hardware_Id);
            if (revisioned)
            {
                tbl = m_RevisionTable;
            }
            else
            {
                tbl = m_BaseTable;
                // Base entries are keyed by base id alone, so the indexer's base-id fallback can
                // find them.
                hardwareId = (UInt16)EepromHeader.ExtractBaseHdwId(hardwareId);
            }
            tbl[hardwareId] = newEntry;

            return true;
        }

        /// <summary>
        /// Uses the same two-step match as the indexer, so Contains is true exactly when the
        /// indexer returns non-null.
        /// </summary>
        public Boolean Contains(UInt16 HardwareID)
        {
            if (m_RevisionTable.ContainsKey(HardwareID))
            {
                return true;
            }
            else if (m_BaseTable.ContainsKey((UInt16)EepromHeader.ExtractBaseHdwId(HardwareID)))
            {
                return true;
            }

            return false;
        }
    }
}
