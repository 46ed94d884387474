using HwMgr.Devices;
using System.Threading;

namespace HwMgr.Addresses.Eeprom {
	/// <summary>
	/// A RAM-backed memory using the M24C32 part description.
	/// </summary>
	public class M24C32VirtualEepromAddress : EepromRamAddress
		{
		public M24C32VirtualEepromAddress(HardwareDevice hdwIn, EventWaitHandle abortHandle) :
			base(hdwIn, abortHandle, new EepromM24C32())
			{
			}
		} // end public class M24C32VirtualEepromAddress : EepromRamAddress
	} // end namespace HwMgr.Addresses.Eeprom
