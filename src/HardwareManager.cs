using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using HwMgr.AddressHandles;
using HwMgr.Devices;
using HwMgr.Addresses;
using HwMgr.Addresses.Eeprom;
using HwMgr.Latches;
using HwMgr.Addresses.Serial;
using Agilent.PhysicsServices;

namespace HwMgr
{
    /// <summary>
    /// HardwareManager.  Singleton Instantiated manager for handling all hardware access
    /// </summary>
    public class HardwareManager
    {
        /// <summary>
        /// Shared by every instance and replaced whenever Build, AddDynamicDevice or
        /// RemoveDynamicDevice runs, so ReportError always appends to the list of the most recent
        /// call. It is null until one of those runs.
        /// </summary>
        private static List<string> m_ErrorList;
        private static HardwareManager m_Manager;
        private XDocument m_DeviceFile;
        private string m_XmlDirectory;
        private SortedDictionary<string, Latch> m_LatchList;
        private SortedDictionary<string, EepromLatch> m_EepromLatchList;
        private string[] m_Options;
        private SupportedAddressClasses m_AddressClasses;
        private ManualResetEvent m_AbortIo;
        private bool m_HardwareSimulated;
        private DeviceRegistry m_DevRegistry;
        private HardwareDiscoveryRequirementsFactory m_RequirementsFactory = null;
        private int m_DebugLevel;
        private InstrumentConfig m_InstConfig;
        private List<Tuple<SerialDevice, XElement>> m_SerialDeviceDescriptions;


        /// <summary>
        /// Constructor - Singleton created for the purpose of building the internal hardware model
        /// </summary>
        private HardwareManager() 
        {
        } //HardwareManager

        /// <summary>
        /// Singleton Instance accessor - Singleton created for the purpose of building the internal hardware model
        /// </summary>
        public static HardwareManager Instance
        {
            // Created lazily on first access. Build must run before any member that reads the
            // latch lists or the device registry.
            get 
            {
                // The manager is created on first access, not when the type loads.
                if(m_Manager == null)
                {
                    m_Manager = new HardwareManager();
                }
                return m_Manager;
            }
        }                                 

        /// <summary>
        /// Accessor - the path associated with the device file XML
        /// </summary>
        public string XmlDirectory
        {
            get { return m_XmlDirectory; }
        }

        /// <summary>
        /// The hardware discovery requirements factory
        /// </summary>
        public HardwareDiscoveryRequirementsFactory RequirementsFactory
        {
            get { return m_RequirementsFactory; }
        }

        /// <summary>
        /// Mutator - the debug trace level 
        /// </summary>
        public int DebugLevel
        {
            set { m_DebugLevel = value; }
        } // DebugLevel

        /// <summary>
        /// Accessor - the complete list of wrtieable latches
        /// </summary>
        /// <returns></returns>
        public List<Latch> Latches
        {
            // Returns a new list each time. Adding to it or removing from it leaves the manager's
            // dictionary unchanged.
            get { return m_LatchList.Values.ToList<Latch>(); }
        }

        /// <summary>
        /// Accessor - the complete list of non-writeable latches
        /// </summary>
        public List<EepromLatch> EepromLatches
        {
            // Returns a new list each time, in the sorted order of the latch names.
            get { return m_EepromLatchList.Values.ToList<EepromLatch>(); }
        }

        /// <summary>
        /// The list of all errors reported from building the latch lists.
        /// </summary>
        public List<string> ErrorList
        {
            get { return m_ErrorList; }
        }

        /// <summary>
        /// Parses the data stored in an eeprom header into a more meaningful form,
        /// to make it easier to manipulate and work with in a summary sense.
        /// Assumes that this is actually a header latch to work with.
        /// </summary>
        /// <param name="latch"></param>
        /// <returns></returns>
        public static EeHeaderAccessInfo ParseEeHeader(EepromLatch latch)
        {
            // Only header latches can be described. Every other latch gives null, and callers use
            // that to skip it.
            if (!latch.IsHeader)
            {
                return null;
            }
            EeHeaderAccessInfo newEeHdr = new EeHeaderAccessInfo();
            EepromHeader eeLatchHdr = new EepromHeader(latch);
            string headerStr;
            // When the read fails, headerStr is reset to empty so the setters below always get a
            // non-null string.
            if (!eeLatchHdr.ReadHeader(out headerStr))
            {
                // building a string so that regardless of the source, we've got a string input
                headerStr = string.Empty;
            }
            // The serial bus case is the only one where every setter must succeed. If any setter
            // fails, control falls through to the final return null. The Usb and Pci branches
            // ignore the setter results and always return an object.
            if (latch.GetBusType() == EepromLatch.BusType.SerialBus)
            {
                // The slot and subaddress both come from the one packed serial address that the
                // latch reports.
                if (newEeHdr.SetSlot(SerialAddress.SerialBusSlotAddress(latch.SlotValue())) &&
                    newEeHdr.SetSubaddress(SerialAddress.SerialBusSubAddress(latch.SlotValue())) &&
                    newEeHdr.SetBus(latch.Name) &&
                    newEeHdr.SetHeaderData(headerStr) &&
                    newEeHdr.SetHardwareIdRev(headerStr))
                {
                    newEeHdr.BusType = "Serial";
                    newEeHdr.LatchName = latch.Name;
                    newEeHdr.AssemblyName = latch.AssemblyID;
                    return newEeHdr;
                }
            }
            else if (latch.GetBusType() == EepromLatch.BusType.Usb)
            {
                newEeHdr.BusType = "Usb";
                newEeHdr.LatchName = latch.Name;
                newEeHdr.SetBus(latch.Name);
                newEeHdr.SetHeaderData(headerStr);
                newEeHdr.SetHardwareIdRev(headerStr);
                newEeHdr.AssemblyName = latch.AssemblyID;
                return newEeHdr;
            }
            else
            {
                newEeHdr.BusType = "Pci";
                newEeHdr.LatchName = latch.Name;
                newEeHdr.SetBus(latch.Name);
                newEeHdr.SetHeaderData(headerStr);
                newEeHdr.SetHardwareIdRev(headerStr);
                newEeHdr.AssemblyName = latch.AssemblyID;
                return newEeHdr;
            }
            // Reached only when the serial-bus setters above fail.
            return null;
        }

        /// <summary>
        /// public method for instantiating the hardware model
        /// </summary>
        /// <param name="path">path to the Device_File.xml</param>
        /// <param name="options">Options array for the hardware model</param>
        /// <param name="simulate">flag to indicate a simulated environment or not</param>
        /// <param name="startOptions">The flag indicating hardware discovery should
        /// be done during start up.</param>
        /// <param name="dbgLevel">Sets the trace debug level as defined by the debug structure</param>
        public void Build(string path, string[] options, 
                          bool simulatedHardware, 
                          HardwareDiscoveryRequirementsFactory reqFactory,
                          int dbgLevel)
        {
            // Every collection is rebuilt here, so calling Build again throws away the previous
            // model, latches and errors.
            m_DevRegistry = new DeviceRegistry();
            m_AbortIo = new ManualResetEvent(false);
            m_ErrorList = new List<string>();
            m_Options = options;
            m_HardwareSimulated = simulatedHardware;
            m_RequirementsFactory = reqFactory;
            m_DebugLevel = dbgLevel;

            // The address class table writes its lookup errors into the same list the manager
            // reports.
            m_AddressClasses = new SupportedAddressClasses(m_ErrorList);

            m_LatchList = new SortedDictionary<string, Latch>();
            m_EepromLatchList = new SortedDictionary<string, EepromLatch>();

            // FindSerialDevices fills this during topology parsing and ParseSerialDevices drains
            // it. It must exist before the first serial bus is parsed.
            m_SerialDeviceDescriptions = new List<Tuple<SerialDevice, XElement>>();

            m_DeviceFile = XDocument.Load(path);
            m_XmlDirectory = Path.GetDirectoryName(path);

            // Optimizing time by making sure we don't try to load a device 
            // elements description that doesn't have all the needed XmlElements.
            var devices = m_DeviceFile.Descendants("device")
                .Where(device => device.Attribute("name") != null
                    && device.Element("assemblyid") != null
                    && device.Element("revision") != null
                    && (device.Element("driver") != null || device.Element("deviceid") != null));

            // One address helper is shared by every PCI and serial-bus device built in this pass
            // and is disposed when the pass ends.
            using (PciDeviceAddressHelper pciAddrHelper = new PciDeviceAddressHelper())
            {
                // go through the list of devices - start by building PCI and Serial Devices
                foreach (XElement device in devices)
                {
                    // A device with no extension, or whose extension type is not one of the known
                    // values, is treated as plain PCI.
                    HardwareDevice.DeviceType devType = HardwareDevice.DeviceType.Pci;
                    if (device.Element("extension") != null && device.Element("extension").Attribute("type") != null)
                    {
                        if (device.Element("extension").Attribute("type").Value == "serialbus")
                        {
                            devType = HardwareDevice.DeviceType.SerialBus;
                        }
                        else if (device.Element("extension").Attribute("type").Value == "nontransparentbridge")
                        {
                            devType = HardwareDevice.DeviceType.NonTransparentBridge;
                        }
                        else if (device.Element("extension").Attribute("type").Value == "ivi")
                        {
                            devType = HardwareDevice.DeviceType.Ivi;
                        }
                    }

                    // Each description is probed as instances 0 to 8, which is nine attempts, so
                    // that several identical boards can each be found. In simulation the loop
                    // stops after the first instance is registered.
                    for (uint instance = 0; instance < 9u; instance++)
                    {
                        HardwareDevice newDev = null;
                        switch (devType)
                        {
                            case HardwareDevice.DeviceType.SerialBus:
                                int busFactor = 0;
                                if (device.Element("extension").Element("busbufferfactor") != null)
                                {
                                    // busbufferfactor is optional and defaults to 0. When present
                                    // it must be a decimal integer, or Int32.Parse throws and
                                    // Build fails.
                                    busFactor = Int32.Parse(device.Element("extension").Element("busbufferfactor").Value);
                                }

                                newDev = new SerialBusDevice(device.Attribute("name").Value, device.Element("driver").Value, 
                                                             instance, device.Element("assemblyid").Value, 
                                                             Int32.Parse(device.Element("revision").Value), busFactor, pciAddrHelper);
                                // Simulation mode is forced before the HardwareFound check, so in
                                // simulation the device is always parsed even though no board
                                // answered.
                                if (m_HardwareSimulated)
                                {
                                    newDev.ForceSimulationMode();
                                }
                                if (newDev.HardwareFound || m_HardwareSimulated)
                                {
                                    ParseSerialDevices((SerialBusDevice)newDev, device.Element("extension"));
                                }
                                break;

                            case HardwareDevice.DeviceType.NonTransparentBridge:
                                newDev = new PciDevice(device.Attribute("name").Value, device.Element("driver").Value, 
                                                       instance, device.Element("assemblyid").Value, 
                                                       Int32.Parse(device.Element("revision").Value), pciAddrHelper);
                                if (m_HardwareSimulated)
                                {
                                    newDev.ForceSimulationMode();
                                }
                                if (newDev.HardwareFound || m_HardwareSimulated)
                                {
                                    ParsePciDevice((PciDevice)newDev, device);
                                }                                
                                break;

                            case HardwareDevice.DeviceType.Ivi:
                                // For IVI descriptions, deviceid is read as hexadecimal. The PCI
                                // revision values elsewhere are read as decimal.
                                int hwId = Convert.ToInt32(device.Element("deviceid").Value, 16);
                                // IVI devices are built only once, on instance 0. Later instances
                                // never construct a new device.
                                if (instance > 0)
                                {
                                    string assemblyName = device.Element("assemblyid").Value;
                                    IviDevice ivi = GetIviDevice(assemblyName, "_0");

                                    if((ivi != null) && (ivi.AssemblyId == assemblyName))
                                    {
                                        // This continue applies to the enclosing for loop. It
                                        // moves to the next instance without reaching the
                                        // registration block.
                                        continue; // skip all instances except 0, only need to build single instance, but need not report out an error 
                                    }
                                    // This break leaves only the switch. newDev is still null, so
                                    // nothing is registered for this instance either.
                                    break;
                                }
                                    
                                newDev = new IviDevice(device.Attribute("name").Value,
                                                        device.Element("assemblyid").Value, hwId);
                                if (m_HardwareSimulated) { newDev.ForceSimulationMode(); }

                                if (newDev.HardwareFound || m_HardwareSimulated)
                                {   ParseIviDevice((IviDevice)newDev, device);   }
                                break;

                            default:
                                newDev = new PciDevice(device.Attribute("name").Value, device.Element("driver").Value, 
                                                       instance, device.Element("assemblyid").Value, 
                                                       Int32.Parse(device.Element("revision").Value), pciAddrHelper);
                                if (m_HardwareSimulated)
                                {
                                    newDev.ForceSimulationMode();
                                }
                                if (newDev.HardwareFound || m_HardwareSimulated)
                                {
                                    ParsePciDevice((PciDevice)newDev, device);
                                }
                                break;
                        }

                        // newDev stays null only on the IVI path for instances above 0.
                        if (newDev != null)
                        {
                            // A real device is registered only when it was both found and fully
                            // built. ParsePciDevice clears HardwareBuilt on any revision mismatch
                            // or NTB bind failure. In simulation, every constructed device is
                            // registered.
                            if ((newDev.HardwareFound && newDev.HardwareBuilt) || m_HardwareSimulated)
                            {
                                m_DevRegistry.AddDevice(newDev);
                                if (m_HardwareSimulated)
                                {
                                    // don't look for device on different instances
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // for each usb type element, instantiate a UsbBusDevice
            foreach(XElement device in m_DeviceFile.Descendants("device").Where(device => device.Attribute("name")!=null
                                                            && device.Attribute("type")!=null
                                                            && device.Attribute("type").Value=="usb"
                                                            && device.Element("bustype")!=null))
                                                            
            {
                UsbBusDevice dev = new UsbBusDevice(device.Attribute("name").Value, device, m_XmlDirectory);
                dev.LoadUsbScanner();
            }

            // InstrumentConfig is given the live latch dictionaries. Latches added or removed
            // later through the dynamic device calls are therefore the ones it sees.
            m_InstConfig = new InstrumentConfig(m_LatchList, m_EepromLatchList);
        }
        
        /// <summary>
        /// Accessor - returns a latch corresponding to the name or null if it does not exist
        /// </summary>
        /// <param name="latchName"></param>
        /// <returns></returns>
        public Latch GetLatch(string latchName) 
        {
            // A missing name gives null instead of the KeyNotFoundException the indexer would
            // throw.
            if (m_LatchList.ContainsKey(latchName))
            {
                return m_LatchList[latchName];
            }
            return null;
        }

        /// <summary>
        /// Accessor - returns a latch corresponding to the name or null if it does not exist
        /// </summary>
        /// <param name="latchName"></param>
        /// <returns></returns>
        public EepromLatch GetEepromLatch(string latchName)
        {
            if (m_EepromLatchList.ContainsKey(latchName))
            {
                return m_EepromLatchList[latchName];
            }
            return null;
        }

        /// <summary>
        /// Accessor - returns a string array containing the header information from each of the PCI devices
        /// </summary>
        /// <returns></returns>
        public List<ManagedEepromHeader> GetLocalBusAssemblies()
        {
            // When there are no header latches, the result is an empty list, not null.
            // GetEepromHeaders returns null in the same situation.
            List<ManagedEepromHeader> assyHeaders = new List<ManagedEepromHeader>();
            List<EeHeaderAccessInfo> info = new List<EeHeaderAccessInfo>();
            // The registry is null until Build has run.
            if(m_DevRegistry == null || !GetEeHeaderAccessInfo(info))
            {
                return assyHeaders;
            }

            foreach (EeHeaderAccessInfo eeAccessInfo in info)
            {
                assyHeaders.Add(new ManagedEepromHeader(eeAccessInfo));
            }

            foreach(HardwareDevice device in m_DevRegistry.Devices)
            {
                string ext = device.ExtensionString;
                // Only five-character extension strings are treated as serial-bus positions. The
                // first character is skipped, then one digit gives the bus, two the slot and one
                // the subaddress. For example, after the first character, "1052" gives bus 1, slot
                // 5, subaddress 2.
                if (ext.Length == 5)
                {
                    // If the eeAccessInfo list doesn't already have this extension string
                    // then add it
                    bool found = false;
                    // Convert.ToInt32 throws if these characters are not digits.
                    int bus = Convert.ToInt32(ext.Substring(1,1));
                    int slot = Convert.ToInt32(ext.Substring(2,2));
                    int sub = Convert.ToInt32(ext.Substring(4,1));
                    foreach(EeHeaderAccessInfo eeaccess in info)
                    {
                        if(eeaccess.Bus == bus && eeaccess.Slot == slot && eeaccess.Subaddress == sub)
                        {
                            found = true;
                            break;
                        }
                    }
                    
                    // A serial device is added here only when no EEPROM header latch already
                    // reports the same bus, slot and subaddress, so each position is listed once.
                    if(!found)
                    {
                        // This must be a COM -> Usb -> EConnect component chain
                        // need to add it to the list, but we don't have all the
                        // information, so we'll need to get some from the XML
                        // fortunately, it's just stuff that we don't record in the
                        // headers for these assemblies anyway
 
                        // extension should be constructed as another serial bus type
                        // because that's close enough to a description of how it's connected to 
                        // the usb device
                        short hwId =(short)device.HardwareId;
                        short bdrev = (short)device.BoardRevision;
                        // ext is replaced by the formatted hardware id and revision string, which
                        // becomes the HardwareIdString below.
                        EeHeaderAccessInfo.FormatHdwIdAsString(hwId, bdrev, ref ext);

                        ManagedEepromHeader newmanhdr = new ManagedEepromHeader();
                        newmanhdr.Bus = bus;
                        newmanhdr.Slot = slot;
                        newmanhdr.SubAddress = sub;
                        newmanhdr.HeaderString = "";
                        newmanhdr.HardwareIdString = ext;
                        newmanhdr.BusType = "Serial";
                        newmanhdr.AssemblyName = device.AssemblyId;
                        newmanhdr.LatchName = "";
                        assyHeaders.Add(newmanhdr);
                    }
                }
                
            }

            // IVI headers always go last, after the EEPROM and serial entries.
            AddIviDeviceHeaders(assyHeaders);

            return assyHeaders;
        } // GetLocalBusAssemblies

        /// <summary>
        /// Accessor - returns a string array containing the assembly ID + trailing extension information for caching somewhere like the ConfigPack
        /// </summary>
        /// <returns></returns>
        public string[] GetAssemblyIDs()
        {
            List<string> assemblyList = new List<string>();

            // Unlike the other accessors, this one throws before Build instead of returning an
            // empty result.
            if (m_DevRegistry == null)
            {
                throw new Exception("HardwareManager.GetAssemblyIDs - Failed to retrieve HW information");
            }

            foreach (HardwareDevice dev in m_DevRegistry.Devices)
            {
                StringBuilder result = new StringBuilder();
                // Each entry is the assembly id followed directly by the extension string, with no
                // separator.
                result.Append(dev.AssemblyId);
                result.Append(dev.ExtensionString);
                assemblyList.Add(result.ToString());
            }
            // Add VISA device to list
            assemblyList.Add("VISA_INTERFACE_1");

            return assemblyList.ToArray();            
        }

        /// <summary>
        /// Accessor - returns the device file location for the given device and optional instance passed in, null if instance does not exist
        /// Format is: <driver_name>:<device_instance>
        /// </summary>
        /// <param name="deviceName">The name of the device for which the device file will be returned</param>
        /// <param name="suffix">Accepts a string representing the device instance and extension matching the device name, returns the full device path</param>
        /// <returns></returns>
        public string GetFullDeviceFileName(string deviceName, string suffix)
        {
            // cast the PCI device and gather the device path
            PciDevice extension = GetPciDevice(deviceName, suffix);
            // The result has the form "<device path>:<instance>", for example "path:2" for
            // instance 2. It is null when no device matches.
            if (extension != null)
            {
                string devicePath = extension.DevicePath;
                uint instance = extension.Instance;
                return String.Format("{0}:{1}", devicePath, instance);              
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Accessor - returns the device path for the given device and optional instance passed in, null if instance does not exist
        /// Format is: <NTB_path_name>
        /// </summary>
        /// <param name="deviceName">The name of the device for which the device file will be returned</param>
        /// <param name="suffix">Accepts a string representing the device instance and extension matching the device name, returns the full device path</param>
        /// <returns></returns>
        public string GetDevicePathName(string deviceName, string suffix)
        {
            // cast the PCI device and gather the device path
            PciDevice extension = GetPciDevice(deviceName, suffix);
            if (extension != null)
            {
                // Only devices whose extension is a non-transparent bridge have a path name. Any
                // other match gives null.
                NonTransparentBridgeDevice ntbDev = extension.ExtensionInfo as NonTransparentBridgeDevice;
                if (ntbDev != null)
                {
                    return ntbDev.PathName;
                }
            }
            return null;
        }

        /// <summary>
        /// Accessor - returns the PciDevice class associated with with the assembly id and
        /// optional suffix string
        /// </summary>
        /// <param name="assembly">Accepts a unique assembly ID and returns the hardware device object</param>
        /// <param name="suffix">Accepts a string representing the device instance and extension matching the assembly ID, returns the hardware device object</param>
        /// <returns></returns>
        public PciDevice GetPciDevice(string assembly, string suffix)
        {
            // The first device with the right assembly id becomes the default. A later device
            // replaces it only if its extension string matches the suffix. When several match, the
            // last one wins.
            PciDevice extension = null;

            // Throws NullReferenceException if Build has not run.
            foreach (HardwareDevice dev in m_DevRegistry.Devices)
            {
                if (dev is PciDevice || dev is SerialDevice)
                {
                    if (dev.AssemblyId == assembly)
                    {
                        if (extension == null)
                        {
                            // For a serial device, the PCI device returned is the serial bus it
                            // hangs off, not the serial device itself.
                            if(dev is SerialDevice)
                            {
                                extension = ((SerialDevice)dev).SerialBus;
                            }
                            else { extension = dev as PciDevice; }
                        }
                        else
                        {
                            string extstr = dev.ExtensionString;
                            // The extension string is compared without its first character against
                            // the suffix, for the extension length minus one characters. The first
                            // match never goes through this comparison.
                            if (String.Compare(extstr, 1, suffix, 0, extstr.Length - 1) == 0)
                            {
                                if (dev is SerialDevice)
                                {
                                    extension = ((SerialDevice)dev).SerialBus;
                                }
                                else { extension = dev as PciDevice; }
                            }
                        }
                    }
                }
            }
            return extension;
        }

        /// <summary>
        /// Accessor - returns the PciDevice extension class associated with with the assembly id and
        /// optional suffix string
        /// </summary>
        /// <param name="assembly">Accepts a unique assembly ID and returns the hardware device object</param>
        /// <param name="suffix">Accepts a string representing the device instance and extension</param>
        /// <returns></returns>
        public HardwareDevice GetPciDeviceExtension(string assembly, string suffix)
        {
            PciDevice ext = GetPciDevice(assembly, suffix);
            if(ext == null)
            {
                return null;
            }
            return ext.ExtensionInfo;
        }

        /// <summary>
        /// Accessor - returns the IviDevice class associated with with the assembly id and
        /// optional suffix string
        /// </summary>
        /// <param name="assembly">Accepts a unique assembly ID and returns the IVI device object</param>
        /// <param name="suffix">Accepts a string representing the device instance and extension matching the assembly ID, returns the IVI device object</param>
        /// <returns></returns>
        public IviDevice GetIviDevice(string assembly, string suffix)
        {
            // Uses the same selection as GetPciDevice: the first match is the default, and later
            // matches win only when their suffix agrees.
            IviDevice extension = null;

            foreach (HardwareDevice dev in m_DevRegistry.Devices)
            {
                if (dev is IviDevice)
                {
                    if (dev.AssemblyId == assembly)
                    {
                        if (extension == null)
                        {
                            extension = (IviDevice)dev;
                        }
                        else
                        {
                            string extstr = dev.ExtensionString;
                            // Build calls this with "_0" to find an already built IVI instance 0.
                            if (String.Compare(extstr, 1, suffix, 0, extstr.Length - 1) == 0)
                            {
                                extension = (IviDevice)dev;
                            }
                        }
                    }
                }
            }
            return extension;
        }

        /// <summary>
        /// Returns the IVI devices in registry order.
        /// </summary>
        private List<IviDevice> GetIviDevices()
        {
            var lst = new List<IviDevice>();

            foreach (var dev in m_DevRegistry.Devices)
            {
                if (dev is IviDevice)
                {
                    lst.Add((IviDevice)dev);
                }
            }

            return lst;
        }

        /// <summary>
        /// Accessor - returns a list of EeHeaderReadWrite_t classes that provide useful 
        /// information about the EE header and it's location as well as
        /// allow writing of the data back
        /// </summary>
        /// <param name="info">list to be filled with EeHeaderReadWrite_t</param>
        public bool GetEeHeaderAccessInfo(List<EeHeaderAccessInfo> info)
        {
            // clears out the list so that it only has existing data, no leftovers.
            info.Clear();
            if (m_EepromLatchList != null)
            {
                // The latches are visited in name order, because the dictionary is sorted.
                foreach (EepromLatch latch in m_EepromLatchList.Values)
                {
                    EeHeaderAccessInfo readWrite = ParseEeHeader(latch);
                    if (readWrite != null)
                    {
                        info.Add(readWrite);
                    }
                }
            }
            // If info has anything in it, then return true
            if(info.Count > 0)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Accessor - Gets a list of Eeprom headers by using the EeHeaderAccessInfo, normalizes
        /// these into a more useful class.
        /// </summary>
        /// <returns>Managed EepromHeader List</returns>
        public List<ManagedEepromHeader> GetEepromHeaders()
        {
            List<EeHeaderAccessInfo>  info = new List<EeHeaderAccessInfo>();
            // No header latches means null, not an empty list. Because of that, IVI headers are
            // not returned either in that case.
            if(!GetEeHeaderAccessInfo(info))
            {
                return null;
            } 
            List<ManagedEepromHeader> mhdrList = new List<ManagedEepromHeader>();
            foreach (EeHeaderAccessInfo access in info)
            {
                mhdrList.Add(new ManagedEepromHeader(access));
            }
            // IVI devices have no EEPROM latch, so their headers are made up from device
            // properties and appended.
            AddIviDeviceHeaders(mhdrList);            
            return mhdrList;
        } // GetEepromHeaders

        /// <summary>
        /// Method - writes to the EE header a string provided
        /// </summary>
        /// <param name="name">name of the header latch</param>
        /// <param name="data">string of data to write</param>
        /// <returns>false if this is not a header latch or fails otherwise</returns>
        public bool EeHeaderWrite(string name, string data)
        {
            bool ret = false;
            // An unknown name or a non-header latch returns false without writing anything.
            if (m_EepromLatchList != null && m_EepromLatchList.ContainsKey(name))
            {
                EepromLatch latch = m_EepromLatchList[name];
                if (latch.IsHeader)
                {
                    EepromHeader hdr = new EepromHeader(latch);
                    ret = hdr.WriteHeader(data);
                }
            }
            return ret;
        }

        /// <summary>
        /// Method - write to the EE header via the slot and sub address and a string provided
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="subAdrs"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool EeHeaderWrite(int slot, int subAdrs, string data)
        {
            bool ret = false;
            // Before Build, this returns false without writing.
            if (m_InstConfig != null)
            {
                // Slot and subaddress are packed into the single serial address that
                // InstrumentConfig is keyed by.
                int address = SerialAddress.SerialBusAddress(slot, subAdrs);
                ret = m_InstConfig.SetInfo(address, data);
            }
            return ret;
        }

        /// <summary>
        /// Method - write to the EE header via the assembly ID and a string provided
        /// </summary>
        /// <param name="assemblyName"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool EeHeaderWrite(string assemblyName, string data, int instance)
        {
            bool ret = false;
            if (m_InstConfig != null)
            {
                ret = m_InstConfig.SetInfo(assemblyName, data, instance);
            }
            return ret;
        }

        /// <summary>
        /// Method - reads from the EE header
        /// </summary>
        /// <param name="name">name of the header latch</param>
        /// <param name="target">string to return with the data in it</param>
        /// <returns>false if this is not a header latch or fails otherwise</returns>
        public bool EeHeaderRead(string name, out string target)
        {
            bool ret = false;
            // target is empty, not null, whenever false is returned.
            target = string.Empty; 
            if (m_EepromLatchList != null && m_EepromLatchList.ContainsKey(name))
            {
                EepromLatch latch = m_EepromLatchList[name];
                if (latch.IsHeader)
                {
                    EepromHeader hdr = new EepromHeader(latch);
                    ret = hdr.ReadHeader(out target);
                }
            }
            return ret;
        }

        /// <summary>
        /// Method - Accessor to the EepromLatches
        /// </summary>
        /// <returns></returns>
        public SortedDictionary<string, EepromLatch> GetLatchList()
        {
            // This returns the live dictionary. Changing it changes the manager's own EEPROM latch
            // set.
            return m_EepromLatchList;
        }


        /// <summary>
        /// Method - read from the EE header via the slot and sub address and a string provided
        /// </summary>
        /// <param name="slot"></param>
        /// <param name="subAddress"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public bool EeHeaderRead(int slot, int subAddress, out string target)
        {
            bool ret = false;
            target = string.Empty; 
            // Slot and subaddress are packed the same way latches report SlotValue, so the two can
            // be compared directly.
            int address = SerialAddress.SerialBusAddress(slot, subAddress);
            if (m_EepromLatchList != null)
            {
                foreach (EepromLatch latch in m_EepromLatchList.Values)
                {
                    // Only the first header latch at this address is read.
                    if (latch.IsHeader && latch.SlotValue() == address)
                    {
                        EepromHeader hdr = new EepromHeader(latch);
                        ret = hdr.ReadHeader(out target);
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Addes the IVI device header infomration from registry to the list
        /// </summary>
        /// <param name="headerList"></param>
        private void AddIviDeviceHeaders(List<ManagedEepromHeader> headerList)
        {
            var iviDevLst = GetIviDevices();

            for (int idx = 0; idx < iviDevLst.Count; ++idx)
            {
                var iviDev = iviDevLst[idx];

                // The made-up header is comma separated: hardware id, board revision, model,
                // serial, "000", "A", assembly id, 0, 0.
                StringBuilder headerStr = new StringBuilder();
                headerStr.Append(iviDev.HardwareId);
                headerStr.Append(",");
                headerStr.Append(iviDev.BoardRevision);
                headerStr.Append(",");
                headerStr.Append(iviDev.Model);
                headerStr.Append(",");
                headerStr.Append(iviDev.Serial);
                headerStr.Append(",");

                // An appbommgr restart is needed if any licenses (added or rotated) are present on HW.
                // It should NOT be required for equipment that has a valid license present at appbommgr startup;
                // equipment or a license must first be absent, then come back present in order to check out for the
                // first time without restart.

                // The following call has been changed to return 0 as the number of licenses found in the equipment.
                // 99% of SAs will have no licenses in them at the factory, and this information is only used to help
                // serialize the license checkout process in SA software (preventing the equipment from running out of licenses
                // in a parallel checkout process), so it's no big deal if this doesn't return the right count, it'll just result
                // in having to be built into the backend strings, which must be done for all instruments.
                headerStr.Append("000");

                // The fields after the license count are fixed. Only the assembly id comes from
                // the device.
                headerStr.Append(",");
                headerStr.Append("A");
                headerStr.Append(",");
                headerStr.Append(iviDev.AssemblyId);
                headerStr.Append(",");
                headerStr.Append(0);
                headerStr.Append(",");
                headerStr.Append(0);

                var mgrHdr = new ManagedEepromHeader();

                // IVI headers carry no bus position, so bus, slot and subaddress are all zero, and
                // the bus type is reported as Pci.
                mgrHdr.Bus = 0;
                mgrHdr.Slot = 0;
                mgrHdr.SubAddress = 0;
                mgrHdr.HeaderString = headerStr.ToString();
                // For example, hardware id 12 with revision 3 gives "12.3".
                mgrHdr.HardwareIdString = iviDev.HardwareId.ToString() + "." + iviDev.BoardRevision.ToString();
                mgrHdr.BusType = "Pci";
                mgrHdr.AssemblyName = iviDev.AssemblyId;
                mgrHdr.LatchName = "";

                headerList.Add(mgrHdr);
            }
        }

        ///
        /// Method - aborts any hw manager IO that is waiting on a condition
        ///
        public bool AbortIO()
        {
            // The event is set and never reset here. Every address that got this handle sees the
            // abort from then on, until Build creates a new event.
            return m_AbortIo.Set();
        } // AbortIO

       
        /// <summary>
        /// Add Usb or Pci-Ntb Device to the device tree
        /// </summary>
        /// <param name="deviceString">device string of device to add
        ///                            Format is: 
        ///                            for USB: USB,HwMfg:HardwareName:BoardRev,HwMfg::EeVersion,*:SerialNrString where HwManf::EeVersion is optional
        ///                            for NTB: PCI_NTB,pciVendorId:pciDeviceId:nonTransVendorId:nonTransDevId:subsystemVendorId:subsystemDeviceId:nonTransSubsytemVendorId:nonTransSubsystemDeviceId:busNumber:deviceNumber:functionNumber:slotId
        /// </param>
        /// <returns></returns>
        public string[] AddDynamicDevice(string deviceString)
        {
            DeviceString info = DeviceString.Construct(deviceString);
            // A new error list is made for each call. ReportError from code running during this
            // call writes into it, and the array returned holds only this call's errors.
            m_ErrorList = new List<string>();
            if (info.Bus == "USB")
            {
                List<UsbDevice> usbDevs = UsbScanner.Instance.ConnectToDevice(info);
                // usbDevs[0] is read before the loop, so an empty non-null list throws here.
                if (usbDevs!=null && usbDevs[0].IsConnected)
                {
                    // Candidates are tried in order. The first one whose latches pass the revision
                    // check is registered, and the rest are left alone.
                    for (int i = 0; i < usbDevs.Count; i++)
                    {
                        UsbDevice usbDev = usbDevs[i];
                        List<LatchBase> newLatches = new List<LatchBase>();

                        foreach (string latchFile in usbDev.LatchFiles)
                        {
                            // Latches are parsed before the device is registered so the revision
                            // can be checked against them. On a mismatch they are dropped without
                            // being saved.
                            newLatches.AddRange(ParseLatchFile(usbDev, latchFile, new object()));
                        }
                        if (usbDev.CheckRevision(newLatches))
                        {
                            m_DevRegistry.AddDevice(usbDev);
                            // The device is registered before its latches are saved, so the device
                            // shows in the registry even if some latch names turn out to be
                            // duplicates.
                            SaveLatches(newLatches);
                            break;
                        }
                        else
                        {
                            if (i < (usbDevs.Count - 1))
                            {
                                // if there are multiple usb devices with the same ID and multiple
                                // revisions we need to connect to them all at once so that we can
                                // find the right device to connect to.
                                usbDev.MoveConnectionTo(usbDevs[i + 1]);
                            }
                            else
                            {
                                // All connections have been checked and don't match versions.
                                m_ErrorList.Add("Unable to construct Usb device with this version: " + deviceString);
                            }
                        }
                    }
                }
                else if (!m_HardwareSimulated)
                {
                    m_ErrorList.Add("Unable to connect to Usb Device: " + deviceString);
                }
            }
            else if (info.Bus == "PCI_NTB")
            {
                PciDevice pciDev = PciNtbDeviceMapper.MapDevice(new PciDeviceString(info), m_DevRegistry.Devices);
                // A device whose hot plug is already active is skipped silently, so adding it
                // twice does not rebind it.
                if (pciDev != null && !PciNtbDeviceMapper.HotPlugActive(pciDev))
                {
                    try
                    {
                        // Any exception while binding counts as a failed build, so the device is
                        // neither registered nor given latches.
                        pciDev.HardwareBuilt = ConnectNtbAndBind(pciDev);
                    }
                    catch (Exception)
                    {
                        pciDev.HardwareBuilt = false;
                    }
                    if (pciDev.HardwareBuilt)
                    {
                        // register it with the hardware registry
                        m_DevRegistry.AddDevice(pciDev);
                        // Need to create the latches for this device
                        foreach (string latchFile in ((NonTransparentBridgeDevice)pciDev.ExtensionInfo).LatchFiles)
                        {
                            SaveLatches(ParseLatchFile(pciDev, latchFile, new object()));
                        }
                    }
                    else
                    {
                        m_ErrorList.Add("Unable to bind Pci-Ntb Device: " + deviceString);
                    }
                }
                else if (pciDev == null)
                {
                    m_ErrorList.Add("Unable to map Pci-Ntb Device: " + deviceString);
                }
            }
            else
            {
                m_ErrorList.Add(String.Format("Unsupported bus type: {0} - {1}", info.Bus, deviceString));
            }
            
            // An empty array means the add succeeded.
            return m_ErrorList.ToArray();
        }

        /// <summary>
        /// Remove Usb or Pci-Ntb Device from the device tree
        /// </summary>
        /// <param name="deviceString">device string of device to add
        ///                            Format is: 
        ///                            for USB: USB,HwMfg:HardwareName:BoardRev,HwMfg::EeVersion,*:SerialNrString where HwManf::EeVersion is optional
        ///                            for NTB: PCI_NTB,pciVendorId:pciDeviceId:nonTransVendorId:nonTransDevId:subsystemVendorId:subsystemDeviceId:nonTransSubsytemVendorId:nonTransSubsystemDeviceId:busNumber:deviceNumber:functionNumber:slotId
        /// </param>
        /// <returns></returns>
        public string[] RemoveDynamicDevice(string deviceString)
        {
            DeviceString info = DeviceString.Construct(deviceString);
            m_ErrorList = new List<string>();
            if (info.Bus == "USB")
            {
                UsbDevice usbDevice = m_DevRegistry.FindUsbDevice(info);
                if (usbDevice != null)
                {
                    // Latches are removed before the device is removed, while the device still
                    // holds its latch file list and extension string.
                    m_ErrorList.AddRange(RemoveLatches(usbDevice));
                    usbDevice.RemoveUsbDevice();
                    m_DevRegistry.RemoveDevice(usbDevice);
                }
                else
                {
                    m_ErrorList.Add("Device not found in active list: " + info.ID);
                }
            }
            else if (info.Bus == "PCI_NTB")
            {
                // find the ntb device associated with this deviceString
                PciDeviceString pciInfo = new PciDeviceString(info);
                PciDevice pciDevice = m_DevRegistry.FindNtbDevice(pciInfo);
                if (pciDevice != null)
                {
                    // make sure it's hotpluggable
                    NonTransparentBridgeDevice ntbDev = pciDevice.ExtensionInfo as NonTransparentBridgeDevice;
                    if (ntbDev != null && ntbDev.IsHotplugEnabled())
                    {
                        // The NTB device stays in the registry. Only its hot plug state is
                        // cleared, so its latches are kept.
                        ntbDev.SetHotPlugState(false);
                    }
                    else
                    {
                        m_ErrorList.Add("Device not found in active list: " + info.ID);
                    }
                }
                else
                {
                    m_ErrorList.Add("Device not found in active list: " + info.ID);
                }
            }
            return m_ErrorList.ToArray();
        }

        /// <summary>
        /// Method - allows static 'Utility Classes' to add errors to the main manager error list
        /// </summary>
        /// <param name="error"></param>
        internal static void ReportError(string error)
        {
            // Throws NullReferenceException if no Build or dynamic device call has created the
            // list yet.
            m_ErrorList.Add(error);
        }

        /// <summary>
        /// Method - static call to build an XML document element from an address and an XElement
        /// </summary>
        /// <param name="addressType"></param>
        /// <param name="addressInfo"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        internal static string[] CheckForOrphanedElements(Type addressType, XElement addressInfo)
        {
            List<string> errors = new List<string>();

            ArrayList xmlTagList = new ArrayList();

            // Only public properties that carry XmlProperty define the allowed child tags.
            PropertyInfo[] properties = addressType.GetProperties();

            foreach (PropertyInfo prop in properties)
            {
                object[] attributes = prop.GetCustomAttributes(typeof(XmlProperty), true);
                // should only have one.

                foreach (XmlProperty xmlprop in attributes)
                {
                    xmlTagList.Add(xmlprop.XmlTag);
                }
            }

            // add latch default
            xmlTagList.Add("latch");

            // compare each Xelement 
            foreach (XElement dataElement in addressInfo.Elements())
            {
                if (!xmlTagList.Contains(dataElement.Name.LocalName))
                {
                    // The XML is only reported, never changed. Unknown elements are otherwise
                    // ignored by ParseXmlToProperty.
                    errors.Add(String.Format("Orphaned element {0} for address {1}", dataElement.Name.LocalName,
                                             addressType.ToString()));
                }
            }

            return errors.ToArray();
        }

        /// <summary>
        /// Method - parses the xml elements to properties
        /// </summary>
        /// <param name="element"></param>
        /// <param name="elementType"></param>
        /// <param name="elementInfo"></param>
        /// <param name="errors"></param>
        /// <returns></returns>
        internal static bool ParseXmlToProperty(object element, Type elementType, XElement elementInfo, out string[] errors)
        {
            List<string> errorList = new List<string>();

            PropertyInfo[] properties = elementType.GetProperties();

            // Only public properties with XmlProperty are filled. Other child elements are ignored
            // here.
            foreach (PropertyInfo prop in properties)
            {
                object[] attributes = prop.GetCustomAttributes(typeof(XmlProperty), true);
                // should only have one.

                foreach (XmlProperty xmlprop in attributes)
                {
                    // When a tag appears several times, the setter is called once per element, so
                    // the last element's value is the one kept.
                    foreach (XElement dataElement in elementInfo.Elements(xmlprop.XmlTag))
                    {

                        // Assumes every tagged property has a public setter. A read-only tagged
                        // property makes GetSetMethod return null.
                        MethodInfo methodInfo = prop.GetSetMethod();
                        ParameterInfo[] paramInfo = methodInfo.GetParameters();

                        // A string converter is tried first, so it takes priority over one that
                        // accepts the whole XElement.
                        if (TypeDescriptor.GetConverter(paramInfo[0].ParameterType).CanConvertFrom(typeof (string)))
                        {
                            // A value the converter cannot parse throws and is not gathered into
                            // errorList.
                            object converted =
                                TypeDescriptor.GetConverter(paramInfo[0].ParameterType).ConvertFrom(dataElement.Value);
                            methodInfo.Invoke(element, new object[] {converted});
                        }
                        else if (TypeDescriptor.GetConverter(paramInfo[0].ParameterType).CanConvertFrom(typeof(XElement)))
                        {
                            object converted =
                                TypeDescriptor.GetConverter(paramInfo[0].ParameterType).ConvertFrom(dataElement);
                            methodInfo.Invoke(element, new object[] {converted});
                        }
                        else
                        {
                            errorList.Add(String.Format("Can't convert string to {0}", paramInfo[0].ParameterType.ToString()));
                        }
                    }
                }
            }
            // errors is null on success and holds one message per unconvertible property on
            // failure.
            if (errorList.Count > 0)
            {
                errors = errorList.ToArray();
                return false;
            }
            errors = null;
            return true;
        }
        
        /// <summary>
        /// Method-build latches given the addresses, latch name must be unique however
        /// header type will be unique and be built as such
        /// </summary>
        /// <param name="addr">address for the latch to map</param>
        /// <param name="lockObject">lock object to gaurd against multithreaded latch access</param>
        /// <param name="device">hardware device for appending to latch names</param>
        /// <param name="latchDefinition">latch definition</param>
        /// <param name="isHeader">out - if this latch is a header latch</param>
        /// <returns></returns>
        private static EepromLatch ParseAndCreateEepromLatch(IEepromAddress[] addresses,
                                                             Object lockObject,
                                                             HardwareDevice devIn,
                                                             XElement latchDefinition,
                                                             out bool isHeader)
        {
            EepromLatch newLatch = null;
            isHeader = false;
            // The header element is optional and defaults to false. When present, it must be
            // "true" or "false" with any casing, or Boolean.Parse throws.
            if (latchDefinition.Element("header") != null)
            {
                isHeader = Boolean.Parse(latchDefinition.Element("header").Value);
            }
            // First() throws InvalidOperationException when the latch element has no type
            // attribute.
            string type = latchDefinition
                .Attributes()
                .Where(i => i.Name.LocalName == "type").First().Value;
            if (type == "ShadowEeprom")
            {
                // The name is trimmed before the device extension is appended. RemoveLatches
                // rebuilds names the same way, so the two must stay in step.
                newLatch = new EepromShadowLatch(latchDefinition.Element("name").Value.Trim() + devIn.ExtensionString,
                                                 addresses,
                                                 UInt32.Parse(latchDefinition.Element("start").Value),
                                                 UInt32.Parse(latchDefinition.Element("width").Value),
                                                 isHeader,
                                                 lockObject);
                ((EepromShadowLatch)newLatch).ShadowName = latchDefinition.Element("shadow").Value;
            }
            else if (type == "GriffinEeprom")
            {
                GriffinEeLatch griffinLatch = new GriffinEeLatch(latchDefinition.Element("name").Value.Trim() +
                                                                 devIn.ExtensionString,
                                                                 addresses,
                                                                 UInt32.Parse(latchDefinition.Element("start").Value),
                                                                 UInt32.Parse(latchDefinition.Element("width").Value),
                                                                 isHeader,
                                                                 lockObject);
                // RtcmLatchName is optional. When it is absent, the latch keeps whatever default
                // its constructor gives.
                if (latchDefinition.Element("RtcmLatchName") != null)
                {
                    griffinLatch.RtcmLatchName = latchDefinition.Element("RtcmLatchName").Value;
                }
                newLatch = griffinLatch;
            }
            else
            {
                newLatch = new EepromLatch(latchDefinition.Element("name").Value.Trim() + devIn.ExtensionString,
                                           addresses,
                                           UInt32.Parse(latchDefinition.Element("start").Value),
                                           UInt32.Parse(latchDefinition.Element("width").Value),
                                           isHeader,
                                           lockObject);
            }

            return newLatch;
        }

        /// <summary>
        /// Parses the XML defining serial device extension for serial bus device and then looks
        /// for topography file containing specifics about the serial bus extension.
        /// It then goes on to search for latch files and parse the latches accordingly.  In the
        /// end, all serial bus devices are inserted into the device registry.
        /// </summary>
        /// <param name="hdwDevice"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        private void ParseSerialDevices(SerialBusDevice hdwDevice, XElement extension)
        {
            if (extension.Element("topography") != null)
            {
                string topologyFile = extension.Element("topography").Value;
                // Topology paths are relative to the directory of the device file.
                ParseTopologyFile(hdwDevice, extension, Path.Combine(m_XmlDirectory, topologyFile));

                // One lock object is shared by every latch of the serial devices found on this
                // bus, so access to them is serialised together.
                object lockObj = new object();

                // This holds the devices that FindSerialDevices matched while the topology was
                // parsed. Their latches are built only now, after every slot has been probed.
                foreach (Tuple<SerialDevice, XElement> desc in m_SerialDeviceDescriptions)
                {
                    foreach (XElement latchFile in desc.Item2.Elements("latchfile"))
                    {
                        SaveLatches(ParseLatchFile(desc.Item1, Path.Combine(m_XmlDirectory, latchFile.Value), lockObj));
                    }
                }
                // Cleared so the next serial bus in Build does not save these latches a second
                // time.
                m_SerialDeviceDescriptions.Clear();
            }
        }

        /// <summary>
        /// Search and build the latches for a hardware device
        /// </summary>
        /// <param name="hdwDevice"></param>
        /// <param name="deviceXml"></param>
        private void ParsePciDevice(PciDevice hdwDevice, XElement deviceXml)
        {
            List<LatchBase> latches;
            XElement regionElement = deviceXml.Element("region");
            XElement pciMarkers    = deviceXml.Element("pcimarkers");
            Int32 revision = -1;

            // if PCI markers have been defined, set them up.
            hdwDevice.HardwareBuilt = false;
            if (pciMarkers != null)
            {
                // make sure we have a count and a pciMarkerOffset
                if ((pciMarkers.Element("offset") == null) || (pciMarkers.Element("count") == null))
                {
                    m_ErrorList.Add("Bad pcimarkers specification for device " + hdwDevice.Name);
                }
                else
                {
                    // The pcimarkers count and offset are hexadecimal, while the region values
                    // below are decimal.
                    hdwDevice.PciMarkerCount = UInt32.Parse(pciMarkers.Element("count").Value, System.Globalization.NumberStyles.AllowHexSpecifier);
                    hdwDevice.PciMarkerOffset = UInt32.Parse(pciMarkers.Element("offset").Value, System.Globalization.NumberStyles.AllowHexSpecifier);
                }
            }

            // NOTE: Many assumptions are baked into the OS driver, not all are yet checked in code
            // In all cases devices begin at zero running up to the number of devices.
            if (regionElement != null)
            {
                // make sure each of these exist or we've got a bad device definition
                if ((regionElement.Element("size") == null) ||
                    (regionElement.Element("offset") == null) ||
                    (regionElement.Element("base") == null))
                {
                    m_ErrorList.Add("Bad region specification for device " + hdwDevice.Name);
                }
                else
                {
                    // All three region values are needed. If any is missing, the region is left
                    // unmapped and only an error is recorded.
                    UInt32 size = UInt32.Parse(regionElement.Element("size").Value);
                    UInt32 offset = UInt32.Parse(regionElement.Element("offset").Value);
                    UInt32 basePhysicalAdrs = UInt32.Parse(regionElement.Element("base").Value);
                    hdwDevice.MapPciRegion(basePhysicalAdrs, size, offset);
                }
            }

            if (deviceXml.Element("extension") != null && deviceXml.Element("extension").Attribute("type") != null)
            {
                string[] errors;
                // Extension errors are recorded, but parsing goes on.
                if (!hdwDevice.SetExtensionInfo(deviceXml.Element("extension"), out errors))
                {
                    m_ErrorList.AddRange(errors);
                }
            }

            // If building in simulation mode, increment the PCI bus related to this device 
            // so that we won't find a new hardware device on the bus we'll be connected to
            if (m_HardwareSimulated)
            {
                // In simulation, a device whose name and instance are already registered is moved
                // to instance + 1 on its simulated bus. For example, a second copy of instance 0
                // is moved to bus 1.
                foreach (HardwareDevice device in m_DevRegistry.Devices)
                {
                    if (device is PciDevice && device.Name == hdwDevice.Name &&
                        ((PciDevice)device).Instance == hdwDevice.Instance)
                    {
                        hdwDevice.SetPciBusForSimulation(hdwDevice.Instance + 1);
                    }
                }
            }

            // Build latches
            latches = new List<LatchBase>();
            // Every latch file is parsed before the revision check. If the check fails, they are
            // discarded without being saved.
            foreach (XElement element in deviceXml.Elements("latchfile"))
            {
                latches.AddRange(ParseLatchFile(hdwDevice, Path.Combine(m_XmlDirectory, element.Value), new object()));
            }

            if (deviceXml.Element("revision") != null)
            {
                revision = Int32.Parse(deviceXml.Element("revision").Value);
            }
            // For a bridge device, the absolute latch file paths are stored on the extension so
            // AddDynamicDevice can rebuild the latches after a hot plug.
            if (hdwDevice.ExtensionInfo != null && hdwDevice.ExtensionInfo is NonTransparentBridgeDevice)
            {
                try
                {
                    List<string> latchFileList = new List<string>();
                    foreach (XElement element in deviceXml.Elements("latchfile"))
                    {
                        latchFileList.Add(Path.Combine(m_XmlDirectory, element.Value));
                    }
                    ((NonTransparentBridgeDevice) hdwDevice.ExtensionInfo).LatchFiles = latchFileList.ToArray();
                    // When hot plug is enabled but no device is present, the latches are not
                    // saved. They are created later by AddDynamicDevice.
                    if (!ConnectNtbAndBind(hdwDevice))
                    {
                        return;
                    }
                }
                catch
                {
                    return;
                }
            }
            // A device with no latches is never marked built, so Build does not register real
            // hardware that has no latch files.
            if (latches.Count == 0)
            {
                // no point in going any further
                return;
            }
            
            // Build the latches
            if (revision != -1 && !m_HardwareSimulated)
            {
            
                // Need to make a physical connection in the non-simulated environment, in order to find the revision.
                // If we're in the simulated environment, go ahead and say we can build this object.
                int revisionNumber;
                if (GetEepromRevision(latches, out revisionNumber))
                {
                    // ignore revision providing hardware provides a valid revision
                    if (revisionNumber != revision)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            // This flag is set before the latches are saved, so duplicate latch names never stop a
            // device from being marked built.
            hdwDevice.HardwareBuilt = true;
            SaveLatches(latches);
        }

        /// <summary>
        /// Initializes an IVI device with the latch files defined.
        /// </summary>
        /// <param name="iviDevice">Device to use for latch build process.</param>
        /// <param name="deviceXml">Device XML data to read latch file list from.</param>
        private void ParseIviDevice(IviDevice iviDevice, XElement deviceXml)
        {
            // IVI latches are saved with no revision check, and HardwareBuilt is not set here.
            var latches = new List<LatchBase>();

            // Build latches

            foreach (XElement element in deviceXml.Elements("latchfile"))
            {
                latches.AddRange(ParseLatchFile(iviDevice, Path.Combine(m_XmlDirectory, element.Value), new object()));
            }
            SaveLatches(latches);
        }

        /// <summary>
        /// Method - parse serial topography file
        /// </summary>
        /// <param name="hdwDevice"></param>
        /// <param name="busElement"></param>
        /// <param name="topologyFileName"></param>
        private void ParseTopologyFile(SerialBusDevice hdwDevice,
                                        XElement busElement,
                                        string topologyFileName)
        {
            XDocument topDoc = XDocument.Load(topologyFileName);

            string idLatches = "";

            // create an array list that will insert according to index
            ArrayList memoryIdLatches = new ArrayList();

            // If more than one busbaudrate is present, the last one wins.
            foreach (XElement busBaudElement in topDoc.Descendants("busbaudrate"))
            {
                hdwDevice.SetBaudRate(UInt32.Parse(busBaudElement.Value));
            }

            // Get latches for memory id
            foreach (XElement memoryElement in topDoc.Descendants("memoryid"))
            {
                if (memoryElement.Element("latchfile") != null)
                {
                    // With several memoryid elements, the last latchfile found becomes the probe
                    // latch file used for every slot.
                    idLatches = Path.Combine(m_XmlDirectory, memoryElement.Element("latchfile").Value);
                }
                foreach (XElement idElement in memoryElement.Descendants("idvalue"))
                {
                    if ((idElement.Element("latchfile") != null) && (idElement.Attribute("value") != null))
                    {
                        // Insert places the path at the index given by its value, so idvalue
                        // entries must appear in increasing order starting at 0. A value above the
                        // current count throws, and a repeated value shifts the later paths up one
                        // place.
                        memoryIdLatches.Insert(Int32.Parse(idElement.Attribute("value").Value),
                                               Path.Combine(m_XmlDirectory, idElement.Element("latchfile").Value));
                    }
                }
            }

            // optional device file
            var deviceFiles = busElement.Elements("serialdevice")
                .Where(devices => devices.Element("serialaddress") != null && devices.Element("latchfile") != null);
            // Only the first serialdevice that has both a serialaddress and a latchfile is built
            // directly here. Its latches are saved at once, without probing.
            if (deviceFiles.Count() != 0)
            {
                XElement slotEntry = deviceFiles.First();

                int deviceAddress = Int32.Parse(slotEntry.Element("serialaddress").Value);
                // The device is named "slot" followed by the address, for example "slot3" for
                // address 3.
                SerialDevice newDev = new SerialDevice("slot" + deviceAddress, hdwDevice, deviceAddress,
                                                       hdwDevice.ExtensionString);
                string latches = slotEntry.Element("latchfile").Value;
                latches = Path.Combine(m_XmlDirectory, latches);
                var newLatches = ParseLatchFile(newDev, latches, new object());
                SaveLatches(newLatches);
            }

            // Every serialaddress in the topology document that has a value attribute is probed,
            // in document order.
            foreach (XElement busAddress in topDoc.Descendants("serialaddress"))
            {
                if (busAddress.Attribute("value") != null)
                {
                    ProbeSerialBusSlot(hdwDevice, busElement, busAddress, idLatches, memoryIdLatches);
                }
            }
        }

        /// <summary>
        /// function that actually creates the address handle, which is a generic method class
        /// that allows us to bridge the gap between hardware and device driver interfaces with
        /// only one happy path.
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="latchLocation"></param>
        /// <param name="latches"></param>
        /// <returns></returns>
        private List<LatchBase> ParseLatchFile(HardwareDevice hdwDevice,
                                                 string latchFileName,
                                                 object lockObject)
        {
            List<LatchBase> ret = new List<LatchBase> ();

            XDocument doc = XDocument.Load(latchFileName);

            foreach (XElement addressElement in doc.Root.Elements("address"))
            {
                IAddress addr = null;

                // An address element with no type attribute produces no latches. Its loop body
                // never runs.
                foreach (string adrsType in addressElement.Attributes()
                    .Where(addressType => addressType.Name.LocalName == "type")
                    .Select(addressType => addressType.Value))
                {
                    if (adrsType == "EeArray")
                    {
                        // EeArray addresses group several inner EEPROM addresses under one latch.
                        EeAddressArray addrList = BuildEEAddressArrayClass(hdwDevice, addressElement);
                        if (addrList != null)
                        {
                            ret.AddRange(BuildEeAddressArrayLatches(addrList, addressElement, lockObject, hdwDevice));
                        }
                    }
                    else
                    {
                        addr = BuildAddressClass(hdwDevice, addressElement, adrsType);
                        if (addr != null)
                        {
                            ret.AddRange(BuildAddressLatches(addr, addressElement, lockObject, hdwDevice));
                        }
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// Method
        /// </summary>
        /// <param name="hdwDevice"></param>
        /// <param name="addressInfo"></param>
        /// <returns></returns>
        private EeAddressArray BuildEEAddressArrayClass(HardwareDevice hdwDevice, XElement addressInfo)
        {
            ArrayList adrsArray = new ArrayList();

            foreach (XElement innerAddress in addressInfo.Elements("address"))
            {
                foreach (string adrstype in innerAddress.Attributes()
                    .Where(addressType => addressType.Name.LocalName == "type")
                    .Select(addressType => addressType.Value))
                {
                    string adrsTypeString;
                    // A "Spie" prefix is stripped, so an inner type such as "SpieX" is looked up
                    // as "X".
                    if (adrstype.StartsWith("Spie"))
                    {
                        adrsTypeString = adrstype.Remove(0, "Spie".Length);
                    }
                    else
                    {
                        adrsTypeString = adrstype;
                    }
                    
                    // Inner addresses that fail to build, or that are not EEPROM addresses, are
                    // left out without an error here.
                    IEepromAddress addr = BuildAddressClass(hdwDevice, innerAddress, adrsTypeString) as IEepromAddress;
                    if (addr != null)
                    {
                        adrsArray.Add(addr);
                    }
                }
            }
            return new EeAddressArray(hdwDevice, (IEepromAddress[])adrsArray.ToArray(typeof(IEepromAddress)));
        }

        /// <summary>
        /// Method-build an address given an address type, and the data in the latchElement
        /// </summary>
        /// <param name="addressInfo"></param>
        /// <param name="addressTypeString"></param>
        /// <returns></returns>
        private IAddress BuildAddressClass(HardwareDevice hdwDevice, 
                                           XElement addressInfo, 
                                           string addressTypeString)
        {
            // The address class is chosen by both its type name and the bus type of the device.
            // The default is Pci for any device not matched below.
            string busType = "Pci";
            if (hdwDevice is SerialDevice)
            {
                busType = "Serial";
            }
            else if (hdwDevice is IviDevice)
            {
                busType = "Ivi";
            }
            else if (hdwDevice is UsbDevice)
            {
                busType = "Usb";
            }

            Type addrilFactoryType = m_AddressClasses.GetAddressClass(addressTypeString, busType);
            IAddress retVal = null;

            if (addrilFactoryType != null)
            {
                // A constructor taking the device and the abort event is preferred, so the address
                // can be woken by AbortIO. Otherwise the one-argument constructor is used.
                ConstructorInfo constructorInfo = addrilFactoryType.GetConstructor(new Type[] { typeof(HardwareDevice), typeof(EventWaitHandle) });
                if (constructorInfo != null)
                {
                    retVal = (IAddress)(constructorInfo.Invoke(new object[]{hdwDevice, m_AbortIo}));
                }
                else
                {
                    retVal = (IAddress)Activator.CreateInstance(addrilFactoryType, hdwDevice);
                }

                // In simulation, each address class must carry exactly one SimulationType. When
                // that type differs from the class, the address is swapped for an instance of it.
                if (m_HardwareSimulated)
                {
                    SimulationType[] simtype =
                        (SimulationType[])addrilFactoryType.GetCustomAttributes(typeof(SimulationType), true);
                    if (simtype.Length != 1)
                    {
                        m_ErrorList.Add("SimulationType not set correctly for AddressClass: " + addressTypeString);
                    }
                    else if (simtype[0].SimType != addrilFactoryType)
                    {
                        IAddress simaddr = null;
                        Type stype = simtype[0].SimType;
                        constructorInfo = stype.GetConstructor(new Type[] { typeof(HardwareDevice), typeof(EventWaitHandle) });
                        if (constructorInfo != null)
                        {
                            simaddr = (IAddress)constructorInfo.Invoke(new object[] { hdwDevice, m_AbortIo });
                        }
                        else
                        {
                            simaddr = (IAddress)Activator.CreateInstance(stype, hdwDevice);
                        }
                        // The simulated address takes the real address's size and default access,
                        // so the handles built later have the same width.
                        simaddr.Size = retVal.Size;
                        simaddr.Access = retVal.DefaultAccess;

                        // SimulationPropertySet attributes preset the simulated address. The
                        // target property's converter is tried first, then the value's own
                        // converter.
                        foreach (SimulationPropertySet simprop in
                            (SimulationPropertySet[])addrilFactoryType.GetCustomAttributes(typeof(SimulationPropertySet),
                                                                                           true))
                        {
                            // A missing property name gives null from GetProperty, so this line
                            // throws instead of reaching the report below.
                            MethodInfo methodInfo = stype.GetProperty(simprop.PropertyName).GetSetMethod();
                            if(methodInfo == null)
                            {
                                ReportError(String.Format("{0}: SimulationPropertySet for \"{1}\" failed as set property is not found",
                                                               stype.Name, simprop.PropertyName));
                            }
                            else if (TypeDescriptor.GetConverter(methodInfo.GetParameters()[0].ParameterType).
                                CanConvertFrom(simprop.PropertyValue.GetType()))
                            {
                                object converted = TypeDescriptor.GetConverter(methodInfo.GetParameters()[0].ParameterType).
                                    ConvertFrom(simprop.PropertyValue);
                                methodInfo.Invoke(simaddr, new object[] { converted });
                            }
                            else if (TypeDescriptor.GetConverter(simprop.PropertyValue.GetType()).
                                CanConvertTo(methodInfo.GetParameters()[0].ParameterType))
                                {
                                    object converted = TypeDescriptor.GetConverter(simprop.PropertyValue.GetType()).
                                    ConvertTo(simprop.PropertyValue, 
                                               methodInfo.GetParameters()[0].ParameterType);
                                    methodInfo.Invoke(simaddr, new object[]{converted});
                            }
                            else
                            {
                                ReportError(String.Format("{0}: SimulationPropertySet for \"{1}\" failed as value can't be converted to correct type",
                                                               stype.Name, simprop.PropertyName));
                            }
                        }
                        retVal = simaddr;
                        // The swap is recorded in the type as well, so the XML properties are then
                        // read against the simulated class.
                        addrilFactoryType = stype;
                    }
                }

                // The type string must be set before the XML properties are applied and before
                // Init runs.
                retVal.SetAddressTypeString(addressTypeString);

                string[] errors;
                if (!ParseXmlToProperty(retVal, addrilFactoryType, addressInfo, out errors))
                {
                    m_ErrorList.AddRange(errors);
                }
                // Init runs even when some properties failed to convert.
                retVal.Init();
            }
            else
            {
                // An unknown type name gives null, and the caller skips that address.
                m_ErrorList.Add("Can't find address class " + addressTypeString);
            }
            
            return retVal;
        }

        /// <summary>
        /// Method-takes the latch data moves it into arraylist and then into a latch array
        /// </summary>
        /// <returns>an array of latches</returns>
        private List<LatchBase> BuildAddressLatches(IAddress addr,
                                                XElement addressInfo,
                                                object lockObject,
                                                HardwareDevice hdwDevice)
        {
            List<LatchBase> latches = new List<LatchBase> ();

            // Latch elements without a name child are skipped without an error.
            IEnumerable<XElement> latchElements =
                addressInfo.Elements("latch").Where(latchInfo => latchInfo.Element("name") != null);
            foreach (XElement latchElement in latchElements)
            {
                bool isEeprom = false;
                foreach (string adrstype in latchElement.Attributes()
                    .Where(addressType => addressType.Name.LocalName == "type")
                    .Select(addressType => addressType.Value))
                {
                    if (adrstype == "Eeprom" || adrstype == "ShadowEeprom" || adrstype == "GriffinEeprom")
                    {
                        isEeprom = true;
                        break;
                    }
                }

                if (isEeprom)
                {
                    bool isHeader;
                    // The address is cast with as. A non-EEPROM address gives a one-element array
                    // holding null.
                    EepromLatch latchInfo = ParseAndCreateEepromLatch(new IEepromAddress[] { addr as IEepromAddress },
                                                                      lockObject,
                                                                      hdwDevice,
                                                                      latchElement,
                                                                      out isHeader);
                    latchInfo.AssemblyID = hdwDevice.AssemblyId;
                    latches.Add(latchInfo);
                }
                else
                {
                    AddressHandle handle = null;

                    // start and width take priority over mask. When both forms are present, mask
                    // is ignored.
                    if (latchElement.Element("start") != null && latchElement.Element("width") != null)
                    {
                        if (addr is IDataStreamAddress)
                        {
                            // The width picks the smallest integer type that holds it. For
                            // example, width 12 uses UInt16 and width 33 uses UInt64. A width of 0
                            // or above 64 leaves no handle.
                            uint width = UInt32.Parse(latchElement.Element("width").Value);
                            if (width > 0)
                            {
                                if (width <= 8)
                                {
                                    handle = new MaskedIntegerDataStreamAddressHandle<byte>((addr as IDataStreamAddress),
                                                                                            Int32.Parse(latchElement.Element("start").Value),
                                                                                            Int32.Parse(latchElement.Element("width").Value));
                                }
                                else if (width <= 16)
                                {
                                    handle = new MaskedIntegerDataStreamAddressHandle<UInt16>((addr as IDataStreamAddress),
                                                                                            Int32.Parse(latchElement.Element("start").Value),
                                                                                            Int32.Parse(latchElement.Element("width").Value));
                                }
                                else if (width <= 32)
                                {
                                    handle = new MaskedIntegerDataStreamAddressHandle<UInt32>((addr as IDataStreamAddress),
                                                                                            Int32.Parse(latchElement.Element("start").Value),
                                                                                            Int32.Parse(latchElement.Element("width").Value));
                                }
                                else if (width <= 64)
                                {
                                    handle = new MaskedIntegerDataStreamAddressHandle<UInt64>((addr as IDataStreamAddress),
                                                                                            Int32.Parse(latchElement.Element("start").Value),
                                                                                            Int32.Parse(latchElement.Element("width").Value));
                                }                            
                            }
                            if (handle == null)
                            {
                                m_ErrorList.Add(String.Format("ERROR: {0} Illegal latch width: {1}", latchElement.Element("name").Value.Trim(), width));
                                // This break leaves the latch loop, so no further latch of this
                                // address is built once one has an illegal width.
                                break;
                            }
                        }
                        else
                        {
                            // For ordinary addresses, the handle type follows the address size in
                            // bytes and not the field width.
                            switch (addr.Size)
                            {
                                case 1:
                                    handle = new MaskedAddressHandle<byte>(addr,
                                        UInt32.Parse(latchElement.Element("start").Value),
                                        UInt32.Parse(latchElement.Element("width").Value));
                                    break;
                                case 2:
                                    handle = new MaskedAddressHandle<UInt16>(addr,
                                        UInt32.Parse(latchElement.Element("start").Value),
                                        UInt32.Parse(latchElement.Element("width").Value));
                                    break;
                                case 4:
                                    handle = new MaskedAddressHandle<UInt32>(addr,
                                        UInt32.Parse(latchElement.Element("start").Value),
                                        UInt32.Parse(latchElement.Element("width").Value));
                                    break;
                                case 8:
                                    handle = new MaskedAddressHandle<UInt64>(addr,
                                        UInt32.Parse(latchElement.Element("start").Value),
                                        UInt32.Parse(latchElement.Element("width").Value));
                                    break;
                                default:
                                    m_ErrorList.Add("Can't determine size of address: " + addr.Size);
                                    break;
                            }
                        }
                    }
                    else if (latchElement.Element("mask") != null)
                    {
                        // The mask is hexadecimal with no "0x" prefix. It is cut down to the
                        // address size, so for a one-byte address 1FF becomes FF.
                        UInt64 mask = UInt64.Parse(latchElement.Element("mask").Value, System.Globalization.NumberStyles.AllowHexSpecifier);
                        switch (addr.Size)
                        {
                            case 1:
                                handle = new MaskedAddressHandle<byte>(addr, (byte)mask);
                                break;
                            case 2:
                                handle = new MaskedAddressHandle<UInt16>(addr, (UInt16)mask);
                                break;
                            case 4:
                                handle = new MaskedAddressHandle<UInt32>(addr, (UInt32)mask);
                                break;
                            case 8:
                                handle = new MaskedAddressHandle<UInt64>(addr, mask);
                                break;
                            default:
                                m_ErrorList.Add(String.Format("ERROR: {0} Illegal address size: {1}",
                                    latchElement.Element("name").Value, addr.Size));
                                break;
                        }
                    }
                    else if (addr is IDataStreamAddress)
                    {
                        // An element size of 0 means a fixed-size stream. Sizes 1, 2, 4 and 8 can
                        // be resized.
                        switch ((addr as IDataStreamAddress).GetStreamElementSize())
                        {
                            case 0:
                                // fixed size stream
                                handle =
                                    new PassThruDataStreamAddressHandle(addr as IDataStreamAddress);
                                break;
                            case 1:
                            case 2:
                            case 4:
                            case 8:
                                // adjustable size stream
                                handle = 
                                    new ResizeDataStreamAddressHandle(addr as IDataStreamAddress);
                                break;
                            default:
                                m_ErrorList.Add(String.Format("ERROR: {0} Illegal address size: {1}", 
                                    latchElement.Element("name").Value, addr.Size));
                                break;
                        }

                    }
                    else
                    {
                        switch (addr.Size)
                        {
                            case 1:
                                handle = new PassThruAddressHandle<byte>(addr);
                                break;
                            case 2:
                                handle = new PassThruAddressHandle<UInt16>(addr);
                                break;
                            case 4:
                                // Four-byte and eight-byte addresses can be read as float or
                                // double when the address asks for floating point values.
                                if (addr.UseFloatingPointValues)
                                {
                                    handle = new PassThruAddressHandle<Single>(addr);
                                }
                                else
                                {
                                    handle = new PassThruAddressHandle<UInt32>(addr);
                                }
                                break;
                            case 8:
                                if (addr.UseFloatingPointValues)
                                {
                                    handle = new PassThruAddressHandle<Double>(addr);
                                }
                                else
                                {
                                    handle = new PassThruAddressHandle<UInt64>(addr);
                                }
                                break;
                            default:
                                // Addresses of any other size are accepted only as jumbo
                                // addresses, using their element size.
                                if(addr is IJumboAddress)
                                {
                                    switch((addr as IJumboAddress).ElementSize)
                                    {  
                                        case 1:
                                            handle = new PassThruJumboAddressHandle<byte>(addr as IJumboAddress);
                                            break;
                                        case 2:
                                            handle = new PassThruJumboAddressHandle<UInt16>(addr as IJumboAddress);
                                            break;
                                        case 4:
                                            handle = new PassThruJumboAddressHandle<UInt32>(addr as IJumboAddress);
                                            break;
                                        case 8:
                                            handle = new PassThruJumboAddressHandle<UInt64>(addr as IJumboAddress);
                                            break;
                                        default:
                                            m_ErrorList.Add("Can't determine size of JumboAddress: " + (addr as IJumboAddress).ElementSize);
                                            break;
                                    }
                                    // Leaves the outer switch after the jumbo handle is chosen, so
                                    // the error below is skipped.
                                    break;
                                }
                                else
                                {
                                    m_ErrorList.Add("Can't determine size of address: " + addr.Size);
                                }
                                break;
                        }
                    }
                    
                    // Build latch
                    bool reportErrors = true;
                    // reportErrors defaults to true and must be a form Convert.ToBoolean accepts,
                    // such as "true" or "false".
                    if (latchElement.Element("reportErrors") != null)
                    {
                        reportErrors = Convert.ToBoolean(latchElement.Element("reportErrors").Value);
                    }

                    Latch latchInfo = null;

                    if (handle != null)
                    {
                        // Only a type attribute of "control" gives a ControlLatch. Every other
                        // latch becomes an HdwLatch.
                        if (latchElement.Attribute("type") != null && latchElement.Attribute("type").Value == "control")
                        {
                            latchInfo = new ControlLatch(latchElement.Element("name").Value.Trim() + addr.ExtensionString,
                                handle, lockObject, reportErrors);
                        }
                        else
                        {
                            latchInfo = new HdwLatch(latchElement.Element("name").Value.Trim() + addr.ExtensionString,
                                                     handle, lockObject, reportErrors);
                        }
                    }
                    else
                    {
                        m_ErrorList.Add("Failed to build address handle for latch " + latchElement.Element("name").Value);
                        // A latch with no handle is left out, and processing goes on with the next
                        // one.
                        continue;
                    }

                    if(latchInfo != null)
                    {
                        // setvalue writes the hardware while the latch is being built, before it
                        // is saved and whether or not the name later proves to be a duplicate.
                        if(latchElement.Element("setvalue") != null)
                        {
                            ulong setval;
                            // setvalue must be a decimal unsigned number. A hex form fails to
                            // parse, and the latch is dropped, not kept without its value.
                            if(!UInt64.TryParse(latchElement.Element("setvalue").Value, out setval))
                            {
                                m_ErrorList.Add(String.Format("Unable to parse setvalue entry ({0}) of latch {1}",
                                                                latchElement.Element("setvalue").Value,
                                                                latchInfo.Name));
                                continue;
                            }

                            // The value is cut down to the address size. For example, 300 written
                            // to a one-byte address becomes 44.
                            switch(addr.Size)
                            {
                                case 1:
                                    latchInfo.Set((byte)setval);
                                    break;
                                case 2:
                                    latchInfo.Set((UInt16)setval);
                                    break;
                                case 4:
                                    latchInfo.Set((UInt32)setval);
                                    break;
                                case 8:
                                    latchInfo.Set(setval);
                                    break;
                                default:
                                    if (addr is IJumboAddress)
                                    {
                                        if (latchElement.Element("start") != null && latchElement.Element("width") != null)
                                        {
                                            int sizeOfElement = Int32.Parse(latchElement.Element("width").Value);
                                            // For jumbo addresses with start and width, the width
                                            // picks the write type the same way as the handle
                                            // thresholds above.
                                            if (sizeOfElement < 0 || sizeOfElement > 64)
                                            {
                                                m_ErrorList.Add(String.Format("ERROR: {0} Illegal latch width: {1}",
                                                    latchInfo.Name, sizeOfElement));
                                            }
                                            else if (sizeOfElement <= 8)
                                            {
                                                latchInfo.Set((byte)setval);
                                            }
                                            else if (sizeOfElement <= 16)
                                            {
                                                latchInfo.Set((ushort)setval);
                                            }
                                            else if (sizeOfElement <= 32)
                                            {
                                                latchInfo.Set((uint)setval);
                                            }
                                            else
                                            {
                                                latchInfo.Set(setval);
                                            }
                                        }
                                        else
                                        {
                                            switch ((addr as IJumboAddress).ElementSize)
                                            {
                                                case 1:
                                                    latchInfo.Set((byte)setval);
                                                    break;
                                                case 2:
                                                    latchInfo.Set((UInt16)setval);
                                                    break;
                                                case 4:
                                                    latchInfo.Set((UInt32)setval);
                                                    break;
                                                case 8:
                                                    latchInfo.Set(setval);
                                                    break;
                                                default:
                                                    m_ErrorList.Add(String.Format("ERROR: {0} Illegal address size: {1}",
                                                        latchInfo.Name, addr.Size));
                                                    break;
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                    else
                    {
                        m_ErrorList.Add("Error building latch: " + latchElement.Element("name").Value);
                        continue;
                    }

                    // new latch is built; add it to the arraylist for the time being.
                    latches.Add(latchInfo);
                }
            }
            return latches;
        }


        /// <summary>
        /// Method - Build the specialized EepromLatch with an EepromArrayAddress
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="addressInfo"></param>
        /// <param name="lockObject"></param>
        /// <param name="hdwDevice"></param>
        /// <returns></returns>
        private List<LatchBase> BuildEeAddressArrayLatches(EeAddressArray addresses,
                                                XElement addressInfo,
                                                object lockObject,
                                                HardwareDevice devIn)
        {
            List<LatchBase> latches = new List<LatchBase>();

            // Only latches with name, start and width take part. Others are skipped silently.
            var adrsElements = addressInfo.Elements("latch")
                .Where(latchInfo => latchInfo.Element("name") != null &&
                                    latchInfo.Element("start") != null && latchInfo.Element("width") != null);

            // should only be one of these right now.
            foreach (XElement latchElement in adrsElements)
            {
                foreach (string adrstype in latchElement.Attributes()
                    .Where(addressType => addressType.Name.LocalName == "type")
                    .Select(addressType => addressType.Value))
                {
                    if (adrstype == "Eeprom" || adrstype == "ShadowEeprom" || adrstype == "GriffinEeprom")
                    {
                        bool isHeader;
                        EepromLatch latchInfo = ParseAndCreateEepromLatch(addresses.Addresses,
                                                                          lockObject,
                                                                          devIn,
                                                                          latchElement,
                                                                          out isHeader);
                        latchInfo.AssemblyID = devIn.AssemblyId;
                        // if this is a header latch and we're building a virtual instrument whose
                        // topology gives this board a header, write that header...
                        if (isHeader && m_HardwareSimulated
                            && devIn is SerialDevice && !string.IsNullOrWhiteSpace((devIn as SerialDevice).VirtualHeader))
                        {
                            EepromHeader hdr = new EepromHeader(latchInfo);
                            hdr.WriteHeader((devIn as SerialDevice).VirtualHeader);
                        }
                        latches.Add(latchInfo);
                    }
                }
            }
            return latches;
        }

        /// <summary>
        /// Method - probe a serial bus slot in the hardware setup
        /// </summary>
        /// <param name="bus"></param>
        /// <param name="busElement"></param>
        /// <param name="busAddress"></param>
        /// <param name="probeLatches"></param>
        /// <param name="memoryIdLatches"></param>
        private void ProbeSerialBusSlot(SerialBusDevice bus,
                                        XElement busElement,
                                        XElement busAddress,
                                        string probeLatches,
                                        ArrayList memoryIdLatches)
        {
            // One lock object is shared by the probe, id and device latches of this bus address.
            object lockObject = new object();
            // find the serial bus address, we'll go through each of the sub addresses to attempt to create unique devices
            int serialAddress = Int32.Parse(busAddress.Attribute("value").Value);
            // This temporary device is used only to probe. The devices that get registered are new
            // objects made for each subaddress.
            SerialDevice newDev = new SerialDevice("slot" + serialAddress, bus, serialAddress, "");

            LatchRegistry registry = new LatchRegistry();
            Latch enable = null;
            Latch memId = null;


            // Something else (somewhere...) creates simulated devices, but doesn't identify the memory id.
            // This gets the latches to probe the bus address; all ids are zero for this.
            registry.Add(ParseLatchFile(newDev, probeLatches, lockObject));

            Dictionary<int, Tuple<byte, string>> simDeviceInfo =
                new Dictionary<int, Tuple<byte, string>>();
            
            foreach (XElement simulatedInfo in busAddress.Descendants("simulation"))
            {
                ParseSimulatedDeviceInfo(simulatedInfo, simDeviceInfo);
            }

            // Probing needs both a SAFE and a MEMID latch in the probe file. If either is missing,
            // nothing at this address is probed.
            enable = (Latch)registry.Find("SAFE");
            memId = (Latch)registry.Find("MEMID");

            // The original probe is just to be inconclusive about what's there (possibly, but what if there were multiples?)
            // may want to reconsider how that's working, allow it to determine how many devices are actually stacked together
            // so that you don't have to define topology.xml for stacked devices that don't require anything special to get built.
            if (enable != null && memId != null)
            {
                // Subaddresses 0 to 7 are tried, eight positions per serial address.
                for (int i = 0; i < 8; ++i)
                {
                    newDev.SubAddress = i;
                    if (m_HardwareSimulated)
                    {
                        // If we're in simulation mode, then the following function will also check
                        // the topology file for virtual inventory information, and apply matching
                        // memory id and / or hardware id / rev values to the memory id.
                        newDev.SetVirtualInformation(simDeviceInfo);
                    }
                    // The enable latch is written before the id is read, for every subaddress.
                    enable.Set((byte)1);
                    byte id = 0;
                    memId.Get(ref id);
                    // A memory id of 15 means nothing is mapped at this subaddress, and it is
                    // skipped without an error.
                    if (id != 15)  // invalid latch mapping, nothing there...
                    {
                        // Id 0 reads a packed hardware id and revision from an HWID latch instead
                        // of an EEPROM header. It needs an id-0 latch file in the topology.
                        if (id == 0) // latch is singular in Physics.xml - build a chain
                        {
                            LatchRegistry idRegistry = new LatchRegistry();
                            // The id is used as an index into the ordered list of id latch files.
                            // Id 0 throws if no idvalue 0 was given.
                            idRegistry.Add(ParseLatchFile(newDev, memoryIdLatches[id] as string, lockObject));
                            
                            // obtain the hdwid and revision
                            int hardwareId;
                            int boardRev = -1;
                            HdwLatch idLatch = (HdwLatch)idRegistry.Find("HWID");
                            UInt16 hdwIdBoardRev = 0;
                            idLatch.Get(ref hdwIdBoardRev);
                            // The base id and the board revision are both unpacked from the one
                            // 16-bit value.
                            hardwareId = EepromHeader.ExtractBaseHdwId(hdwIdBoardRev);
                            boardRev = EepromHeader.ExtractBdRevision(hdwIdBoardRev);
                            
                            SerialDevice dev = new SerialDevice("slot"+serialAddress, bus, serialAddress, "");
                            dev.SubAddress = i;

                            FindSerialDevices(dev, busElement, hardwareId, boardRev, lockObject);
                            // When no serialdevice description matches, the probe and id latches
                            // are still saved, so the unknown board stays reachable by name.
                            if (dev.HardwareBuilt || m_HardwareSimulated)
                            {
                                if (m_HardwareSimulated)
                                {
                                    dev.ForceSimulationMode();
                                }
                                m_DevRegistry.AddDevice(dev);
                            }
                            else
                            {
                                List<LatchBase> serialLatches = new List<LatchBase>();
                                serialLatches.AddRange(ParseLatchFile(dev, probeLatches, lockObject));
                                serialLatches.AddRange(ParseLatchFile(dev, memoryIdLatches[id] as string, lockObject));
                                SaveLatches(serialLatches);
                            }
                        }
                        else if (id < memoryIdLatches.Count && memoryIdLatches[id] != null)
                        {
                            LatchRegistry idRegistry = new LatchRegistry();
                            idRegistry.Add(ParseLatchFile(newDev, memoryIdLatches[id] as string, lockObject));
                            // The id latch file must define EEHEAD. If it does not, Find gives
                            // null and the IsHeader check throws.
                            EepromLatch headerLatch = (EepromLatch) idRegistry.Find("EEHEAD");
                            
                            if (headerLatch.IsHeader)
                            {
                                int hardwareId;
                                int boardRev;
                                EepromHeader hdr = new EepromHeader(headerLatch);
                                // Both the hardware id and the board revision must be readable
                                // from the header before a description is looked up.
                                if (hdr.HeaderBaseHdwId(out hardwareId) && hdr.HeaderBdRevision(out boardRev))
                                {
                                    SerialDevice dev = new SerialDevice("slot" + serialAddress, bus, serialAddress, "");
                                    dev.SubAddress = i;
                                    if (m_HardwareSimulated)
                                    {
                                        dev.SetVirtualInformation(simDeviceInfo);
                                    }
                                    FindSerialDevices(dev, busElement, hardwareId, boardRev, lockObject);
                                    if (dev.HardwareBuilt || m_HardwareSimulated)
                                    {
                                        if (m_HardwareSimulated)
                                        {
                                            dev.ForceSimulationMode();
                                        }
                                        m_DevRegistry.AddDevice(dev);
                                    }
                                    else
                                    {
                                        List<LatchBase> serialLatches = new List<LatchBase>();
                                        serialLatches.AddRange(ParseLatchFile(dev, probeLatches, lockObject));
                                        serialLatches.AddRange(ParseLatchFile(dev, memoryIdLatches[id] as string, lockObject));
                                        SaveLatches(serialLatches);
                                    }
                                }
                                else
                                {
                                    SerialDevice dev = new SerialDevice("slot" + serialAddress, bus, serialAddress, "");
                                    dev.SubAddress = i;

                                    if (m_HardwareSimulated)
                                    {
                                        dev.SetVirtualInformation(simDeviceInfo);
                                    }

                                    List<LatchBase> serialLatches = new List<LatchBase>();
                                    serialLatches.AddRange(ParseLatchFile(dev, probeLatches, lockObject));
                                    serialLatches.AddRange(ParseLatchFile(dev, memoryIdLatches[id] as string, lockObject));
                                    SaveLatches(serialLatches);
                                }
                            }
                            else
                            {
                                m_ErrorList.Add("Bad EEHEAD latch found. It is not a header latch");
                            }
                        }
                        else
                        { 
                            m_ErrorList.Add(String.Format("Can't find latch definition for memory id {0:d}", id));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Method - find the serial bus extension in the xml device file
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="busElement"></param>
        /// <param name="hdwId"></param>
        /// <param name="bdRev"></param>
        /// <param name="lockObject"></param>
        /// <returns></returns>
        private void FindSerialDevices(SerialDevice dev, 
                                       XElement busElement, 
                                       int hdwId,
                                       int bdRev, 
                                       object lockObject)
        {
            // Every description that matches the id and revision is applied to the same device. If
            // several match, the last name and assembly id win, and the device is queued once per
            // match.
            foreach (XElement serialDevice in busElement.Descendants("serialdevice").Where(serialDevice =>
                                                                                           serialDevice.Element("latchfile") != null &&
                                                                                           serialDevice.Element("identification") != null &&
                                                                                           CompareIdentification(
                                                                                               serialDevice.Element("identification"),
                                                                                               hdwId, bdRev)))
            {
                XElement identification = serialDevice.Element("identification");

                // let's stuff a few things in the Serial Device as we parse the topology file
                // to store "useful" information about the topology.  Latches will get built
                // when all devices are in place.
                dev.Name = serialDevice.Attribute("name").Value;
                dev.HardwareId = hdwId;
                dev.BoardRevision = bdRev;
                // Marked built here so ProbeSerialBusSlot registers the device. Its latches are
                // built later from the queued description.
                dev.HardwareBuilt = true;
                if (identification.Element("assemblyid") != null)
                {
                    dev.AssemblyId = identification.Element("assemblyid").Value;
                }
                // The queue is drained by ParseSerialDevices once every slot on the bus has been
                // probed.
                m_SerialDeviceDescriptions.Add(new Tuple<SerialDevice, XElement>(dev, serialDevice));
            }
        }

        private void ParseSimulatedDeviceInfo(XElement simulatedInfo, 
                                              Dictionary<int, Tuple<byte, string>> deviceHeaders)
        {
            int subAddress;
            // subaddress must be an integer. A non-numeric value is traced and the entry is
            // ignored.
            if(!Int32.TryParse(simulatedInfo.Element("subaddress").Value, out subAddress))
            {
                Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "Missing <subaddress> or <memoryid> specifier");
                return;
            }
            // memoryid is required and must fit in a byte, or Byte.Parse throws.
            byte memoryId = Byte.Parse(simulatedInfo.Element("memoryid").Value);

            int hardwareId = -1;
            int boardRev = -1;
            string header = null;

            if(simulatedInfo.Element("hardwareid") != null)
            {
                hardwareId = Int32.Parse(simulatedInfo.Element("hardwareid").Value);
            }
            if(simulatedInfo.Element("revision") != null)
            {
                boardRev = Int32.Parse(simulatedInfo.Element("revision").Value);
            }
            if(simulatedInfo.Element("eeheader") != null)
            {
                header = simulatedInfo.Element("eeheader").Value;
            }

            // An eeheader given alone is stored as the header. A hardware id with a revision and
            // no header is stored as "id,rev", for example "12,3". Any other mix is stored as an
            // empty string.
            if(hardwareId == -1 && boardRev == -1 && header != null)
            {
                // A later simulation entry for the same subaddress replaces the earlier one.
                deviceHeaders[subAddress] = 
                    new Tuple<byte, string>(memoryId, header);
            }
            else if(hardwareId >= 0 && boardRev >= 0 && header == null)
            {
                deviceHeaders[subAddress] =
                    new Tuple<byte, string>(memoryId, String.Format("{0},{1}", hardwareId, boardRev));
            }
            else
            {
                deviceHeaders[subAddress] =
                    new Tuple<byte, string>(memoryId, "");
            }

        }

        /// <summary>
        /// Method - compares a string to the type of address
        /// </summary>
        /// <param name="parentClass"></param>
        /// <param name="addressType"></param>
        /// <returns></returns>
        [Conditional("DEBUG")]
        private void ReportOrphanedElements(Type addressType, XElement addressInfo)
        {
            m_ErrorList.AddRange(CheckForOrphanedElements(addressType, addressInfo));
        }

        /// <summary>
        /// Method - simple compare method to look for a very specific device
        /// </summary>
        /// <param name="identification"></param>
        /// <param name="hdwId"></param>
        /// <param name="bdRev"></param>
        private bool CompareIdentification(XElement identification, int hdwId, int bdRev)
        {
            // A description without a hardwareid never matches. The hardwareid must be a decimal
            // integer, or Int32.Parse throws.
            if ((identification.Element("hardwareid") != null) &&
                Int32.Parse(identification.Element("hardwareid").Value) == hdwId)
            {
                if (identification.Element("revision") != null)
                {
                    if (Int32.Parse(identification.Element("revision").Value) == bdRev)
                    {
                        return true;
                    }
                }
                else
                {
                    // A description without a revision matches only when the probe found no
                    // revision, which is signalled by -1.
                    if (bdRev == -1)
                    {
                        return true;
                    }
                }
            }

            return false;            
        }

        /// <summary>
        /// Method - Attempts to bind a non-transparent extension to it's bus for true configuration of the device
        /// </summary>
        /// <param name="hdwDevice"></param>
        /// <returns></returns>
        private bool ConnectNtbAndBind(PciDevice hdwDevice)
        {
            NonTransparentBridgeDevice device = hdwDevice.ExtensionInfo as NonTransparentBridgeDevice;
            // Assumes the extension is a bridge. Any other extension makes device null and throws
            // here.
            if (device.IsHotplugEnabled())
            {
                // When hot plug is enabled but the device is absent, the state is cleared and the
                // bind is skipped.
                if (device.HotplugDevicePresent(hdwDevice.DeviceId, m_HardwareSimulated))
                {
                    device.SetHotPlugState(true);
                }
                else
                {
                    device.SetHotPlugState(false);
                    return false;
                }
            }
            
            //687x flow - we can bind to it now.
            device.BindToChannel(hdwDevice.DeviceId, m_HardwareSimulated);
            
            return true;
        }

        /// <summary>
        /// Method - Save a latch into the list for cataloging.
        /// </summary>
        /// <param name="newLatch"></param>
        /// <param name="isHeader"></param>
        private void SaveLatches(List<LatchBase> newLatches)
        {
            // Ordinary latches and EEPROM latches are kept in separate dictionaries, so the same
            // name can exist once in each.
            foreach (var newLatch in newLatches)
            {
                try
                {
                    if (newLatch is Latch)
                    {
                        // When a name repeats, the first latch saved is kept and the later one is
                        // only traced as a warning.
                        m_LatchList.Add(newLatch.Name, newLatch as Latch);
                    }
                    else if (newLatch is EepromLatch)
                    {
                        m_EepromLatchList.Add(newLatch.Name, newLatch as EepromLatch);
                    }
                }
                catch (ArgumentException)
                {
                    Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, "Warning - Duplicate latch name: " + newLatch.Name);
                }
            }

        }


        /// <summary>
        /// Method - allows for dynamic removal of a device and all its latches from the instrument
        /// </summary>
        /// <param name="usbDev"></param>
        /// <returns></returns>
        private string[] RemoveLatches(IHotplugDevice dev)
        {
            List<string> allErrors = new List<string>();
            List<string> latches = new List<string>();

            // Latch names are rebuilt from the files the same way they were created, as the
            // trimmed name plus the device extension, so removal finds the same keys.
            foreach (string latchFile in dev.LatchFiles)
            {
                XDocument doc = XDocument.Load(latchFile);
                // The root element of each latch file must be latchlist, or topLevel is null.
                XElement topLevel = doc.Element("latchlist");
                foreach (XElement addressElement in topLevel.Elements("address"))
                {
                    foreach (string latchName in addressElement.Elements("latch").Where(latchElement => latchElement.Element("name") != null).Select(latchElement => latchElement.Element("name").Value))
                    {
                        latches.Add(latchName.Trim() + dev.ExtensionString);
                    }
                }
            }
            foreach (string latch in latches)
            {
                // A name in both dictionaries is removed only from the ordinary latch list.
                if (m_LatchList.ContainsKey(latch))
                {
                    m_LatchList.Remove(latch);
                }
                else if (m_EepromLatchList.ContainsKey(latch))
                {
                    m_EepromLatchList.Remove(latch);
                }
                else{
                    allErrors.Add("Latch not found to remove: " + latch);
                }
            }

            return allErrors.ToArray();
        }

        /// <summary>
        /// Method - get the board rev out of an eprom header latch
        /// </summary>
        /// <returns></returns>
        private bool GetEepromRevision(List<LatchBase> latches, out int boardRev)
        {
            EepromLatch headerLatch = null;

            foreach (LatchBase latch in latches)
            {
                // Only the first header latch in the list is used.
                if (latch is EepromLatch && ((EepromLatch)latch).IsHeader)
                {
                    headerLatch = latch as EepromLatch;
                    break;
                }
            }

            if (headerLatch != null)
            {
                EepromHeader header = new EepromHeader(headerLatch);
                int hdwId;
                // && binds tighter than ||, so in simulation the result is true even when the
                // header cannot be parsed. HeaderBdRevision still runs first and sets boardRev.
                if (header.HeaderBdRevision(out boardRev) && header.HeaderBaseHdwId(out hdwId) || m_HardwareSimulated)
                {
                    return true;
                }
            }
            // boardRev is 0 whenever false is returned.
            boardRev = 0;
            return false;
        }
    }
}
