/*
 * Models the M24C512 I2C EEPROM by reusing the M24C32 access code with a 0x10000-byte address
 * limit, 128-byte pages and Size 4; simulation substitutes M24C32VirtualEepromAddress.
 */
using HwMgr.Devices;
using System.Threading;

namespace HwMgr.Addresses.Eeprom {
	/// <summary>
	/// M24C512 eeprom
	/// </summary>
	[XmlType("M24C512Eeprom")]
	[SimulationType(typeof(M24C32VirtualEepromAddress))]
	public class I2CbusM24C512EepromAddress : I2CbusM24C32EepromAddress {
		public I2CbusM24C512EepromAddress(HardwareDevice hdwIn, EventWaitHandle abortHandle)
			: base(hdwIn, abortHandle) {
			Size = 4;
			}
		public override int MaxAddress { get { return 0x10000; } }

		protected override int PageSize { get { return 128; } }

		} // end class I2CbusM24C512EepromAddress
	} // end namespace HwMgr.Addresses.Eeprom
