namespace HwMgr.Addresses.Eeprom
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using HwMgr.Addresses.Serial;
    using HwMgr.Devices;

    /// <summary>
    /// This class is for use on the 89600xDev platform. Specifically, it is
    /// intended to write/read AT45DB642D Eeprom chips connected to the Xilinx
    /// FPGA and external to it.
    /// </summary>
    [XmlType("ConditionalFtdiUsbToXilinxSpiAT45DB642D")]
    public class ConditionalFtdiUsbToXilinxSpiAT45DB642DEepromAddress : FtdiUsbToXilinxSpiAT45DB642DEepromAddress
    {
      List<ushort> m_HWIDs;

      /// <summary>
      /// Starts with an empty ID list, so no header write passes until at least one hwid is
      /// configured.
      /// </summary>
      public ConditionalFtdiUsbToXilinxSpiAT45DB642DEepromAddress(HardwareDevice devIn, System.Threading.EventWaitHandle abortHandle)
        : base(devIn, abortHandle)
      {
        m_HWIDs = new List<ushort>();
      }

      [XmlProperty("hwid")]
      public ushort  HardwareIDs{ set { m_HWIDs.Add(value); } }
      
      /// <summary>
      /// This hides rather than overrides the base write, so a call through a base-class reference
      /// bypasses the ID check.
      /// </summary>
      public void write( Int32 byteCount, Byte[] srcPtr, Int32 startOffset )
      {
        // Only writes exactly the size of the header structure are considered; any other size is
        // dropped silently.
        if (Marshal.SizeOf(typeof(EepromHeader.EeHeader)) == byteCount)
        {
          EepromHeader.EeHeader data = new EepromHeader.EeHeader(srcPtr);
          // The stored hardware ID is in network byte order and is converted to host order before
          // the base ID is extracted.
          ushort hwId = (ushort)(EepromHeader.ExtractBaseHdwId((ushort)System.Net.IPAddress.NetworkToHostOrder(data.hardware_Id)));
          if (m_HWIDs.Contains(hwId))
          {
            base.write(byteCount, srcPtr, startOffset);
          }
        }
      }

    }

    
}
