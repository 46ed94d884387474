using System.Threading;

namespace HwMgr.Addresses.Eeprom
	{
	/// <summary>
	/// 93c66 eeprom witn 512 * 16 = 8192 bits.
	/// Eeprom is connected to PCI card using spie2 port and triggered by spie2CLK line.
	/// </summary>
	[XmlType("SpieNM93C66")]
	[SimulationType(typeof(SpieNM93C66VirtualEepromAddress))]
	public class SpieNM93C66EepromAddress : SpieNM93Cx6EepromAddress
		{
		/// <summary>
		/// Supplies the NM93C66 part description to the shared NM93Cx6 word-access logic.
		/// </summary>
		public SpieNM93C66EepromAddress(HwMgr.Devices.HardwareDevice devIn, EventWaitHandle abortHandle)
			: base(devIn, abortHandle, new EepromNM93C66())
			{
			}
		} // end public class SpieNM93C66EepromAddress : SpieNM93Cx6EepromAddress
	} // end namespace HwMgr.Addresses.Eeprom
