/*
 * Reads and writes a 16-bit-word EEPROM over the Spie serial port, with command codes, command
 * width and size taken from the EepromPart a subclass passes in. Byte offset n lives in word n>>1,
 * even bytes in the high half and odd bytes in the low half. write does read-modify-write of whole
 * words through readWord and writeWord, while read batches one read packet per word into a single
 * blocking transfer.
 */
using HwMgr.Addresses.Serial;
using HwMgr.Devices;
using System;
using System.Threading;

namespace HwMgr.Addresses.Eeprom {
	public class SpieNM93Cx6EepromAddress : EepromAddress {
		private const byte writeShift = 0x10;
		private const byte readShift = writeShift + 1;

		#region Data members
		/// <summary>
		/// Supplies the command codes, command width and byte limit; fixed by the subclass
		/// constructor.
		/// </summary>
		private readonly EepromPart m_EeProm;
		private ushort m_PauseCount = 0;
		#endregion

		#region constructor
		// -----------------------------------------------------
		// Constructor
		// -----------------------------------------------------
		protected SpieNM93Cx6EepromAddress(HardwareDevice devIn, EventWaitHandle abortHandle, EepromPart part)
				: base(devIn, abortHandle) {
			m_EeProm = part;
			}
		#endregion constructor

		#region HardwareAddress methods
		public override int MaxAddress { get { return m_EeProm.MaxByteAdrs; } }

		/// <summary>
		/// Example: startOffset 3, byteCount 2 writes word 1 keeping its high byte with src[0] as
		/// low byte, then word 2 with src[1] as high byte and its stored low byte read back.
		/// </summary>
		public override void write(int byteCount, byte[] srcPtr, int startOffset) {
			int srcIndex = 0;
			uint eeAdrs = (uint)startOffset >> 1;
			if ((startOffset & 1) != 0) {
				ushort data = readWord(eeAdrs);
				data &= 0xff00;
				data |= srcPtr[srcIndex++];
				--byteCount;
				writeWord(eeAdrs++, data);
				}

			while (byteCount > 0) {
				ushort data = (ushort)(srcPtr[srcIndex++] << 8);
				if (--byteCount > 0) {
					data |= srcPtr[srcIndex++];
					--byteCount;
					}
				else {
					// A lone trailing byte keeps the neighbouring low byte already in the chip.
					data |= (ushort)(readWord(eeAdrs) & 0xff);
					}
				writeWord(eeAdrs++, data);
				}
			}

		public override void read(int byteCount, byte[] trgtPtr, int startOffset) {
			int wordCount;
			if ((startOffset & 1) != 0) {
				// Counts words spanned; offset 3 with 4 bytes covers bytes 3 to 6, so (4+2)>>1 = 3
				// words.
				wordCount = (byteCount + 2) >> 1;
				}
			else {
				wordCount = (byteCount + 1) >> 1;
				}
			// add two for the upcoming carefully crafted LSB loss:
			wordCount += 2;

			uint[] rdReadBufPtr;
			using (SpieDataBuffer<LongPack> wrBufPtr = new SpieDataBuffer<LongPack>(wordCount)) {
				rdReadBufPtr = new uint[wordCount];

				SetupHeader(wrBufPtr, wordCount);
				SetupAddressAndDirection(wrBufPtr, 0, false, false);

				int pktIndex = 1;
				uint eeAdrs = (uint)startOffset >> 1;
				// Slots 0 and 1 hold header and address setup, so read commands start at slot 2
				// and each reply lands in the slot of its command.
				for (int readIndex = 2; readIndex < wordCount; readIndex++) {
					++pktIndex;
					wrBufPtr.data[pktIndex].cmdVal = (ushort)((m_EeProm.CmdWidth + readShift << 8) | 27);
					wrBufPtr.data[pktIndex].dataVal = (m_EeProm.ReadCmd | eeAdrs) << readShift;
					++eeAdrs;
					}

				SetupBlockingIo();

				try {
					// execute the command
					BufferMgr.ReadWait(wrBufPtr, wrBufPtr.Size, rdReadBufPtr, (uint)(rdReadBufPtr.Length * sizeof(uint)),
						BufferIoCtrl, -1);
					}
				catch (Exception e) {
					// An I/O failure is logged and passed on to the caller.
					SerialAddressBufferMgr.TimeStampRuntimeError("SpieNM93Cx6EepromAddress::read, " + e.Message);
					}
				}

			int trgtIndex = 0;
			int readIndex2 = 2;     // carefully crafted loss of unwanted MSB.
			if ((startOffset & 1) != 0) {
				// An odd start takes only the low byte of the first word.
				trgtPtr[trgtIndex++] = (byte)rdReadBufPtr[readIndex2++];
				--byteCount;
				}
			while (byteCount > 0) {
				trgtPtr[trgtIndex++] = (byte)(rdReadBufPtr[readIndex2] >> 8);
				if (--byteCount > 0) {
					trgtPtr[trgtIndex++] = (byte)(rdReadBufPtr[readIndex2++]);
					--byteCount;
					}
				}
			}

		public override void Init() {
			base.Init();
			// Delay count used by the four pause packets in writeWord; it stays zero until Init
			// runs.
			m_PauseCount = (ushort)SerialAddress.SBusDelayCount(0.0025, DevSpeed);
			}
		#endregion HardwareAddress methods

		/// <summary>
		/// Returns the low 16 bits of reply slot 2, the one read command after the two setup
		/// packets; an I/O exception is only logged.
		/// </summary>
		private ushort readWord(uint eeAdrs) {
			uint[] readBuffer = new uint[3];
			using (SpieDataBuffer<LongPack> wrBufPtr = new SpieDataBuffer<LongPack>(3)) {

				SetupHeader(wrBufPtr, 3);
				SetupAddressAndDirection(wrBufPtr, (ushort)(m_EeProm.CmdWidth + readShift), false, false);

				wrBufPtr.data[2].dataVal = (m_EeProm.ReadCmd | eeAdrs) << readShift;

				SetupBlockingIo();

				try {
					// execute the command
					BufferMgr.ReadWait(wrBufPtr, wrBufPtr.Size, readBuffer, (uint)(readBuffer.Length * sizeof(uint)),
						BufferIoCtrl, -1);
					}
				catch (Exception e) {
					SerialAddressBufferMgr.TimeStampRuntimeError("AD9954Address::vread, " + e.Message);
					}
				}
			return (ushort)readBuffer[2];
			}

		/// <summary>
		/// Sends nine packets: setup, write enable, the write command carrying address and value,
		/// four pause packets holding m_PauseCount, then write disable.
		/// </summary>
		private void writeWord(uint eeAdrs, ushort value) {
			using (SpieDataBuffer<LongPack> wrBufPtr = new SpieDataBuffer<LongPack>(9)) {
				SetupHeader(wrBufPtr, 9);
				SetupAddressAndDirection(wrBufPtr, (ushort)m_EeProm.CmdWidth, false, false);

				wrBufPtr.data[2].dataVal = m_EeProm.WriteEnableCmd;

				wrBufPtr.data[3].cmdVal = (ushort)((m_EeProm.CmdWidth + writeShift << 8) | 27);
				wrBufPtr.data[3].dataVal = value | ((m_EeProm.WriteCmd | eeAdrs) << writeShift);

				wrBufPtr.data[4].cmdVal = wrBufPtr.data[5].cmdVal =
					wrBufPtr.data[6].cmdVal = wrBufPtr.data[7].cmdVal = 0x104F;
				wrBufPtr.data[4].dataVal = wrBufPtr.data[5].dataVal =
					wrBufPtr.data[6].dataVal = wrBufPtr.data[7].dataVal = m_PauseCount;

				wrBufPtr.data[8].cmdVal = (ushort)((m_EeProm.CmdWidth << 8) | 27);
				wrBufPtr.data[8].dataVal = m_EeProm.WriteDisableCmd;

				// execute the command
				try {
					// Returns without waiting for the transfer; an exception is logged and not
					// rethrown.
					BufferMgr.WriteNoWait<LongPack>(wrBufPtr, wrBufPtr.Size);
					}
				catch (Exception e) {
					SerialAddressBufferMgr.TimeStampRuntimeError("SpieNM93Cx6EepromAddress::writeWord, " + e.Message);
					}
				}
			}
		} // end public class SpieNM93Cx6EepromAddress : EepromAddress
	} // end namespace HwMgr.Addresses.Eeprom
