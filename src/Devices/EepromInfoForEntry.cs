using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using HwMgr;
using HwMgr.Addresses;
using HwMgr.Addresses.Eeprom;
using HwMgr.Latches;

namespace HwMgr.Devices
{
  public class SuffixLengths
  {
    /// <summary>
    /// Lengths in characters of the suffix used for each bus type.
    /// </summary>
    public const byte PCI_SUFFIX_LEN = 1;
    public const byte ILB_SUFFIX_LEN = 4;
  }

  public class ManagedEepromHeader
  {
    public Int32 Bus;
    public Int32 Slot;
    public Int32 SubAddress;
    public String HeaderString;
    public String HardwareIdString;
    public String BusType;
    public String AssemblyName;
    public String LatchName;

    public ManagedEepromHeader() { }

    public ManagedEepromHeader(EeHeaderAccessInfo headerIn)
    {
      //set our instance variables from the header info.  Instance variables are public and not used elsewhere
      this.Bus = headerIn.Bus;
      this.Slot = headerIn.Slot;
      this.SubAddress = headerIn.Subaddress;
      this.HeaderString = headerIn.HeaderData;
      this.HardwareIdString = headerIn.HardwareIdRev;
      this.BusType = headerIn.BusType;
      this.AssemblyName = headerIn.AssemblyName;
      this.LatchName = headerIn.LatchName;
    }

  }

  // Holds Latch Header (i.e. header portion of EEPROM) configuration information
  // This is an aid supporting the translation between the APPLICATION LAYER and configuration file data.
  // 

  public class EeHeaderAccessInfo
  {
    // Module constants
    const byte MinSlot = 1;
    /// <summary>
    /// Slot range 1 to 31; out-of-range values are rejected by SetSlot, which callers use to stop
    /// enumeration.
    /// </summary>
    const byte MaxSlot = 31;
    const byte MinSubAdrs = 0;
    const byte MaxSubAdrs = 7;
    const byte MinBus = 0;
    const byte MaxBus = 9;

    //
    private int m_slot;
    private int m_subaddress;
    private int m_bus;
    private string m_LatchName;
    private string m_HeaderData;
    private string m_HardwareIdRev;
    private string m_BusType;
    private string m_AssemblyName;

    // Constructor - function designates default state values

    public EeHeaderAccessInfo()
    {
      m_slot = 0;
      m_subaddress = 0;
      m_bus = 0;
      m_LatchName = "";
      m_HeaderData = "";
      m_HardwareIdRev = "";
      m_BusType = "Serial";
      m_AssemblyName = "";
    }

    public EeHeaderAccessInfo(EeHeaderAccessInfo src)
    {
      m_slot = src.m_slot;
      m_subaddress = src.m_subaddress;
      m_bus = src.m_bus;
      m_LatchName = src.m_LatchName;
      m_HeaderData = src.m_HeaderData;
      m_HardwareIdRev = src.m_HardwareIdRev;
      m_BusType = src.m_BusType;
      m_AssemblyName = src.m_AssemblyName;
    }


    // PROPERTIES
    // This logic allows call sites to omit Set/Get type prefixes and
    // to have a simple syntax through C#-aware code

    public int Slot { get { return m_slot; } }
    public int Subaddress { get { return m_subaddress; } }
    public int Bus { get { return m_bus; } }
    public string LatchName { get { return m_LatchName; } set { m_LatchName = value; } }
    public string HeaderData { get { return m_HeaderData; } }
    public string HardwareIdRev { get { return m_HardwareIdRev; } }
    public string BusType { get { return m_BusType; } set { m_BusType = value; } }
    public string AssemblyName { get { return m_AssemblyName; } set { m_AssemblyName = value; } }


    //
    // Operator overloading

    public static bool operator ==(EeHeaderAccessInfo src, EeHeaderAccessInfo assy)
    {
      // If both are null, or both are same instance, return true.
      if (src == (object)assy) return true;

      // If one is null, but not both, return false.
      if (((object)src == null) || ((object)assy == null)) return false;

      // Include all of your fields in the bitwise-and.
      return src.m_slot == assy.Slot && src.m_subaddress == assy.Subaddress;
    }

    public static bool operator !=(EeHeaderAccessInfo src, EeHeaderAccessInfo assy)
    {
      return !(src == assy);
    }


    /// <summary>
    /// Zero-padded, for example id 12 and revision 3 give "0012.03".
    /// </summary>
    public static void FormatHdwIdAsString(Int16 hdwId, Int16 hdwRev, ref string trgt) { trgt = string.Format("{0:D4}.{1:D2}", hdwId, hdwRev); }


    //
    // Methods

    // Set object to values of supplied parameter.

    public EeHeaderAccessInfo CopyFrom(EeHeaderAccessInfo src)
    {
      m_slot = src.m_slot;
      m_subaddress = src.m_subaddress;
      m_bus = src.m_bus;
      m_LatchName = src.m_LatchName;
      m_HeaderData = src.m_HeaderData;
      m_HardwareIdRev = src.m_HardwareIdRev;
      m_BusType = src.m_BusType;
      m_AssemblyName = src.m_AssemblyName;

      return this;
    }


    public override int GetHashCode()
    {
      // Hashes all fields while Equals uses only slot and subaddress, so equal objects can hash
      // differently.
      return m_slot.GetHashCode() ^ m_subaddress.GetHashCode() ^ m_bus.GetHashCode() ^ m_LatchName.GetHashCode() ^ m_HeaderData.GetHashCode() ^ m_HardwareIdRev.GetHashCode() ^ m_BusType.GetHashCode() ^ m_AssemblyName.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      if (obj == null) return false;

      var convertedComparable = obj as EeHeaderAccessInfo;
      if ((object)convertedComparable == null) return false;

      return (m_slot == convertedComparable.m_slot && m_subaddress == convertedComparable.m_subaddress);
    }

    // Set values in the struct - Success !! Fail
    //  The Set methods are also used for enumeration status control.
    //  User can force enumeration to stop by specifying invalid values.

    public Boolean SetSlot(int slot)
    {
      bool retval = false;
      if (slot >= MinSlot && slot <= MaxSlot)
      {
        m_slot = slot;
        retval = true;
      }
      return retval;
    }



    public Boolean SetSubaddress(int subAdrs)
    {
      bool retval = false;
      if (subAdrs >= MinSubAdrs && subAdrs <= MaxSubAdrs)
      {
        m_subaddress = subAdrs;
        retval = true;
      }
      return retval;
    }

    public Boolean SetBus(string nam)
    {
      bool retval = false;
      // Only the single character after the last underscore is read, so "Pci_12" gives bus 1; a
      // non-digit throws.
      int lowBarPos = nam.LastIndexOf("_");
      // If we found the index at which a data-bearing character appears
      // set up bus index by converting the found character
      if (lowBarPos >= 0 && nam.Length > lowBarPos + 1)
      {
        string busNoString = nam.Substring(lowBarPos + 1, 1);
        m_bus = Convert.ToInt32(busNoString);
        retval = true;
      }
      return retval;
    }


    public Boolean SetHeaderData(string hdr)
    {
      bool retval = false;

      EepromHeader.EeHeader tmpStruct;
      // An empty header is accepted without parsing.
      if (hdr == "" || EepromHeader.StringToHeader(hdr, out tmpStruct))
      {
        m_HeaderData = hdr;
        retval = true;
      }
      return retval;
    }


    public Boolean SetHardwareIdRev(string hdr)
    {
      short hardId, hardRev;
      // Optional hardwareid/rev string.
      if (hdr == "")
      {
        hardId = 0;
        hardRev = 0;
      }
      else
      {
        EepromHeader.EeHeader tmpStruct;
        if (!EepromHeader.StringToHeader(hdr, out tmpStruct))
        {
          // An unparsable string clears the stored value as well as returning false.
          m_HardwareIdRev = "";
          return false;
        }

        // While the spec for the Base-hdw-id in EEPROM is that it is unsigned,
        // we play a little trick, because the corresponding structure field is signed.
        // This is unlikely to matter because we don't expect the base-hdw-id, even though
        // four-digits, should ever cross the signed boundary (15-bit signed?)
        // The stored value is in network byte order.
        hardId = EepromHeader.ExtractBaseHdwId((ushort) IPAddress.NetworkToHostOrder((short) tmpStruct.hardware_Id));
        // Id and revision are both extracted from the same hardware_Id word after swapping from
        // network byte order.
        hardRev = EepromHeader.ExtractBdRevision((ushort) IPAddress.NetworkToHostOrder((short) tmpStruct.hardware_Id));
      }
      FormatHdwIdAsString(hardId, hardRev, ref m_HardwareIdRev);
      return true;
    }
  }


  //////////////////////////////////////
  // Instrument configuration - this class is used to represent a collection of latches that are part of
  //   a unique instrument configuration.
  // 
  // For example, most of the interesting analyzers may have some combination of latches that are specific to
  //  that model.  This object allows the model-specific class to share an interface to the HWMgr library.
  // 
  // The model is designed to be a sort of smart-pointer, where the caller constructs this data structure as needed,
  // and then passes the structure to the various processing methods in the library.
  // 

  public class InstrumentConfig
  {
    //
    private SortedDictionary<string, Latch> latches;
    private SortedDictionary<string, EepromLatch> eeLatches;

    // Constructor


    public InstrumentConfig(SortedDictionary<string, Latch> lch, SortedDictionary<string, EepromLatch> eeLch)
    {
      latches = lch;
      eeLatches = eeLch;
    }

    // Public interface

    //
    // WINUSB - We may, with some effort, employ EEPROMs in USB-connected devices.
    //   Thus, the below condition of PCI device-enumeration is not germaine here.
    //
    public bool SetInfo(int key, String idInfo)
    {
      Boolean retval = false;

      foreach (var thisLatch in this.eeLatches.Values)
      {
        // The first header latch in the given slot is written; others are ignored.
        if (thisLatch.IsHeader && (thisLatch.SlotValue() == key))
        {
          var hdrHandler = new EepromHeader(thisLatch);

          retval = hdrHandler.WriteHeader(idInfo);
          break;
        }
      }

      return retval;
    }

    public bool SetInfo(string assemblyName, String idInfo, int instance)
    {
      Boolean retval = false;
      foreach (var thisLatch in this.eeLatches.Values)
      {
        // Only PCI and USB header latches are matched by assembly name and instance.
        if (thisLatch.IsHeader &&
          ((thisLatch.GetBusType() == EepromLatch.BusType.PciBus) || (thisLatch.GetBusType() == EepromLatch.BusType.Usb)))
        {
          if ((thisLatch.AssemblyID == assemblyName) && (thisLatch.Instance == instance))
          {
            var hdrHandler = new EepromHeader(thisLatch);
            retval = hdrHandler.WriteHeader(idInfo);
            break;
          }
        }
      }
      return retval;
    }
  }

}
