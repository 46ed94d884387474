using Agilent.Physics.Timing;
using HwMgr.Addresses.Serial;
using HwMgr.Addresses.Usb;
using HwMgr.Devices;
using System;
using System.Threading;

namespace HwMgr.Addresses.Eeprom {
	[XmlType("FtdiUsbToXilinxSpiAT45DB642D")]
	public class FtdiUsbToXilinxSpiAT45DB642DEepromAddress : FT4232hToSpiAddress, IEepromAddress {
		private const ushort mc_PageSize = 1024;
		private const byte mc_WriteOpcode = 0x86;
		private const byte mc_ReadRegOpcode = 0xA9;
		private const byte mc_ReadOpcode = 0xA9;

		private const byte mc_IACtrl_MemoryWrite = 0x00;    // This is the most confusing thing about this FTDI chip to Xilinx flash EEPROM interface.
															// The method of accessing which FTDI address each pin is shcoking.
															// Why on earth would Digilent decide to use their own algorithm to create
															// a memory map?
															// In any case, when doing a page write to the EEPROM, CS_B must be low, and
															// MOSI must be low.
															// Data is then shifted in MSB first - each of these 8 cycles is accompanied
															// by a rising edge of TMS.  The last write of data should have TMS=1.  This
															// new data will be committed to CACHE A or CACHE B depending on if the
															// contents of DPR is 1 or 0 respectively.
		private const byte mc_IACtrl_MemoryRead = 0x01;     // In the mc_IACtrl_MemoryWrite case, we still need to be shifting out
															// data while TMS is low.  This dumps the data into the SPI shift
															// register so that it is available for the next TDI write cycle.
		private const byte mc_IACtrl_ResetFlash = 0x00;
		private const byte mc_IACtrl_GetFromFlash = 0x02;   // This instruction forces a data transfer from the PDR regs to either
															// CACHE A or CACHE B as designated by the contents of DPR
		private const byte mc_IACtrl_SendToFlash = 0x04;    // This instruction forces a data transfer from either CACHE A or CACHE
															// B as designated by the contents of DPR through the PDR and down the
															// SPI bus.

		private const byte mc_IAStatus_Done = 0x01;
		private const byte mc_IAStatus_Error = 0x02;
		private const byte mc_IAStatus_Flash_SPI_Busy = 0x04;


		private const byte mc_EepromAddressOffset = 0;  // Don't ask...

			// The physics-required operation sequence is:
			// Load command value into xmit buffer
			// Load page number into xmit buffer
			// Send operation command to FTDI to FPGA spi bridge
		private const byte mc_EepromDataOffset = 1;     // Page write or read
		private const byte mc_EepromControlOffset = 2;  // Ctrl/Status Write or Read
		private const byte mc_EepromStatusOffset = 3;   // Status Read (FTDI FPGA SPI bridge)

		private const byte mc_EepromFlashCommand = 4;           // Note that in the op sequence above this is the last thing written to the bridge, but in the FPGA the order is reversed
		private const byte mc_EepromFlashCommandPageWrite = 0x82;
		private const byte mc_EepromFlashCommandPageRead = 0xD2;
		private const byte mc_EepromFlashCommandStatusRead = 0xD7;
		
		private const byte mc_StatusDoneMask = 0x01;

		private const byte mc_FlashStatusDoneMask = 0x80;
		
		private uint m_SubAddress = 0;
		private byte m_DeviceNumber = 0;// Assumed that this single device XC3Ser1024 spiFlash

		private EventWaitHandle m_AbortEvent;

		#region constructor
		// -----------------------------------------------------
		// Constructor
		// -----------------------------------------------------
		public FtdiUsbToXilinxSpiAT45DB642DEepromAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
				: base(devIn)
			{
			m_AbortEvent = abortHandle;
			}

		public override AccessType DefaultAccess
			{
			get
				{
				return AccessType.ReadWrite;
				}
			}
		#endregion constructor

		#region HardwareAddress methods

		public EepromAddress.BusType AddressBusType
			{
			get { return EepromAddress.BusType.Usb; }
			}


		[XmlProperty("subaddress")]
		public uint SubAddress
			{
			get
				{
				return m_SubAddress;
				}
			set
				{
				m_SubAddress = value;
				// The sub address is stored whole, while the bridge register base drops its low
				// two bits; Init takes those two bits as the device number.
				m_DeviceAddress = value >> 2;		// Accounting for offset into device
				}
			}
		/// <summary>
		/// 0x10000000 &gt;&gt; 5 gives 0x800000, the largest byte address accepted.
		/// </summary>
		public int MaxAddress { get { return 0x10000000 >> 5; } }
		public int SlotValue { get { return 0; } }

		public override void Init()
            {
			base.Init();
			Width = 32;
			// Only the low two bits select the device, so sub addresses 4 and 0 name the same
			// device at different register bases.
			m_DeviceNumber = (byte)(m_SubAddress & 0x03);
			}

		public void write(int byteCount, byte[] srcPtr, int startOffset)
			{
			uint retVal = 0;
			byte[] xmtPg0Hdr = new byte[4];
			byte[] xmtPg1Hdr = new byte[4];

			// An unaligned start shares its first four-byte word with bytes that must keep their
			// current values, so that word is read before the page is modified.
			if ((startOffset % 4) != 0)	// Read first 4 if not on a 4 byte boundary, need to override
										// the first write.
				{
				read(4, xmtPg0Hdr, startOffset & ~0x3);
				}
			// An unaligned end also shares its last word with bytes to keep, so that word is read
			// as well.
			if (((startOffset + byteCount) % 4) != 0)	// Read first 4 if not on a 4 byte boundary, need to override
														// the last write.
				{
				read(4, xmtPg1Hdr, (startOffset + byteCount) & ~0x3);
				}

			int WordCount = 0;
			// This is the page holding the first byte, for example offset 2050 / 1024 gives page
			// 2.
			ushort xPageNumber = (ushort)(startOffset / (double)mc_PageSize);
			for (int i = 0; i < byteCount; i++)
				{
				int bufOfst = i + startOffset;
				// Page loading
				if (((bufOfst % mc_PageSize) == 0) || i == 0 )	// If first write, or are moving to a new page
					{
					// Every page is loaded into the bridge cache first, so bytes not being written
					// go back to flash unchanged.
					if ((retVal = LoadDataIntoXilinx(xPageNumber)) != 0)
						{
						throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::write: " + ErrorString(retVal));
						}
					m_ControlBuffer.Buffer[0] = mc_WriteOpcode;
					m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromControlOffset);
					m_ControlBuffer.Buffer[2] = mc_IACtrl_ResetFlash;
					m_ControlBuffer.Buffer[3] = 0x00;
					m_ControlBuffer.Buffer[4] = 0x00;
					m_ControlBuffer.Buffer[5] = (byte)((m_DeviceNumber << 4) | mc_IACtrl_ResetFlash);
					if((retVal = CommonControl(m_ControlBuffer, 6, 48)) != 0)
						{
						throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::write: " + ErrorString(retVal));
						}


					// Set the column to start writing on in the target device Page
					int columnNumber = (bufOfst % mc_PageSize) >> 2; // Account for 4 byte increment.
					m_ControlBuffer.Buffer[0] = mc_WriteOpcode;
					m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromAddressOffset);
					m_ControlBuffer.Buffer[2] = 0x00;
					m_ControlBuffer.Buffer[3] = 0x00;
					m_ControlBuffer.Buffer[4] = 0x00;
					m_ControlBuffer.Buffer[5] = (byte)(columnNumber);

					if ((retVal = CommonControl(m_ControlBuffer, 6, 48)) != 0)
						{
						throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::write: " + ErrorString(retVal));
						}
					}
				// End Page Loading

				// Write data into the page buffer (cache0   or cache1 depending on DPR) independent of page address
				// Create a 4 byte record (63:0)
				// What follows is a simple but kind of clumsy algorithm to keep track of things
				// WordCount keeps track of the 4 byte boundary byte counter
				// I start it off assuming it was on a 4 byte boundary
				// 1 - Perform page load
				// 2 - If it is first iteration of the byte loop (i==0) and not on 4 byte boundary,
				//		then byte alignment , create byte stuffing - force wordCount to be # of stuffed bytes
				//		Note that in this case we use the xmtPg0Hdr buffer 
				if (i == 0 && ((startOffset % 4) != 0))
					{
					// The first word starts at the byte's position inside it, so the earlier slots
					// keep the header bytes copied below.
					WordCount = startOffset % 4;
					m_WriteDataBuffer.Buffer[0] = xmtPg0Hdr[0];
					m_WriteDataBuffer.Buffer[1] = xmtPg0Hdr[1];
					m_WriteDataBuffer.Buffer[2] = xmtPg0Hdr[2];
					m_WriteDataBuffer.Buffer[3] = xmtPg0Hdr[3];
					}
				m_WriteDataBuffer.Buffer[WordCount] = srcPtr[i];

				// One four-byte word is pushed to the bridge each time the fourth slot is filled.
				if (((WordCount++) % 4) == 3)
					{
					m_ControlBuffer.Buffer[0] = mc_WriteOpcode;
					m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromDataOffset);

					if ((retVal = CommonWrite(m_ControlBuffer, 2, 16, m_WriteDataBuffer, 4, 32)) != 0)
						{
						throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::write: " + ErrorString(retVal));
						}
					WordCount = 0;
					}
				// Test for writing low order data existing in last quadword
				else if (i == byteCount - 1)
					{
					for (uint j = 0; j < 4 - WordCount; j++)
						{
						m_WriteDataBuffer.Buffer[WordCount + j] = xmtPg1Hdr[WordCount + j];
						}
					m_ControlBuffer.Buffer[0] = mc_WriteOpcode;
					m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromDataOffset);

					if ((retVal = CommonWrite(m_ControlBuffer, 2, 16, m_WriteDataBuffer, 4, 32)) != 0)
						{
						throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::write: " + ErrorString(retVal));
						}
					WordCount = 0;
					}

				// Commit data to FLASH memory
				if (((bufOfst % mc_PageSize) == 1023) || (i == byteCount - 1))
					{
					// Send data set cache A/B page to Flash through cache DPR/PDR
					if ((retVal = WriteDataToFlash(xPageNumber++)) != 0)
						{
						throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::write: " + ErrorString(retVal));
						}
					}
				}
			}

		/// <summary>
		/// Reads each needed page into the bridge cache and copies bytes out of four-byte words. If
		/// a step fails, the first byteCount bytes of the target are zeroed before the exception is
		/// thrown.
		/// </summary>
		public void read(int byteCount, byte[] trgtPtr, int startOffset)
			{
			uint retVal = 0;
			ushort pageAddressIncrement = 0;

			// Set page number in those Xilinx DPRs
			ushort xPageNumber = (ushort)(startOffset / (double)mc_PageSize);
			pageAddressIncrement = xPageNumber;
			int RdWord = 0;
			for (int i = 0; i < byteCount; i++)
				{
				int bufOfst = i + startOffset;	// Normalized to the physics object buffer byte position
				// Page loading
				if (((bufOfst % mc_PageSize) == 0) || (i == 0))
					{
					if ((retVal = LoadDataIntoXilinx(pageAddressIncrement++)) != 0)
						{
						Array.Clear(trgtPtr, 0, byteCount);
						throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::read: " + ErrorString(retVal));
						}
					// Load address pointer (represents page number and offset in the page to begin reading at into XPR
					// Set the column to start writing on in the target device Page
					int columnNumber = (bufOfst % mc_PageSize) >> 2; // Account for 4 byte increment.
					m_ControlBuffer.Buffer[0] = mc_WriteOpcode;
					m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromAddressOffset);
					m_ControlBuffer.Buffer[2] = 0x00;
					m_ControlBuffer.Buffer[3] = 0x00;
					m_ControlBuffer.Buffer[4] = 0x00;
					m_ControlBuffer.Buffer[5] = (byte)(columnNumber);

					if ((retVal = CommonControl(m_ControlBuffer, 6, 48)) != 0)
						{
						Array.Clear(trgtPtr, 0, byteCount);
						throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::read: " + ErrorString(retVal));
						}
					}

				// Fetch data from the 32 bit port in the FgaSpiFlash device and 
				// select the appropriate 32 bit word to be copied.
				if ((RdWord % 4) == 0 || i == 0)
					{
					m_ControlBuffer.Buffer[0] = mc_ReadOpcode;
					m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromDataOffset);
					m_ControlBuffer.Buffer[2] = 0x00;
					if ((retVal = CommonRead(m_ControlBuffer, 3, 17, m_ReadDataBuffer, 4, 32)) !=	0)
						{
						Array.Clear(trgtPtr, 0, byteCount);
						throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::read: " + ErrorString(retVal));
						}
					RdWord = 0;
					}

				if (i == 0 && startOffset % 4 != 0)	// Account the need to address first byte at 3 or 2 or 1
													// This is just adding an offset into the 4 byte long quadword we need
													// to start with.
					{
					// For an unaligned start the copy begins partway into the first word, for
					// example offset 6 begins at byte 2.
					RdWord = startOffset % 4;
					}

				trgtPtr[i] = m_ReadDataBuffer.Buffer[RdWord++];
				}
			}

		public EepromAddress.Status GetStatus()
			{
			EepromAddress.Status xEpromStatus = EepromAddress.Status.StatusDefault;

			return xEpromStatus;
			}
		#endregion HardwareAddress methods

		#region Protected Methods

		//-------------------------------------------
		// Generic Xilinx Spi EEPROM Flash Read/Write
		// implementation functions
		//-------------------------------------------
		protected uint LoadDataIntoXilinx(ushort page)
			{
			uint ftstatus = 0;
			// The page number is shifted left by 10 into the row address, for example page 3 gives
			// 0xC00.
			uint calcRow = (uint)(page) << 10; // (1 rpw = 1024 = 2^10 (byte) or 64 (quad words)
			
			byte deviceId = (byte)(m_DeviceNumber << 4);
			
			// ensure flash not busy
			ftstatus = WaitForFlashReady();
			if (ftstatus != 0)
				{
				return ftstatus;
				}

			// load page number into PageAddrs Reg
			m_ControlBuffer.Buffer[0] = mc_WriteOpcode;
			m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromFlashCommand);
			m_ControlBuffer.Buffer[2] = mc_EepromFlashCommandPageRead;
			m_ControlBuffer.Buffer[3] = (byte)(calcRow >> 16);
			m_ControlBuffer.Buffer[4] = (byte)(calcRow >> 8);
			m_ControlBuffer.Buffer[5] = (byte)(calcRow);

			if ((ftstatus = CommonControl(m_ControlBuffer, 6, 48)) != 0)
				{
				return ftstatus;
				}

			// Signal kicking page load into the flash sense registers (Cache A or
			// Cache B), pre-fetch one cycle ahead of next load
			m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromControlOffset);
			m_ControlBuffer.Buffer[2] = 0x00;
			m_ControlBuffer.Buffer[3] = 0x00;
			m_ControlBuffer.Buffer[4] = 0x00;
			m_ControlBuffer.Buffer[5] = (byte)(deviceId | mc_StatusDoneMask | mc_IACtrl_GetFromFlash);

			if ((ftstatus = CommonControl(m_ControlBuffer, 6, 48)) != 0)
				{
				return ftstatus;
				}

			// Release control
			m_ControlBuffer.Buffer[5] = (byte)(deviceId | mc_StatusDoneMask | mc_IACtrl_MemoryRead);
			
			if ((ftstatus = CommonControl(m_ControlBuffer, 6, 48)) != 0)
				{
				return ftstatus;
				}

			// ensure flash not busy
			ftstatus = WaitForFlashCommandDone();

			return ftstatus;
			}
		
		/// <summary>
		/// Same command sequence as LoadDataIntoXilinx, but it sends the cache back to flash with
		/// the page-write command.
		/// </summary>
		protected uint WriteDataToFlash(ushort page)
			{
			uint ftstatus = 0;
			uint calcRow = (uint)(page) << 10; // (1 rpw = 1024 = 2^10 (byte) or 64 (quad words)

			byte deviceId = (byte)(m_DeviceNumber << 4);

			// Load data into cache A based on page address
			// Load page number into PageAddrs Reg
			m_ControlBuffer.Buffer[0] = mc_WriteOpcode;
			m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromFlashCommand);
			m_ControlBuffer.Buffer[2] = mc_EepromFlashCommandPageWrite;
			m_ControlBuffer.Buffer[3] = (byte)(calcRow >> 16);							// Page addr 23 - 16
			m_ControlBuffer.Buffer[4] = (byte)((calcRow >> 8) | 0x00);					// Page addr 15 - 8
			m_ControlBuffer.Buffer[5] = (byte)(((calcRow & 0xFF)));		// Page addr 7 - 0

			if ((ftstatus = CommonControl(m_ControlBuffer, 6, 48)) != 0)
				{
				return ftstatus;
				}

			// Clock data by kicking register control germane to cache A or B
			m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromControlOffset);
			m_ControlBuffer.Buffer[2] = 0x00;
			m_ControlBuffer.Buffer[3] = 0x00;
			m_ControlBuffer.Buffer[4] = 0x00;
			m_ControlBuffer.Buffer[5] = (byte)(deviceId | 0x00 | mc_IACtrl_SendToFlash);

			if ((ftstatus = CommonControl(m_ControlBuffer, 6, 48)) != 0)
				{
				return ftstatus;
				}

			// Release control
			m_ControlBuffer.Buffer[5] = (byte)(deviceId | 0X01 | 0x00);

			if ((ftstatus = CommonControl(m_ControlBuffer, 6, 48)) != 0)
				{
				return ftstatus;
				}

			ftstatus = WaitForFlashCommandDone();

			return ftstatus;
			}

		/// <summary>
		/// Returns 0 once the flash reports ready. Without an abort handle it returns 20 straight
		/// away without polling; it gives up after 1000 polls or when the abort handle is
		/// signalled.
		/// </summary>
		protected uint WaitForFlashReady()
			{
			uint ftstatus = 20;
			int waitHandle;
			bool bStatus = false;
			bool abortFlag = false;
			int errorCount = 0;
			if (m_AbortEvent != null)
				{
				while (!(bStatus = QueryFlashStatusReadyBit()) && !abortFlag)
					{
					waitHandle = WaitHandle.WaitAny(new WaitHandle[] { m_AbortEvent }, 0); // check for user abort

					switch (waitHandle)
						{
						case -1:
							ftstatus = 4;
							break;
						case WaitHandle.WaitTimeout:
							break;
						case 0:
							abortFlag = true;
							break;
						default:
							break;
						}

					if (++errorCount > 1000)
						{
						break;
						}	
					}

				if (bStatus)
					{
					ftstatus = 0;
					}
				}

			return ftstatus;
			}

		/// <summary>
		/// Issues a status-read command through the bridge and then polls the data register up to
		/// 256 times for bit 0x80 in any of the four bytes. A failed control step throws instead of
		/// returning false.
		/// </summary>
		protected bool QueryFlashStatusReadyBit()
			{
			uint ftstatus = 0;
			bool bReadyStatus = false;
			byte deviceId = (byte)(m_DeviceNumber << 4);

			// Load status register read command into EepromFlashCommand cmd register
			m_ControlBuffer.Buffer[0] = mc_WriteOpcode;
			m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromFlashCommand);
			m_ControlBuffer.Buffer[2] = mc_EepromFlashCommandStatusRead;
			m_ControlBuffer.Buffer[3] = 0x00;
			m_ControlBuffer.Buffer[4] = 0x00;
			m_ControlBuffer.Buffer[5] = 0x00;

			if ((ftstatus = CommonControl(m_ControlBuffer, 6, 48)) != 0)
				{
				throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::QueryFlashStatusReadyBit: " + ErrorString(ftstatus));
				}

			// Signal kicking page load into the flash sense registers (Cache A or Cache B), pre-fetch one cycle ahead of next load
			m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromControlOffset);
			m_ControlBuffer.Buffer[2] = 0x00;
			m_ControlBuffer.Buffer[3] = 0x00;
			m_ControlBuffer.Buffer[4] = 0x00;
			m_ControlBuffer.Buffer[5] = (byte)(deviceId | 0x01 | mc_IACtrl_GetFromFlash);

			if ((ftstatus = CommonControl(m_ControlBuffer, 6, 48)) != 0)
				{
				throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::QueryFlashStatusReadyBit: " + ErrorString(ftstatus));
				}

			m_ControlBuffer.Buffer[5] = (byte)(deviceId | mc_StatusDoneMask | mc_IACtrl_MemoryRead);

			if ((ftstatus = CommonControl(m_ControlBuffer, 6, 48)) != 0)
				{
				throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::QueryFlashStatusReadyBit: " + ErrorString(ftstatus));
				}

			if ((ftstatus = WaitForFlashCommandDone()) != 0)
				{
				throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::QueryFlashStatusReadyBit: " + ErrorString(ftstatus));
				}

			// Get status from the FlashDataReg
			m_ControlBuffer.Buffer[0] = mc_ReadRegOpcode;
			m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromDataOffset);
			m_ControlBuffer.Buffer[2] = 0x00;
			for (int i = 0; i < 256 && !bReadyStatus; i++)
				{
				if ((ftstatus = CommonRead(m_ControlBuffer, 3, 17, m_ReadDataBuffer, 4, 32)) == 0)
					{
					for (int j = 0; j < 4; j++)
						{
						bReadyStatus = (m_ReadDataBuffer.Buffer[j] & mc_FlashStatusDoneMask) != 0 ? true : false;
						if (bReadyStatus)
							{
							break;
							}
						}
					}
				}

			return bReadyStatus;
			}

		/// <summary>
		/// Polls the bridge busy bit for up to the DelayTimer(5) period, or until abort. Returns 20
		/// on timeout or abort, and also when there is no abort handle.
		/// </summary>
		protected uint WaitForFlashCommandDone()
			{
			uint ftstatus = 20;
			int waitHandle;
			bool bStatus = false;
			bool abortFlag = false;

			if (m_AbortEvent != null)
				{
				DelayTimer FlashDelayTimer = new DelayTimer(5);
				while (!(bStatus = QueryFlashToSpiStatus()) && !abortFlag && !(FlashDelayTimer.DelayDone()))
					{
					waitHandle = WaitHandle.WaitAny(new WaitHandle[] { m_AbortEvent }, 0); // check for user abort

					switch (waitHandle)
						{
						case -1:
							ftstatus = 4;
							break;
						case WaitHandle.WaitTimeout:
							break;
						case 0:
							abortFlag = true;
							break;
						default:
							break;
						}
					}

				if (bStatus)
					{
					ftstatus = 0;
					}
				}

			return ftstatus;
			}

		protected bool QueryFlashToSpiStatus()
			{
			uint ftstatus = 0;

			// The buffer is cleared before the read so that stale data cannot show up as status.
			m_ReadDataBuffer.Buffer[3] = 0;
			m_ReadDataBuffer.Buffer[2] = 0;
			m_ReadDataBuffer.Buffer[1] = 0;
			m_ReadDataBuffer.Buffer[0] = 0;

			// Get status - shift Flash2Spi SPI Status + 2 bytes placed in the EepromFlashCommand register
			m_ControlBuffer.Buffer[0] = mc_ReadRegOpcode;
			m_ControlBuffer.Buffer[1] = (byte)(GetDeviceAddress() + mc_EepromStatusOffset);
			m_ControlBuffer.Buffer[2] = 0x00;

			if ((ftstatus = CommonRead(m_ControlBuffer, 3, 17, m_ReadDataBuffer, 4, 32)) != 0)
				{
				throw new Exception("FtdiUsbToXilinxSpiAT45DB642DEepromAddress::QueryFlashToSpiStatus: " + ErrorString(ftstatus));
				}

			UInt32 status = (((UInt32)m_ReadDataBuffer.Buffer[0] << 24) |
							 ((UInt32)m_ReadDataBuffer.Buffer[1] << 16) |
							 ((UInt32)m_ReadDataBuffer.Buffer[2] << 8) |
							 ((UInt32)m_ReadDataBuffer.Buffer[3] << 0));
			// Only the bridge SPI-busy bit is tested; the done and error bits are ignored.
			if((status & mc_IAStatus_Flash_SPI_Busy) != 0)
				{
				return false;
				}

			return true;
			}
		#endregion Protected Methods
		}
	}
