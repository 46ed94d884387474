using System.Linq;
using HwMgr.Devices;

namespace HwMgr.Addresses.Eeprom
{
	/// <summary>
	/// Support simulation for quick checkout and optimistic development.
	/// General comment applicable to Virtual addresses; they can/should inherit from a class 
	/// that defines the virtual device's look-and-feel.  This inheritance scheme
	/// descends from the device's class, so the class serving up the simulated host interface should be derived from the
	/// dut's class too.
	/// </summary>
    public class M25P40VirtualEepromAddress : EepromRamAddress
    {
        /// <summary>
        /// The simulation keeps a RAM image sized to the M25P40 address range.
        /// </summary>
        public M25P40VirtualEepromAddress(HardwareDevice devIn, System.Threading.EventWaitHandle abortHandle)
            : base(devIn, abortHandle, new EepromM25P40())
        {
        }
    }
}
