/*
 * Simulates a one-byte EEPROM cell in memory: the constructor seeds it with 128, write stores the
 * first source byte and read hands it back, and both accept only one byte at offset 0, throwing
 * ArgumentException for any other count or offset.
 */
using System;
using System.Threading;
using HwMgr.Devices;


namespace HwMgr.Addresses.Eeprom
{
	public class AD5232VirtualEepromAddress : EepromAddress
	{
		public AD5232VirtualEepromAddress( HardwareDevice devIn , EventWaitHandle abortHandle )
			: base( devIn , abortHandle )
		{
			m_CellValue = DefaultedValue;
		}

		public override int MaxAddress
		{
			// Only offset 0 exists, so the highest address is also the lowest.
			get { return MaxByteAdrs; }
		}

		public override int SlotValue
		{
			get { return m_SerialDevice.DeviceAddress; }
		}

		public override void write( int byteCount , byte[] srcPtr , int startOffset )
		{
			if ( byteCount != MaxByteLength || startOffset != MaxByteAdrs )
				throw new ArgumentException( "AD5232VirtualEepromAddress.write" );

			m_CellValue = srcPtr[0];
		}

		public override void read( int byteCount , byte[] trgtPtr , int startOffset )
		{
			if ( byteCount != MaxByteLength || startOffset != MaxByteAdrs )
				throw new ArgumentException( "AD5232PotEepromAddress::read" );

			trgtPtr[0] = m_CellValue;
		}

		const byte MaxByteLength = 1;
		const byte MaxByteAdrs = 0;
		// It's 128 because that's the neutral value
		const byte DefaultedValue = 128;
		byte m_CellValue;
	}
}
