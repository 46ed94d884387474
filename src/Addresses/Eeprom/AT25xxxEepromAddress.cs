/*
 * Drives a serial EEPROM described by an EepromPart, turning block reads and writes into command
 * sequences queued through BufferMgr. Init must run first: it computes the pause count that ends
 * every page write and writes zero to the status register. write works in whole pages, reading
 * back the bytes of the first and last page that it does not change, so each WritePage call sends
 * a full page, and it finishes with WriteDisable. read packs the read command and a 16-bit address
 * into one entry and unpacks the returned 32-bit words most significant byte first. Each transfer
 * catches exceptions and time-stamps them through SerialAddressBufferMgr.
 */
namespace HwMgr.Addresses.Eeprom {
    using System;
    using System.Threading;
    using HwMgr.Devices;
    using HwMgr.Addresses.Serial;
    public class AT25xxxEepromAddress : EepromAddress {


        /// <summary>
        /// Part description that supplies the page size, command width and command codes; it is set
        /// once by the constructor.
        /// </summary>
        protected EepromPart m_Part;
        /// <summary>
        /// Count written into the two PAUSE entries at the end of each WritePage sequence; it stays
        /// zero until Init sets it.
        /// </summary>
        protected ushort pauseCount;
        /// <summary>
        /// Number of address bits sent after a read or write command; startOffset and pageStart are
        /// cast to ushort, so only their low 16 bits reach the part.
        /// </summary>
        protected int adrsBits = 16;
        private const int statusInit = 0;
        /// <summary>
        /// Index of the first command entry in every sequence buffer; ReadStatus also uses it to
        /// pick the returned status word.
        /// </summary>
        private const int headOfst = 2;
        /// <summary>
        /// Entry count of the word buffers built by WriteStatus, WriteDisable and ReadStatus, and
        /// also the index in ReadData's result where the data words begin.
        /// </summary>
        private const int initialReadBytes = 3;

        public AT25xxxEepromAddress( HardwareDevice devIn, EventWaitHandle abortHandle, EepromPart partIn ) :
            base( devIn, abortHandle ) {
            m_Part = partIn;
        }

        public override int MaxAddress {
            get{
                return m_Part.MaxByteAdrs;
            }
        }

        // Redefintions of virtuals for eeprom-Address
        public override void Init(  ) {
            base.Init();
            // Computed from 0.0025 and the device speed by SBusDelayCount and cast to ushort; page
            // writes queued before Init would carry a zero pause.
            pauseCount = (ushort)( SBusDelayCount( 0.0025, DevSpeed ) );
            WriteStatus( statusInit );
        }

        // IEeprrom/Address Defs
        public override void read( int byteCount, byte[] trgtPtr, int startOffset ) {
            // A zero or negative count, or a negative offset, is ignored without an error.
            if (( byteCount > 0 ) && ( startOffset >= 0 ) ) {
                ReadData( byteCount, trgtPtr, startOffset );
            }
        }

        public override void write( int byteCount, byte[] trgtPtr, int startOffset ) {
            // Same guard as read: nothing is written for a non-positive count or a negative
            // offset.
            if (( byteCount > 0 ) && ( startOffset >= 0 ) ) {
                WriteData( byteCount, trgtPtr, startOffset );
            }
        }

        private struct ioBuffer {
            public SpieDataHeader head;
            [System.Runtime.InteropServices.MarshalAs( System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = initialReadBytes )]
            public WordPack[] data;
        }

        // local (vs interface) functions
        protected virtual void WriteStatus( byte value ) {
            // A single entry carries both command and data, with the command in the high byte and
            // value in the low byte, shifted out as CmdWidth + 8 bits.
            using ( SpieDataBuffer<WordPack> dataBuffer = new SpieDataBuffer<WordPack>( initialReadBytes ) ) {
                SetupHeader( dataBuffer, initialReadBytes );
                SetupAddressAndDirection( dataBuffer, (ushort)( m_Part.CmdWidth + 8 ), false, false );
                dataBuffer.data[ headOfst ].dataVal = (ushort)( ( m_Part.WriteStatusCmd << 8 ) | value );
                try {
                    BufferMgr.WriteNoWait( dataBuffer, dataBuffer.Size );
                } catch ( Exception e ) {
                    SerialAddressBufferMgr.TimeStampRuntimeError( "At25xxxEepromAddress.writeStatus, " + e.Message );
                }
            }
        }

        protected virtual void WriteDisable() {
            using ( SpieDataBuffer<WordPack> dataBuffer = new SpieDataBuffer<WordPack>( initialReadBytes ) ) {
                SetupHeader( dataBuffer, initialReadBytes );
                // Only CmdWidth bits are shifted, so just the command bits go out, with no data
                // byte.
                SetupAddressAndDirection( dataBuffer, (ushort)( m_Part.CmdWidth ), false, false );
                dataBuffer.data[ headOfst ].dataVal = (ushort)m_Part.WriteStatusCmd;
                try {
                    BufferMgr.WriteNoWait( dataBuffer, dataBuffer.Size );
                } catch ( Exception e ) {
                    SerialAddressBufferMgr.TimeStampRuntimeError( "AtX25xxxEepromAddress::writeDisable, " + e.Message );
                }
            }
        }

        /// <summary>
        /// Always writes whole pages: bytes of the first and last touched page that lie outside the
        /// new range are first read from the part into page. Example with 32-byte pages,
        /// startOffset 40 and byteCount 10: pageStart is 32, bytes 32..39 go into page[0..8), 10 +
        /// 8 = 18 is under 32 so nothing is written yet, then bytes 50..63 go into page[18..32),
        /// the new bytes fill page[8..18), and one page is written at 32.
        /// </summary>
        protected virtual void WriteData( int byteCount, byte[] srcPtr, int startOffset ) {
            byte[] page;
            int j = 0;
            int i = m_Part.BytesPerPage;
            // Rounds startOffset down to its page start; with 32-byte pages, offset 40 gives 32.
            int pageStart = i * ( startOffset / i );
            page = new byte[ i ];
            int k = 0;

            // first -init data from eeprom
            if ( startOffset != pageStart ) {
                int indblockOfst = startOffset - pageStart;
                read( indblockOfst, page, pageStart );
                j = indblockOfst;
                // If the data reaches the end of this first page, the page is filled and written
                // now. Otherwise j stays at the offset and the tail step below finishes this same
                // page.
                if ( ( byteCount + indblockOfst ) >= i ) {
                    for ( int srcByteCnt = indblockOfst; srcByteCnt < i; srcByteCnt++ ) {
                        page[ j++ ] = srcPtr[ k++ ];
                        byteCount--;
                    }
                    WritePage( page, pageStart );
                    pageStart += i;
                    j = 0;
                }
            }

            // Full middle pages need no read-back, because every byte comes from srcPtr.
            while ( byteCount >= i ) {
                for ( int dstByteCnt = 0; dstByteCnt < i; dstByteCnt++ ) {
                    page[ j++ ] = srcPtr[ k++ ];
                    byteCount--;
                }
                WritePage( page, pageStart );
                pageStart += i;
                j = 0;
            }
            if ( byteCount > 0 ) {
                // Read the remaining of the page
                int indblockOfst = j;
                // Covers the bytes after the new data up to the page end. The length is positive,
                // because full pages were consumed above: with a 32-byte page, j 0 and 4 bytes
                // left, 28 bytes are read from pageStart + 4.
                byte[] block_w = new byte[i - indblockOfst - byteCount];
                read( i - indblockOfst - byteCount, block_w, pageStart + indblockOfst + byteCount );
                Array.Copy( block_w, 0, page, indblockOfst + byteCount, block_w.Length );

                // Lastly, write the data to the block
                for ( int srcByteCnt = 0; srcByteCnt < byteCount; srcByteCnt++ ) {
                    page[ j++ ] = srcPtr[ k++ ];
                }
                WritePage( page, pageStart );
            }
            // Sent once after all pages, not after each page.
            WriteDisable();
        }

        protected virtual void ReadData( int byteCount, byte[] trgtPtr, int startOffset ) {
            // Number of 32-bit words to fetch, rounded up: 10 bytes give (9 / 4) + 1 = 3.
            int readEntries = ( byteCount - 1 ) / 4 + 1;
            // Structure Members: int size, int msg<dumb>, READ CMND, REST-OF-CMND-WORDS
            int readData = readEntries + 3;
            uint[] readBuf = new uint[ readData ];
            using ( SpieDataBuffer<LongPack> seq = new SpieDataBuffer<LongPack>( readData ) ) {
                SetupHeader<LongPack>( seq, readData );
                SetupAddressAndDirection( seq, (ushort)( m_Part.CmdWidth + adrsBits ), false, true );
                int i = headOfst;
                // Read command placed above the 16 address bits; the entry is shifted as CmdWidth
                // + adrsBits bits.
                seq.data[ i ].dataVal = ( m_Part.ReadCmd << adrsBits ) | ( (ushort)startOffset );
                // Adds readEntries - 1 entries; together with the closing 0x201B entry that makes
                // readEntries entries after the command.
                for ( int reads = 1; reads < readEntries; reads++ ) {
                    i++;
                    seq.data[ i ].cmdVal = 0x209B; // IOCTL_FLEX_SB_SET_FIFO_REQ_CNT
                    seq.data[ i ].dataVal = 0;
                }
                i++;
                seq.data[ i ].cmdVal = 0x201B; // SB_RETURN_FIFO
                seq.data[ i ].dataVal = 0;
                SetupBlockingIo();
                try {
                    // A failed transfer is time-stamped and passed on to the caller.
                    BufferMgr.ReadWait( seq, seq.Size, readBuf, (uint)( readData * 4 ), BufferIoCtrl, -1 );
                } catch ( Exception e ) {
                    SerialAddressBufferMgr.TimeStampRuntimeError( "AtX25xxxEepromAddress::readData, " + e.Message );
                }
            }
            // Decodes readEntries words starting at readBuf[3]. Each word gives up to four bytes,
            // most significant first, and decoding stops when byteCount reaches zero: for 6 bytes,
            // readBuf[3] yields four bytes and readBuf[4] its top two.
            int bufOfst = 0;
            for ( int readNdx = initialReadBytes; readNdx < readData; readNdx++ ) {
                int dataNdx = 0;
                uint value = readBuf[ readNdx ];
                const int leftJust = 24;
                while ( ( dataNdx < 4 ) && ( byteCount != 0 ) ) {
                    trgtPtr[ bufOfst++ ] = (byte)( value >> leftJust );
                    value <<= 8;
                    byteCount--;
                    dataNdx++;
                }
            }
        }

        /// <summary>
        /// Queues one page without waiting. Entry 2 holds the enable command and entry 3 the write
        /// command with the page address, followed by BytesPerPage / 4 big-endian data words (the
        /// last under 0x201B) and two PAUSE entries. For a 32-byte page, writes is 8 and writeLen
        /// is 14, and seven 0x209B words plus one 0x201B word carry the 32 bytes.
        /// </summary>
        protected virtual void WritePage( byte[] srcPtr, int pageStart ) {
            uint data;
            int srcndx = 0;
            int writes = m_Part.BytesPerPage / 4;
            // The cmd header + data + size + (1-wren, 1-write cmd) + (2-poll status, cmd + read result)
            int writeLen = 4 + writes + 2;
            using ( SpieDataBuffer<LongPack> seq = new SpieDataBuffer<LongPack>( writeLen ) ) {
                SetupHeader( seq, writeLen );
                SetupAddressAndDirection( seq, (ushort)m_Part.CmdWidth, false, false );

                int i = headOfst;
                seq.data[ i ].dataVal = m_Part.WriteEnableCmd;
                i++;
                // + binds tighter than <<, so the high byte holds CmdWidth + adrsBits, the bit
                // count of command plus address.
                seq.data[ i ].cmdVal = (ushort)( m_Part.CmdWidth + adrsBits << 8 | 0x1B | 0x80 );
                seq.data[ i ].dataVal = ( m_Part.WriteCmd << adrsBits ) | ( (ushort)pageStart );
                // Starts at 1 so that the last data word goes under the closing 0x201B entry
                // below.
                for ( int writePg = 1; writePg < writes; writePg++ ) {
                    i++;
                    seq.data[ i ].cmdVal = 0x209B;
                    data = 0;
                    // Packs four bytes big-endian: 0x12, 0x34, 0x56, 0x78 give 0x12345678.
                    for ( int j = 0; j < 4; j++ ) {
                        data <<= 8;
                        data |= srcPtr[ srcndx++ ];
                    }
                    seq.data[ i ].dataVal = data;
                }

                i++;
                seq.data[ i ].cmdVal = 0x201B; //SB_RETURN_FIFO
                data = 0;
                for ( int j = 0; j < 4; j++ ) {
                    data <<= 8;
                    data |= srcPtr[ srcndx++ ];
                }
                seq.data[ i ].dataVal = data;

                i++;
                seq.data[ i ].cmdVal = 0x104F; //PAUSE
                seq.data[ i ].dataVal = pauseCount;

                i++;
                seq.data[ i ].cmdVal = 0x104F; //PAUSE
                seq.data[ i ].dataVal = pauseCount;
                try {
                    BufferMgr.WriteNoWait( seq, seq.Size );
                } catch ( Exception e ) {
                    SerialAddressBufferMgr.TimeStampRuntimeError( "AtX25xxxEepromAddress::writePage, " + e.Message );
                }
            }
        }

        /// <summary>
        /// The status-read command sits in the high byte and is shifted as CmdWidth + 8 bits; the
        /// result is the low byte of the word at headOfst.
        /// </summary>
        protected virtual byte ReadStatus() {
            ushort[] readData = new ushort[ initialReadBytes ];
            using ( SpieDataBuffer<WordPack> dataBuffer = new SpieDataBuffer<WordPack>( initialReadBytes ) ) {
                SetupHeader( dataBuffer, initialReadBytes );
                SetupAddressAndDirection( dataBuffer, (ushort)( m_Part.CmdWidth + 8 ), false, false );
                dataBuffer.data[ headOfst ].dataVal = (ushort)( m_Part.ReadStatusCmd << 8 );
                SetupBlockingIo();
                try {
                    BufferMgr.ReadWait( dataBuffer, dataBuffer.Size,
                            readData, (uint)( readData.Length * 2 ), BufferIoCtrl, -1 );
                } catch ( Exception e ) {
                    SerialAddressBufferMgr.TimeStampRuntimeError( "AtX25xxxEepromAddress::readStatus, " + e.Message );
                }
            }
            return ( (byte)readData[ headOfst ] );
        }
    }    // class AT25xxxEepromAddress
}
