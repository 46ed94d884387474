using System;

namespace HwMgr.Devices
{
  /// <summary>
  /// Device string format is Bus#Device#ID
  /// </summary>
  public class DeviceString
  {
    readonly string m_String;
    readonly string m_Bus;
    readonly string m_Device;
    readonly string m_ID;

    public DeviceString(DeviceString orig)
    {
      m_String = orig.m_String;
      m_Bus = orig.m_Bus;
      m_Device = orig.m_Device;
      m_ID = orig.m_ID;
    }

    protected DeviceString(string str, string bus, string dev, string id)
    {
      m_String = str;
      m_Bus = bus;
      m_Device = dev;
      m_ID = id;
    }

    /// <summary>
    /// Return the string representation of the Bus, Device, ID triple.
    /// </summary>
    public string String { get { return m_String; } }
    /// <summary>
    /// Return the string representation of the device Bus.
    /// Format is generally of the form: Pci_0000_02_00_0
    /// </summary>
    public string Bus { get { return m_Bus; } }
    /// <summary>
    /// The string representation of the virtual device
    /// Format is generally of form: Vid_0957&Pid_0acd
    /// </summary>
    public string Device { get { return m_Device; } }
    /// <summary>
    /// Physical Id of the device
    /// Format is generally of the form: 5&8EC9F87&0&0401&0801 or 3&2411e6fe&0&08
    /// </summary>
    public string ID { get { return m_ID; } }


    /// <summary>
    /// Returns null when the string has no backslash; a third separator stays inside the ID part.
    /// </summary>
    public static DeviceString Construct(string str)
    {
      // Device string contains 0, 1 ot 2 '\' separators - Get the separator positions
      int firstSepIndex = str.IndexOf('\\');
      int nextStartIndex = firstSepIndex + 1;
      int secondSepIndex = str.IndexOf('\\', nextStartIndex);

      if (firstSepIndex < 0)
        return null;

      string bus;
      string dev;
      string id;

      // The second search starts after the first separator, so a positive index always means three
      // parts.
      if (secondSepIndex > 0)
      {
        // All three parts included in device string:  "<Bus> \ <device> \ <Id>"
        bus = str.Substring(0, firstSepIndex);
        dev = str.Substring(nextStartIndex, secondSepIndex - nextStartIndex);
        id = str.Substring(secondSepIndex + 1);
      }
      else
      {
        // Only 2 parts to the device string:  "<Bus> \ <device>"
        bus = str.Substring(0, firstSepIndex);
        dev = str.Substring(firstSepIndex + 1);
        //
        // Under WinUsb operations, the device string does not require the ID portion
        //  of the string, and we do not check for one (i.e. it has no meaning)
        //
        id = "";
      }

      return new DeviceString(str, bus, dev, id);
    }


    // Overloaded operators
    public static bool operator ==(DeviceString ImpliedObject, DeviceString other)
    {
      // Compares only the full string; a null operand equals only null.
      if ((object)ImpliedObject == null || (object)other == null)
        return ImpliedObject == (object)other;
      return (ImpliedObject.m_String.CompareTo(other.m_String) == 0);
    }
    public static bool operator !=(DeviceString ImpliedObject, DeviceString other)
    {
      return (ImpliedObject.m_String.CompareTo(other.m_String) != 0);
    }

    public override int GetHashCode()
    {
      // Any null part would throw here; Construct always sets ID to an empty string rather than
      // null.
      return m_String.GetHashCode() ^ m_Bus.GetHashCode() ^ m_Device.GetHashCode() ^ m_ID.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      var convertedComparable = obj as DeviceString;
      if ((object)convertedComparable != null)
      {
        return (m_String.Equals(convertedComparable.m_String) &&
                m_Bus.Equals(convertedComparable.m_Bus) &&
                m_Device.Equals(convertedComparable.m_Device) &&
                m_ID.Equals(convertedComparable.m_ID));
      }
      // For non-DeviceString objects this falls back to reference equality.
      return base.Equals(obj);
    }

    public override string ToString()
    {
      return string.Format("Bus:{0}, Device:{1}, ID:{2}", m_Bus, m_Device, m_ID);
    }
  }
}
