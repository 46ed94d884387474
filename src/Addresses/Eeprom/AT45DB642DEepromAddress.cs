/*
 * Drives an AT45DB642D paged part by building SpieDataBuffer command sequences and sending them
 * through the serial buffer manager. Init must run before any transfer. It sets the pause count,
 * reads the device ID and status, may switch the page size, and picks the page divider that sizes
 * a page for WriteData and WritePage. WriteData splits a write into page-sized read-modify-write
 * steps. WritePage sends write-enable, the write command and the page data, then polls ReadStatus,
 * and WriteDisable ends the write. Buffer-manager failures here are logged with
 * TimeStampRuntimeError and not rethrown.
 */
using System;
using System.Threading;
using System.Xml.Serialization;

using Agilent.Physics.Timing;

using HwMgr.Devices;
using HwMgr.Addresses.Serial;


namespace HwMgr.Addresses.Eeprom
{
	/// <summary>
	/// Access to the AT45DB642D Eeprom part, which has a page architecture
	/// </summary>
	[XmlType("AT45DB642D")]
	[SimulationType(typeof(AT45DB642DVirtualEepromAddress))]
	public class AT45DB642DEepromAddress : AT25xxxEepromAddress 
	{
		public AT45DB642DEepromAddress( HardwareDevice devIn , EventWaitHandle abortHandle )
			: base( devIn , abortHandle , new EepromAT45DB642D() )
		{
			// ReadData and WritePage shift the opcode left by these 24 bits and OR the byte offset
			// into the low bits.
			adrsBits = 24;
			// WriteDisable, SetPageSize and the write-enable in WritePage pass CmdWidth times this
			// value to SetupAddressAndDirection.
			m_CommandMultiplier = 4;
		}

		public AT45DB642DEepromAddress( HardwareDevice devIn , EventWaitHandle abortHandle , EepromPart partIn )
			: base(devIn, abortHandle, partIn)
		{}

		public override void Init()
		{
			base.Init();
			// Delay count for 5 ms at DevSpeed, used for both pause entries that WritePage appends
			// after the page data.
			m_PauseCount = (ushort)SerialAddress.SBusDelayCount( 0.005 , DevSpeed );
			byte deviceId = ReadDeviceID();
			if ( deviceId == 1 && ( ReadStatus() & 0x01 ) == 0 )
				SetPageSize( 256 );

			// The ID byte chooses the divider (0 gives 1, 1 gives 4, anything else 0xFF), and
			// WriteData and WritePage divide BytesPerPage by it.
			m_PageDivider = GetPageDivider( deviceId );
		}

		protected override void WriteStatus( byte value ) {}

		protected override void WriteDisable()
		{
			using ( SpieDataBuffer<LongPack> buf = new SpieDataBuffer<LongPack>( 3 ) )
			{
				SetupHeader( buf , 3 );
				SetupAddressAndDirection( buf , (ushort)( m_Part.CmdWidth * m_CommandMultiplier ) , false , false );
				buf.data[2].dataVal = m_Part.WriteDisableCmd;
				try
				{
					BufferMgr.WriteNoWait( buf, buf.Size );
				}
				catch ( Exception e )
				{
					SerialAddressBufferMgr.TimeStampRuntimeError( "AT45DB642DEepromAddress.writeDisable, " + e.Message );
				}
			}
		}

		protected override void ReadData( int byteCount , byte[] trgtPtr , int startOffset )
		{
			// Rounds byteCount up to whole 32-bit words: 5 bytes gives (4/4)+1 = 2 words, and 0
			// bytes still gives 1 word because -1/4 truncates to 0.
			int numWords = ( ( byteCount - 1 ) / 4 ) + 1;
			// The command sits at index 2, so returned data starts at rtrnBuf[3].
			int numIo = 3 + numWords;

			uint[] rtrnBuf = new uint[ numIo ];
			int wordCount;
			uint rtrnWord;
			int j;
			using ( SpieDataBuffer<LongPack> buf = new SpieDataBuffer<LongPack>( numIo ) )
			{
				SetupHeader( buf , numIo );
				SetupAddressAndDirection( buf , (ushort)( m_Part.CmdWidth + adrsBits ) , false , true );
				int writeBufIdx = 2;
				buf.data[writeBufIdx].dataVal = (uint)( ( m_Part.ReadCmd << adrsBits ) | startOffset );
				for ( int i = 1 ; i < numWords ; ++i )
				{
					++writeBufIdx;
					buf.data[writeBufIdx].cmdVal = 0x209B;
					buf.data[writeBufIdx].dataVal = 0;
				}
				++writeBufIdx;
				buf.data[writeBufIdx].cmdVal = 0x201B;
				buf.data[writeBufIdx].dataVal = 0;
				SetupBlockingIo();
				try
				{
					// If ReadWait throws, the error is logged and the copy below still runs on
					// whatever rtrnBuf holds, zeros where untouched.
					BufferMgr.ReadWait( buf, buf.Size, rtrnBuf, (uint)(numIo * 4), BufferIoCtrl, -1 );
				}
				catch (Exception e)
				{
					SerialAddressBufferMgr.TimeStampRuntimeError("AT45DB642DEepromAddress::readData, " + e.Message);
				}

			}
			int trgtIdx = 0;
			// Unpacks each word high byte first and stops after byteCount bytes; for 5 bytes, word
			// 3 yields four bytes and word 4 only its top byte.
			for ( int i = 3 ; i < numIo ; ++i )
			{
				j       = 0;
				rtrnWord = rtrnBuf[i];
				for ( ; j < 4 && byteCount != 0 ; --byteCount , ++j )
				{
					trgtPtr[trgtIdx++] = (byte)( rtrnWord >> 24 );
					rtrnWord <<= 8;
				}
			}
		}

		protected override void WriteData( int byteCount , byte[] srcPtr , int startOffset )
		{
			int toWrite = 0;
			int toWriteIdx = 0;
			// pageStart rounds startOffset down to a page boundary.
			int pageSize = ( m_Part.BytesPerPage / m_PageDivider );
			int pageStart = pageSize * ( startOffset / pageSize );
			byte[] pageBytes = new byte[ pageSize ];
			int pageBeg;

			// Step 1
			if ( startOffset != pageStart )
			{
				// For an unaligned start, the page bytes before startOffset are read back so the
				// page can be rewritten whole. If the new data reaches the page end, the page is
				// filled and written; otherwise toWrite stays at pageBeg for step 3.
				pageBeg = startOffset - pageStart;
				read( pageBeg , pageBytes , pageStart );
				toWrite = pageBeg;
				if ( byteCount + pageBeg >= pageSize )
				{
					for ( int i = pageBeg ; i < pageSize ; ++i )
					{
						pageBytes[toWrite++] = srcPtr[toWriteIdx++];
						--byteCount;
					}
					WritePage( pageBytes , pageStart );
					pageStart += pageSize;
					toWrite = 0;
				}
			}
			// Step 2
			while ( byteCount >= pageSize )
			{
				// toWrite is 0 here, because step 1 either wrote its page or left fewer bytes than
				// a page.
				for ( int i = 0 ; i < pageSize ; ++i )
				{
					pageBytes[toWrite++] = srcPtr[toWriteIdx++];
					--byteCount;
				}

				WritePage( pageBytes , pageStart );
				pageStart += pageSize;
				toWrite = 0;
			}

			// Step 3
			if ( byteCount > 0 )
			{
				// Bytes after the new data are read back behind it, and the new bytes go in at
				// toWrite. With a 256-byte page, startOffset 300 and 10 bytes, step 1 reads 44
				// bytes from 256. Step 3 then reads 202 bytes from 310 into pageBytes[54..],
				// copies the 10 bytes to 44..53 and writes the page at 256.
				int remaining = toWrite;
				byte[] buf = new byte[ pageSize - remaining - byteCount ];
				read( pageSize - remaining - byteCount , buf , pageStart + remaining + byteCount );
				Buffer.BlockCopy( buf , 0 , pageBytes , remaining+byteCount ,  buf.Length);
				for ( int i = 0 ; i < byteCount ; ++i )
				{
					pageBytes[toWrite++] = srcPtr[toWriteIdx++];
				}
				WritePage( pageBytes , pageStart );
			}

			// Sent after every WriteData, even when nothing was written.
			WriteDisable();
		}

		protected override void WritePage( byte[] srcPtr , int pageStart )
		{
			int idx = 0;
			uint longNum;

			// Two setup entries, write-enable, the write command, one word per four bytes and two
			// pauses: a 256-byte page needs 64 + 6 = 70 entries.
			int dataWords = ( m_Part.BytesPerPage / m_PageDivider ) / 4;
			int numIo = 4 + dataWords + 2;

			using ( SpieDataBuffer<LongPack> buf = new SpieDataBuffer<LongPack>( numIo ) )
			{
				SetupHeader( buf , numIo );
				SetupAddressAndDirection( buf , (ushort)( m_Part.CmdWidth * m_CommandMultiplier ) , false , false );
				int bfrIdx = 2;
				buf.data[bfrIdx].dataVal = m_Part.WriteEnableCmd;

				++bfrIdx;
				buf.data[bfrIdx].cmdVal = (ushort)(
					  ( ( m_Part.CmdWidth + adrsBits ) << 8 )
					| 0x1B
					| 0x80
				);
				buf.data[bfrIdx].dataVal = (uint)( ( m_Part.WriteCmd << adrsBits ) | pageStart );

				// Packs four source bytes per word, first byte in the top bits; all words but the
				// last use 0x209B, the last 0x201B.
				for ( int i = 1 ; i < dataWords ; ++i )
				{
					++bfrIdx;
					buf.data[bfrIdx].cmdVal = 0x209B;
					longNum = 0;
					for ( int j = 0 ; j < 4 ; ++j )
					{
						longNum <<= 8;
						longNum  |=  srcPtr[idx++];
					}
					buf.data[bfrIdx].dataVal = longNum;
				}
				++bfrIdx;
				buf.data[bfrIdx].cmdVal = 0x201B;
				longNum = 0;
				for ( int j = 0 ; j < 4 ; ++j )
				{
					longNum <<= 8;
					longNum  |= srcPtr[idx++];
				}
				buf.data[bfrIdx].dataVal = longNum;

				++bfrIdx;
				buf.data[bfrIdx].cmdVal  = 0x104F;
				buf.data[bfrIdx].dataVal = m_PauseCount;
				++bfrIdx;
				buf.data[bfrIdx].cmdVal  = 0x104F;
				buf.data[bfrIdx].dataVal = m_PauseCount;

				SetupBlockingIo();
				try
				{
					BufferMgr.WriteWait( buf, buf.Size, BufferIoCtrl, -1 );
					// Skipped if WriteWait throws; the error is only logged.
					WaitForWriteDone();
				}
				catch (Exception e)
				{
					SerialAddressBufferMgr.TimeStampRuntimeError("AT45DB642DEepromAddress::writePage, " + e.Message);
				}
			}
		}

		/// <summary>
		/// Re-reads the status every 5 ms and returns only once bit 0x80 reads set.
		/// </summary>
		protected virtual void WaitForWriteDone()
		{
			byte result = 0;
			do
			{
				SystemTimer.Tarry( 0.005 );
				result = ReadStatus();
				result &= 0x80;
			}
			while ( result == 0 );
		}

		void SetPageSize( ushort pageSize )
		{
			uint pageSizeCmd = 0;
			// Only 264 and 256 map to a command; any other size leaves pageSizeCmd at 0, and that
			// is still sent.
			if ( pageSize == flashPageSize )
				pageSizeCmd = flashPageSizeCmd;
			else if ( pageSize == binaryPageSize )
				pageSizeCmd = binaryPageSizeCmd;

			using ( SpieDataBuffer<LongPack> spieBuf = new SpieDataBuffer<LongPack>( 3 ) )
			{
				SetupHeader( spieBuf , 3 );
				SetupAddressAndDirection( spieBuf , (ushort)( m_Part.CmdWidth * m_CommandMultiplier ) , false , false );
				spieBuf.data[2].dataVal = pageSizeCmd;
				try
				{
					BufferMgr.WriteNoWait( spieBuf , spieBuf.Size );
				}
				catch ( Exception e )
				{
					SerialAddressBufferMgr.TimeStampRuntimeError( "AT45DB642DEepromAddress::setPageSize, " + e.Message );
				}
			}
		}

		protected override byte ReadStatus()
		{
			ushort[] ret = new ushort[ 3 ];
			using ( SpieDataBuffer<WordPack> buf = new SpieDataBuffer<WordPack>( 3 ) )
			{
				SetupHeader( buf , 3 );
				// The opcode travels in the high byte of a 16-bit word, and the status returns in
				// the low byte of ret[2], which stays 0 if ReadWait throws.
				SetupAddressAndDirection( buf , (ushort)( m_Part.CmdWidth + 8 ) , false , false );
				buf.data[2].dataVal = (ushort)( m_Part.ReadStatusCmd << 8 );

				SetupBlockingIo();
				try
				{
					BufferMgr.ReadWait(buf, buf.Size, ret, (uint)(2 * ret.Length), BufferIoCtrl, -1);
				}
				catch (Exception e)
				{
					SerialAddressBufferMgr.TimeStampRuntimeError("AT45DB642DEepromAddress::readStatus, " + e.Message);
				}
			}

			return (byte)ret[2];
		}

		byte ReadDeviceID( )
		{
			ushort[] ret = new ushort[ 5 ];
			using ( SpieDataBuffer<WordPack> buf = new SpieDataBuffer<WordPack>( 5 ) )
			{
				SetupHeader( buf , 5 );
				SetupAddressAndDirection( buf , (ushort)( m_Part.CmdWidth + 8 ) , false , true );
				buf.data[2].dataVal = 0x9F00;
				buf.data[3].cmdVal  = 0x209B;
				buf.data[3].dataVal = 0;
				buf.data[4].cmdVal  = 0x201B;
				buf.data[4].dataVal = 0;

				SetupBlockingIo();
				try
				{
					BufferMgr.ReadWait(buf, buf.Size, ret, (uint)(2 * ret.Length), BufferIoCtrl, -1);
				}
				catch (Exception e)
				{
					SerialAddressBufferMgr.TimeStampRuntimeError("AT45DB642DEepromAddress::readStatus, " + e.Message);
				}
			}

			return (byte)( ret[4] >> 8 );

		}
		/// <summary>
		/// Init passes the ID byte from ReadDeviceID here.
		/// </summary>
		byte GetPageDivider( byte status )
		{
			byte pgDiv = 0xFF;
			if ( status == 0 )
			{
				pgDiv = 1;
			}
			else if ( status == 1 )
			{
				pgDiv = 4;
			}
			return pgDiv;
		}
		ushort m_PauseCount;
		protected byte m_PageDivider;
		protected int m_CommandMultiplier;


		private const uint   statusInit = 0;
		private const uint   headOfst = 2;
		private const uint   initialReadBytes = 3;

		private const uint   binaryPageSize      = 256;
		private const uint   binaryPageSizeCmd   = 1026195622;

		private const uint   flashPageSize      = 264;
		private const uint   flashPageSizeCmd   = 1026195623;

	}
}
