using HwMgr.Devices;
using System.Threading;

namespace HwMgr.Addresses.Eeprom {
	/// <summary>
	/// A RAM-backed memory with the same NM93C66 part description as the real address.
	/// </summary>
	public class SpieNM93C66VirtualEepromAddress : EepromRamAddress		{
		public SpieNM93C66VirtualEepromAddress(HardwareDevice devIn, EventWaitHandle abortHandle) :
			base(devIn, abortHandle, new EepromNM93C66())
			{
			}
		} // end public class SpieNM93C66VirtualEepromAddress : EepromRamAddress
	} // end namespace HwMgr.Addresses.Eeprom
