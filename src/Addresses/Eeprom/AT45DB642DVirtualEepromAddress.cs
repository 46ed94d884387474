/*
 * Simulated AT45DB642D, named by the real class's SimulationType attribute: it passes a new
 * EepromAT45DB642D part to EepromRamAddress.
 */
using System.Threading;

using HwMgr.Devices;


namespace HwMgr.Addresses.Eeprom
{
	public class AT45DB642DVirtualEepromAddress : EepromRamAddress
	{
		public AT45DB642DVirtualEepromAddress( HardwareDevice devIn , EventWaitHandle abortHandle )
			: base(devIn, abortHandle, new EepromAT45DB642D())
		{}
	}
}
