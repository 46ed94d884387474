using HwMgr.Devices;
using System.Threading;

namespace HwMgr.Addresses.Eeprom {
	/// <summary>
	/// A RAM-backed memory using the SPD part description.
	/// </summary>
	public class SPDVirtualEepromAddress : EepromRamAddress
		{
		public SPDVirtualEepromAddress(HardwareDevice hdwIn, EventWaitHandle abortHandle) :
			base(hdwIn, abortHandle, new EepromSPD())
			{
			}
		} // end public class SPDVirtualEepromAddress : EepromRamAddress
	} // end namespace HwMgr.Addresses.Eeprom
