/*
 * Simulated AT25080 part: hands EepromRamAddress a new EepromAT25080A part object and adds nothing
 * else.
 */
using System.Threading;
using HwMgr.Devices;


namespace HwMgr.Addresses.Eeprom
{
	public class AT25080VirtualEepromAddress : EepromRamAddress
	{
		public AT25080VirtualEepromAddress( HardwareDevice devIn , EventWaitHandle abortHandle )
			: base( devIn , abortHandle , new EepromAT25080A() )
		{}
	}
}
