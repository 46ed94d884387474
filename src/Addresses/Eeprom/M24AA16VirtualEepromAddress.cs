using HwMgr.Devices;
using System.Threading;

namespace HwMgr.Addresses.Eeprom {
	public class M24AA16VirtualEepromAddress : EepromRamAddress {
		public M24AA16VirtualEepromAddress(HardwareDevice hdwIn, EventWaitHandle abortHandle) :
			base(hdwIn, abortHandle, new EepromM24AA16()) {
			}
		} // end public class M24AA16VirtualEepromAddress : EepromRamAddress
	} // end namespace HwMgr.Addresses.Eeprom
