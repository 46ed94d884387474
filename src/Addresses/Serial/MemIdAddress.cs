/*
 * Reads the memory ID as an Sb2NonStdAddress on hardware, or in simulation as a RAM address backed
 * by the serial device's VirtualMemID.
 */
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
    [XmlType("MemId")]
    [SimulationType(typeof(MemIdVirtualAddress))]
    public class MemIdAddress : Sb2NonStdAddress
    {

        public MemIdAddress(HardwareDevice hdwDevice, EventWaitHandle abortHandle)
            : base(hdwDevice, abortHandle)
        {
        }

    } // MemIdAddress

    public class MemIdVirtualAddress : RamAddress
    {
        HardwareDevice m_HdwDevice;

        public MemIdVirtualAddress(HardwareDevice hdwDevice, EventWaitHandle abortHandle) : base(hdwDevice)
        {
            m_HdwDevice = hdwDevice;
            
            if (hdwDevice is SerialDevice)
            {
                InitialValue =
                    ((hdwDevice as SerialDevice).VirtualMemID);
            }
        }

        protected override void vread(out byte rtrn)
        {
            // Byte reads fetch VirtualMemID from the device on every call instead of returning the
            // stored initial value, so later changes to it are seen.
            rtrn = ((m_HdwDevice as SerialDevice).VirtualMemID);
        }// protected override void vread(out byte)	
    }

    
}
