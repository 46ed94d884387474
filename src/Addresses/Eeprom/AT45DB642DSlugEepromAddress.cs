namespace HwMgr.Addresses.Eeprom
{
  using System;
  using System.Runtime.InteropServices;
  using Agilent.Physics.Timing;
    using HwMgr.Addresses.Serial;
  using HwMgr.Devices;
  /// <summary>
  /// Provides an interface via a behavior class dedicated to specific eeprom part on the RSA link test box.
  ///    This part type is a slug programmed eeprom on the main shield which will in turn program a AT45BD64
  /// </summary>
  [XmlType("AT45DB642DSlug")]
  [SimulationType( typeof(AT45DB642DVirtualEepromAddress) )]
  public class AT45DB642DSlugEepromAddress : AT25xxxEepromAddress
    {
        #region Constants
        /// <summary>
        /// Slug register that holds the transfer length; ProgramReadCountRegister writes a bit
        /// count here, not a byte count.
        /// </summary>
        private const ushort ByteCountRegister = 0xA;
        private const byte DeviceIDCommand = 0x9F;     //command to read the device ID from the chip
        private const byte ResetMISOFIFO = 0x0B;
        private const byte ReadSlugBusyRegister = 0x0C;
        private const UInt32 statusInit = 0;
        private const UInt32 headOfst = 2;
        private const UInt32 initialReadBytes = 3;
        private const UInt32 binaryPageSize = 256;
        private const UInt32 binaryPageSizeCmd = 0x3D2A80A6;
        private const UInt32 flashPageSize = 264;
        private const UInt32 flashPageSizeCmd = 0x3D2A80A7;
        #endregion
        private ushort    m_PauseCount;                     //time to tarry between certain operations
        private byte m_PageDivider = 0;
       /// <summary>
       /// This class constructor will handle the creation of the object
       /// and its initialization.
       /// </summary>
       /// <param name="devIn">the Hardware Device Class</param>
       /// <param name="abortHandle">Global abort handle</param>
      public AT45DB642DSlugEepromAddress( HardwareDevice devIn, System.Threading.EventWaitHandle abortHandle)
      : base(devIn, abortHandle, new EepromAT45DB642D( ) )
      {
          // 24 address bits are shifted above by the command byte in ReadPageToBuffer and
          // WritePage, so the command word is the command opcode in the top byte and the offset in
          // the low 24 bits.
          adrsBits = 24;    //need more bits for this part  (Entension defines them as "Reserved Bytes")
      }
        /// <summary>
        /// Initializes the eeprom chip with read/write speeds.
        /// </summary>
        public override void Init()
        {
            base.Init();

            // Must run after base.Init so DevSpeed holds the configured bus speed.
            m_PauseCount = (ushort)SerialAddress.SBusDelayCount(0.005, DevSpeed);    //      5 ms as a default for waitForWriteCompletion
            // The device ID picks the page divider below, so it is read before any page access; a
            // value other than 0 or 1 leaves the divider at 0xFF.
            byte status = ReadDeviceID();

            // If the device ID is 1 and the part is not already in binary mode,
            // the page size must be fixed to 256 bytes
            if ((status == 1) &&
               ((ReadStatus() & 0x01) == 0))
            {
                // Only the ID-1 part is switched to 256-byte pages, and only when status bit 0
                // shows it is not already in that mode, so the configuration command is not sent
                // again on every Init.
                SetPageSize((ushort)(binaryPageSize));
            }

            // Must be set before any read or write: page width is BytesPerPage divided by this
            // value, and the field starts at 0, which would make that division throw.
            m_PageDivider = GetPageDivider(status);
            
        }
        /// <summary>
        /// This routine will clear the FIFO buffer
        /// </summary>
        private void ResetFIFO()
        {
            // Three words: header, the FIFO reset register and a filler data byte.
            using (var buffer = new SpieDataBuffer<WordPack>( 3 ))
            {
                SetupHeader( buffer, 3);
                SetupAddressAndDirection(buffer, sizeof(ushort)*8);
                buffer.data[ 1].dataVal = AT45DB642DSlugEepromAddress.ResetMISOFIFO;
                buffer.data[ 2].dataVal = 0xFF;
                try
                {
                    BufferMgr.WriteNoWait(buffer, buffer.Size);
                }
                catch (System.Exception ex)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError( "SlugEEPROM.ResetFFIFO, " + ex.Message );
                }
                finally
                { 
                    // The wait runs even if the write threw, so the next command never starts
                    // while the slug is still busy; if the slug never clears its busy bit this
                    // loop does not end.
                    do 
                    {
                        SystemTimer.Tarry( 0.005 );
                    } while( SlugBusy() );
                }
           }
        }
        /// <summary>
        /// Reads the busy register of the slug and reports whether the slug is still busy
        /// </summary>
        private bool SlugBusy()
        {
          bool busyStatus = true;
          const ushort firstRegister = 0;
          ulong status;
          var pack = default(WordPack);
          this.Read(out status, AT45DB642DSlugEepromAddress.ReadSlugBusyRegister, typeof(byte), firstRegister, pack);
          // Bit 4 of the busy register is the busy flag; e.g. 0x10 reads as busy, 0x0F as idle.
          byte temp = (Byte)((((byte)status) >> 0x4) & 0x1);
          if (0 == temp)
          {
            busyStatus = false;
          }
          else
          {
            busyStatus = true;
          }
          return ( busyStatus);
        }
        /// <summary>
        /// Resets the status register to the specified value.
        /// </summary>
        /// <param name="value">The value to be written to the status register.</param>
        protected override void WriteStatus(byte value)
        {
        }
        /// <summary>
        /// This method writes bytes to the eeprom starting from the specified offset.
        /// </summary>
        /// <param name="byteCount">The number of bytes to be written.</param>
        /// <param name="trgtPtr">The source of data to be written.</param>
        /// <param name="startOffset">The starting offset for data to be written.</param>
        public override void write( Int32 byteCount, Byte[] trgtPtr, Int32 startOffset )
        {
            // A zero or negative count or a negative offset is ignored silently rather than
            // reported.
            if ( ( byteCount > 0 ) && ( startOffset >= 0 ) )
            {
                WriteData( byteCount, trgtPtr, startOffset );
            }
        }
        /// <summary>
        /// Disables write access to the eeprom.
        /// </summary>
        protected override void WriteDisable()
        {

            using (var buffer = new SpieDataBuffer<LongPack>(3))
            {
                SetupHeader(buffer, 3);
                SetupWriteAddressAndDirection( buffer, 4 * 8 );
                buffer.data[ 2].dataVal = m_Part.WriteDisableCmd;
                try
                {
                    BufferMgr.WriteNoWait(buffer, buffer.Size);
                }
                catch (System.Exception ex)
                { 
                    SerialAddressBufferMgr.TimeStampRuntimeError( "AT45DB642DEepromAddress.writeDisable, " + ex.Message );
                }
            }
        }
        /// <summary>
        /// Setup the buffer for sending a write command to the eeprom. This operation will set 
        /// the chip select, the device address, the byte address and
        /// the direction bit of the command. The actual data comes
        /// from the Serial interface since not all write commands take the same 
        /// amount of data.
        /// </summary>
        /// <typeparam name="PackType">The data type used by the device.</typeparam>
        /// <param name="ioBufr">A SpieDataBuffer that will be filled by this function</param>
        /// <param name="bitsOfData">The number of data bits to be used after the address. ( the caller 
        /// can then call SetupData() to construct the rest of the write command if necessary.
        /// This parameter defaults to 0 because most of the derived classes do not need this.</param>
        /// <param name="setupOrder">Whether the configured data order (LSB first) is to be applied.</param>
        /// <param name="setContinueMask">Used to request the SPIE to provide a toggling handshake to the AD5663 SDAC.</param>
        protected void SetupWriteAddressAndDirection<PackType>(SpieDataBuffer<PackType> ioBufr, ushort bitsOfData = 0, bool setupOrder = false, bool setContinueMask = false) where PackType : struct, IPackInterface
        {
            // Word 0 selects the channel of this serial device, word 1 points the slug at its
            // eeprom write register; word 2 is left for the caller's command and data.
            ioBufr.data [ 0].cmdVal = 0x080E;   // channel select register
            ioBufr.data [ 0].dataVal = (ushort)m_SerialDevice.DeviceAddress;

            // Set up the slug register with the eeprom write address
            ioBufr.data [ 1].cmdVal = 0x080D;
            ioBufr.data [ 1].dataVal = WriteEEPROMAddress;

            // If this write is generating data, then we need to add the number of bits to be send (bitsOfData >0)
            // If we are continuing data from a previous transaction, request the SPIE to provide a toggling CS.
            if ( bitsOfData != 0 )
            {   // set the number of bits to be written by the SPIE
                ushort temp;
                temp = (ushort)( setContinueMask ? 0x80 : 0x00 );

                // The bit count sits in the high byte, e.g. 32 bits gives 0x201B; 0x80 asks for
                // chip select to stay toggling into the next transfer.
                ioBufr.data [ 2].cmdVal = (ushort)( ( bitsOfData << 8 ) | 0x1B | temp  );
            }
            // Check whether the data is supposed to be MSB or LSB first.
            if ( ( setupOrder ) && ( Order == SerialAddress.DataOrder.LsbFirst ) )
            {
                // Bit 5 marks LSB-first data and is only added when the caller asks for order
                // handling.
                ioBufr.data [ 2].cmdVal |= 1 << 5;
            }
        }

      /// <summary>
      /// Setup the buffer for sending a READ command to the eeprom. This operation will set 
      /// the chip select, the device address, the byte address and
      /// the direction bit of the command. The actual data comes
      /// from the Serial interface since not all READ commands take the same 
      /// amount of data.
      /// </summary>
      /// <typeparam name="PackType">The data type used by the device.</typeparam>
      /// <param name="ioBufr">A SpieDataBuffer that will be filled by this function</param>
      /// <param name="bitsOfData">The number of data bits to be used after the address. ( the caller 
      /// can then call SetupData() to construct the rest of the write command if necessary.
      /// This parameter defaults to 0 because most of the derived classes do not need this.</param>
      /// <param name="setupOrder">Whether the configured data order (LSB first) is to be applied.</param>
      /// <param name="setContinueMask">Used to request the SPIE to provide a toggling handshake to the AD5663 SDAC.</param>
      protected void SetupReadAddressAndDirection<PackType>(SpieDataBuffer<PackType> ioBufr, ushort bitsOfData = 0, bool setupOrder = false, bool setContinueMask = false) where PackType : struct, IPackInterface
      {
        // Same layout as the write setup, but word 1 points at the slug's eeprom read register.
        ioBufr.data[0].cmdVal = 0x080E;   // channel select register
        ioBufr.data[0].dataVal = (ushort)m_SerialDevice.DeviceAddress;

        // Set up the slug register with the eeprom read address
        ioBufr.data[1].cmdVal = 0x080D;
        ioBufr.data[1].dataVal = ReadEEPROMAddress;

        // If this write is generating data, then we need to add the number of bits to be send (bitsOfData >0)
        // If we are continuing data from a previous transaction, request the SPIE to provide a toggling CS.
        if (bitsOfData != 0)
        {   // set the number of bits to be written by the SPIE
            ushort temp;
            temp = (ushort)(setContinueMask ? 0x80 : 0x00);
            ioBufr.data[2].cmdVal = (ushort)((bitsOfData << 8) | 0x1B | temp);
        }
        // Check whether the data is supposed to be MSB or LSB first.
        if ((setupOrder) && (Order == SerialAddress.DataOrder.LsbFirst))
        {
          ioBufr.data[2].cmdVal |= 1 << 5;
        }
      }
        /// <summary>
        /// Routine to program the number of bytes to read/write
        /// </summary>
        /// <param name="byteCount">number of bytes to stream.</param>
         private void ProgramReadCountRegister(int byteCount)
         {
             // The slug counts in bits, e.g. 264 bytes becomes 2112.
             ushort nBits = (ushort)(byteCount * 8);

             using (var buffer = new SpieDataBuffer<WordPack>( 3 ))
             {
                 SetupHeader( buffer, 3);
                 SetupAddressAndDirection(buffer, sizeof(ushort)*8);
                 buffer.data[ 1].dataVal = AT45DB642DSlugEepromAddress.ByteCountRegister;
                 buffer.data[ 2].dataVal = SafeIntegerTypeConverter.ConvertTo<UInt64>(nBits);
                 try
                 {
                     BufferMgr.WriteNoWait(buffer, buffer.Size);
                 }
                 catch (System.Exception ex)
                 {
                     SerialAddressBufferMgr.TimeStampRuntimeError( "SlugEEPROM.ProgramReadCount, " + ex.Message );
                 }
                 finally 
                 {
                     do
                     {
                         SystemTimer.Tarry( 0.005 );
                     } while( SlugBusy() );
                 }
            }
        }
        /// <summary>
        /// Reads bytes from the eeprom starting from the specified offset.
        /// </summary>
        /// <param name="byteCount">The number of bytes to be read.</param>
        /// <param name="trgtPtr">The target of read data.</param>
        /// <param name="startOffset">The starting offset for data to be read.</param>
        protected override void ReadData( Int32 byteCount, Byte[] trgtPtr, Int32 startOffset )
	    {   
		        Int32 totalNumberOfPasses;
            Int32 buffersize;
	
            UInt32 uIntData;
		        Int32 indexOfData;

		        UInt32 [] readdata;

		        // Check byte count = 0 not needed since a BufferMgr call couldn't be made and command will fail...

		        //set up the device to read the amount of bytes prior to doing the read
			        ProgramReadCountRegister( byteCount);

		        // Do a fifo reset
                ResetFIFO();

		        // Send the command to slug to read the page
                ReadPageToBuffer(startOffset );

		        //                                                             Calculate buffer size for the first buffer
                totalNumberOfPasses = ( ( byteCount  - 1) / sizeof(UInt32) ) + 1;
                // For 10 bytes there are 3 data words, so the buffer holds 5 words with the 2
                // header words.
                buffersize = (Int32)headOfst + totalNumberOfPasses;            //  2 command & direction words + data words

                readdata = new UInt32 [ buffersize];

		        // Setup the data request header and size
		        using (var buffer = new SpieDataBuffer<LongPack>( buffersize ))
		        {
			        SetupHeader( buffer, buffersize );

		            // A byteCount of 0 or less gives totalNumberOfPasses of 0 or less, and the
		            // words set below then run past the end of the buffer.
		            SetupReadAddressAndDirection(buffer, (ushort)(Marshal.SizeOf(typeof(UInt32)) * 8));       // total read transaction is 32-bits

                    int nread = 0;
                    Int32 counter = 2;
                    buffer.data[counter].cmdVal  = (32 << 8) | 0x1B;    // 32 bits  := 4 bytes
                    buffer.data[counter].dataVal = 0;

                    // The first and last data words are set outside this loop; for one pass the
                    // last word overwrites the same slot as the first.
                    for (nread = 1; nread < totalNumberOfPasses-1; nread++)
                    {
                        counter++;
                        buffer.data[counter].cmdVal = (32 << 8) | 0x1B;  // 32 bits  := 4 bytes
                        buffer.data[counter].dataVal = 0;
                    }
                    // add one for final byte
                    counter = (Int32)headOfst + totalNumberOfPasses - 1;
                    buffer.data[counter].cmdVal = (32 << 8) | 0x1B;  // 32 bits  := 4 bytes
                    buffer.data[counter].dataVal = 0;



                    SetupBlockingIo ( );
				        try
				        {
                            BufferMgr.ReadWait(buffer, buffer.Size, readdata, (UInt32)(sizeof(UInt32) * buffersize), BufferIoCtrl, System.Threading.Timeout.Infinite);
				        }
			            catch (System.Exception ex)
			            {
                            SerialAddressBufferMgr.TimeStampRuntimeError("SlugEEPROM::readData, " + ex.Message);
	                    }
		        }

    		    indexOfData=0;
		        // Skips the two header words of the reply; each data word is unpacked most
		        // significant byte first, so byte order in trgtPtr matches the order the chip
		        // sent.
		        for (Int32 cycle = (Int32)headOfst; cycle < buffersize; cycle++)
		        {   // Continue Reading until either we have the number of bytes we're looking for
                    // or the chip stops returning words to us
                    int innerLoop = 0;
                    uIntData = readdata[cycle];  //cycle

                    // Stops at byteCount so padding bytes in the last word are never copied into
                    // trgtPtr.
                    while  (innerLoop < sizeof(UInt32) && (byteCount!=0))
                    {
			              	    trgtPtr[indexOfData++] = (Byte)(uIntData >> ( ( sizeof(UInt32)-1)*8) ) ;  //cycle
                              uIntData <<= 8;

			              	    byteCount--;
                              innerLoop++;
                    }
		        }
		    return;
	    }
        /// <summary>
        /// reads a one page of data and stores it in the FIFO buffer
        /// </summary>
        /// <param name='startOffset'>address of page that we want to read</param>
        private void ReadPageToBuffer( Int32 startOffset )
        {
          const Int32 cmdWriteBuffSize = (Int32)initialReadBytes ;
          // Divider 4 with a 1024-byte BytesPerPage would give 256-byte pages; the divider must be
          // set by Init before this runs.
          int pageWidth = m_Part.BytesPerPage / m_PageDivider;
          int page ;
          
          page = startOffset / pageWidth;
            
            using (var buffer = new SpieDataBuffer<LongPack>( cmdWriteBuffSize ))
            {
            SetupHeader( buffer, cmdWriteBuffSize );

            SetupWriteAddressAndDirection( buffer, (ushort)( m_Part.CmdWidth + adrsBits)  );

            Int32 writeData = 2;  //addressing data is at data[2]
            // The raw byte offset is sent, not the page number computed above; it must fit in the
            // 24 address bits.
            buffer.data[ writeData].dataVal = (UInt32)( (Int32)( m_Part.ReadCmd << adrsBits )  |  startOffset) ;

                try
                {
                    BufferMgr.WriteNoWait(buffer, buffer.Size);
                }
                catch (System.Exception ex)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("SlugEEPROM.ReadPageToBuffer, " + ex.Message);
                }
                finally
                {
                    do
                    {
                        SystemTimer.Tarry(0.005 );
                    } while (SlugBusy());
                }
            }
        }
        /// <summary>
        /// Writes bytes to the eeprom starting from the specified offset.
        /// </summary>
        /// <param name="byteCount">The number of bytes to be written.</param>
        /// <param name="srcPtr">The source of data to be written.</param>
        /// <param name="startOffset">The starting offset for data to be written.</param>
        protected override void WriteData(Int32 byteCount, Byte[] srcPtr, Int32 startOffset)
        {
            Byte[] pageBuffer;
            Int32  surplusOffet = 0;
            Int32  dataOffset   = 0;
            Int32  pageWidth    = m_Part.BytesPerPage / m_PageDivider;

            // Rounds startOffset down to its page start, e.g. with 256-byte pages an offset of 300
            // gives 256.
            Int32  pageOffset   = pageWidth * (startOffset / pageWidth);    

            pageBuffer = new Byte[ pageWidth ];

            if( startOffset != pageOffset )
            {   // Part of the first page is filled and hence the existing part of the first page must be only read,
                // we can however write directly to the rest of the page

                // 
                // surplus is the number of bytes needed to be read prior to the data to be written at startOffset
                Int32 surplus = startOffset - pageOffset;
                // Existing bytes in front of startOffset are kept by reading them into the page
                // buffer before new data is laid over the rest.
                read( surplus, pageBuffer, pageOffset );
                surplusOffet = surplus;

                // If the data does not reach the end of the first page, the partial page is
                // finished by the tail step below, which still starts at surplusOffet.
                if( ( byteCount + surplus ) >= pageWidth )
                {
                    // The rest of first page can be filled starting from byteOffset.
                    for( Int32 i = surplus; i < pageWidth; i ++ )
                    {
                        pageBuffer[ surplusOffet++ ] = srcPtr[ dataOffset++ ];
                        byteCount--;
                    }

                    WritePage( pageBuffer, pageOffset );
                    pageOffset += pageWidth;
                    surplusOffet = 0;
                }
            }

            // Whole pages go straight from the source with no read-back.
            while( byteCount >= pageWidth )
            {
                for( Int32 i = 0; i < pageWidth; i ++ )
                {
                    pageBuffer[ surplusOffet++ ] = srcPtr[ dataOffset++ ];
                    byteCount--;
                }

                WritePage( pageBuffer, pageOffset );
                pageOffset += pageWidth;
                surplusOffet = 0;
            }

            if( byteCount > 0 )
            {
                Int32 evenBit = surplusOffet;
                // Size of the part of the page after the new data, e.g. 256-byte page, 10 existing
                // bytes, 20 new bytes: 226 bytes kept.
                Byte[] oddbitBuffer = new Byte[ pageWidth - evenBit - byteCount ];

                // Do not optimise this call to read. This must never attempt to
                // read more bytes than the page contains
                read( pageWidth - evenBit - byteCount, oddbitBuffer, pageOffset + evenBit + byteCount );
                // The kept tail is put after the new data's slot, so the written page keeps the
                // old bytes on both sides.
                System.Buffer.BlockCopy(oddbitBuffer, 0, pageBuffer, (evenBit + byteCount), oddbitBuffer.Length);

                for( Int32 i = 0; i < byteCount; i ++ )
                {
                    pageBuffer[ surplusOffet++ ] = srcPtr[ dataOffset++ ];
                }

                WritePage( pageBuffer, pageOffset );
            }
        }
        /// <summary>
        /// Writes bytes one specific page.
        /// </summary>
        /// <param name="pageStart">The start of the page that the Data will be written to</param>
        /// <param name="srcPtr">The source of data to be written.</param>
        protected override void WritePage( Byte[] srcPtr, Int32 pageStart )
        {
            Int32 cnt = 0;
            UInt32 wData;
            // Number of 32-bit data words in one page, e.g. 256 / 4 = 64; srcPtr must hold at
            // least that many times four bytes.
            Int32 page = m_Part.BytesPerPage / m_PageDivider / sizeof(UInt32);
            Int32 bufferSize = (Int32)initialReadBytes + page;

            // The FIFO is cleared first so no leftover reply data mixes with this page.
            ResetFIFO();

            using (var buffer = new SpieDataBuffer<LongPack>( bufferSize ))
            {
              SetupHeader( buffer, bufferSize );

                SetupWriteAddressAndDirection( buffer, (ushort)(m_Part.CmdWidth * sizeof(UInt32)));

              Int32 writeData = (Int32)headOfst;
                // The command word carries 0x80 so chip select stays asserted across every data
                // word of the page.
                buffer.data[ writeData].cmdVal = (ushort)( ( ( m_Part.CmdWidth + adrsBits ) << 8 ) | 0x1B | 0x80 );
                buffer.data[ writeData].dataVal = (UInt32)( (Int32)( m_Part.WriteCmd << adrsBits )  |  pageStart) ;

                for( Int32 counter = 1; counter < page; counter ++ )
                {
                    writeData ++;
                    // Every data word but the last keeps chip select asserted; the final word
                    // below omits 0x80 so the transfer ends after it.
                    buffer.data[ writeData].cmdVal = (32 << 8) | 0x80 | 0x1B;
                    //32 bits  := 4 bytes
                    wData = 0;
                    for( Int32 wordcount = 0; wordcount < sizeof(UInt32); wordcount ++ )
                    {
                      wData <<= 8;
                      // Bytes are packed most significant first, matching the unpacking in
                      // ReadData.
                      wData |= srcPtr[ cnt++ ];
                    }
                    buffer.data[ writeData].dataVal = wData;
                }

                writeData ++;
                buffer.data[ writeData].cmdVal = (32 << 8) | 0x1B;
                wData = 0;
                for( Int32 wordcount = 0; wordcount < sizeof(UInt32); wordcount ++ )
                {
                  wData <<= 8;
                  wData |= srcPtr[ cnt++ ];
                }
                buffer.data[ writeData].dataVal = wData;
              SetupBlockingIo ( );
                try
                {
                  BufferMgr.WriteWait(buffer, buffer.Size, BufferIoCtrl, System.Threading.Timeout.Infinite);
                }
              catch (System.Exception ex)
              {
                SerialAddressBufferMgr.TimeStampRuntimeError("SlugEEPROM::writePage, " + ex.Message);
              }
                finally
                { 
                    do 
                    {
                      SystemTimer.Tarry( 0.005 );
                    } while( SlugBusy() );
                }
            }
        }
        /// <summary>
        /// This routine sets the page size of the part to either binary (256 bytes) or Flash (264 bytes)
        /// </summary>
        /// <param name='pageSize'>256 or 264 bytes to indicate the size the user wants to set the part to.  If neither are passed in, we don't do anything.</param>
        private void SetPageSize(UInt16 pageSize)
        {
            // For a size that is neither 256 nor 264 the command stays 0, yet it is still sent.
            UInt32 cmd = 0;
            // Configure either flash mode (264 bytes), or binary mode (256 bytes)
            if (pageSize == flashPageSize)
            {
                cmd = flashPageSizeCmd;
            }
            else if (pageSize == binaryPageSize)
            {
                cmd = binaryPageSizeCmd;
            }
            // Reset the handshake FIFO
            ResetFIFO();


            using(var buffer = new SpieDataBuffer<LongPack>( 3 ))
            {
                SetupHeader( buffer, 3 );

                SetupWriteAddressAndDirection( buffer, (ushort)(m_Part.CmdWidth * 4)        );

                buffer.data[ 2].dataVal = cmd;

                try
                {
                    BufferMgr.WriteNoWait(buffer, buffer.Size);
                }
                catch (System.Exception ex)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("SlugEEPROM::setPageSize, " + ex.Message);
                }
                finally 
                { 
                    do 
                    {
                        SystemTimer.Tarry( 0.005 );
                    } while( SlugBusy() );
                }
            }
        }
        /// <summary>
        /// Reads and returns the status of the eeprom.
        /// </summary>
        /// <returns>The status of the eeprom.</returns>
        protected override Byte ReadStatus()
        {
          const Int32 statusBufferSize = 3;  //cmdbuffer : 1+addr + status
          // Reply holds header, register address and status; only the last word is returned.
          UInt16[] temp = new UInt16[ statusBufferSize];

            ResetFIFO();

            // And Slug doees not permit single word read/write of the status register
            // to facilitate this, we must use the new mode-2 extension to return the status of the slug part
            WriteReadCommand<byte, WordPack>((byte)m_Part.ReadStatusCmd, default(WordPack));

            using (var buffer = new SpieDataBuffer<WordPack>( statusBufferSize ))
            {
                SetupHeader( buffer, statusBufferSize );

                // The continue mask keeps chip select toggling from the command into this read.
                SetupReadAddressAndDirection( buffer, 8, false, true);
                
                // now read the actual status from the chip
                Int32 counter = 2;
                buffer.data[ counter].cmdVal = (32 << 8) | 0x1B;
                buffer.data[ counter].dataVal = 0;

                SetupBlockingIo ( );
                try
                {
                    BufferMgr.ReadWait(buffer, buffer.Size, temp, (UInt32)(sizeof(UInt16) * temp.Length), BufferIoCtrl, System.Threading.Timeout.Infinite);
                }
                catch (System.Exception ex)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("SlugEEPROM::readStatus, " + ex.Message);
                }
          }

          // of the 3 words returned we are only interested in the last one (or status)
          return( ( Byte )temp[ statusBufferSize -1 ] );
        }
        /// <summary>
        /// Enables write access to the eeprom.
        /// </summary>
        private void WriteEnable()
        {
            ResetFIFO();

            using (var buffer = new SpieDataBuffer<LongPack>( 3 ))
            {
                SetupHeader( buffer, 3 );

                SetupWriteAddressAndDirection( buffer, 4 * 8    );

                buffer.data[ 2].dataVal = m_Part.WriteEnableCmd;

                try
                {
                    BufferMgr.WriteNoWait(buffer, buffer.Size);
                }
                catch (System.Exception ex)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError( "SlugEEPROM.WriteEnable, " + ex.Message );
                }
                finally 
                { 
                    do 
                    {
                        SystemTimer.Tarry( 0.005 );
                    } while( SlugBusy() );
                }
           }
        }
        /// <summary>
        /// Reads the device ID from the eeprom
        /// </summary>
        /// <returns>The device ID bits of the status register </returns>
        private byte ReadDeviceID()
        {
          // Only the two low bits are kept, so the result is always 0 to 3; GetPageDivider knows
          // only 0 and 1.
          const byte deviceIdMask = 0x3;
            // Do  FIFO reset
            ResetFIFO();

            // Write the device ID byte
            WriteReadCommand<byte, WordPack>(DeviceIDCommand, default(WordPack));

            // Provide an extra word for the returned data
            const Int32 trailLings = 1;
            // Two setup words plus two 32-bit reads; readback[2] holds the first returned word.
            Int32 readBufferSize = 3 + trailLings;

            UInt32[] readback = new UInt32[readBufferSize];

            // Now read the return 32-bits
            using (SpieDataBuffer<LongPack> buffer = new SpieDataBuffer<LongPack>( readBufferSize ))  
            {
                SetupHeader( buffer, readBufferSize );

                SetupReadAddressAndDirection( buffer, 4 * 8, false, false); // read back 4 bytes

                Int32 writeIndex = 2;
                // The first read word keeps chip select asserted so the second word continues the
                // same device ID transfer.
                buffer.data[ writeIndex].cmdVal = (32 << 8) | 0x80 | 0x1B;   // 32-bits  := 4-byes
                buffer.data[ writeIndex].dataVal = 0;

                writeIndex++;
                buffer.data[ writeIndex].cmdVal = (32 << 8) | 0x1B;         // 32-bits  := 4-byes
                buffer.data[ writeIndex].dataVal = 0;


                SetupBlockingIo ( );
                try
                {
                    BufferMgr.ReadWait(buffer, buffer.Size, readback, (UInt32)(sizeof(UInt32) * readback.Length), BufferIoCtrl, System.Threading.Timeout.Infinite);
                }
                catch (System.Exception ex)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("SlugEEPROM::readStatus, " + ex.Message);
                }
            }

            // Extract the device ID (needed since not all supported parts have 8MB memory...
            byte devID = (byte)(readback[2] & deviceIdMask);

            return ( devID);
        }
        /// <summary>
        /// this is used to read back single registers from the slug
        /// </summary>
        /// <typeparam name='DataType'>the uint we are reading back</typeparam>
        /// <typeparam name='PackType'>data pack size</typeparam>
        /// <param name='value'></param>
        /// <param name='register'></param>
        private void Read<DataType, PackType>(out UInt64 value, Byte register, System.Type returnType, DataType dType, PackType pkg) where PackType : struct, IPackInterface
        {
          const Int32 ReadSingleBufferSz = 3;
            DataType[] readData = new DataType[ReadSingleBufferSz];

            using (var buffer = new SpieDataBuffer<PackType>( ReadSingleBufferSz ))
            {
                SetupAddressAndDirection(buffer, (ushort)(Marshal.SizeOf(returnType) * 8));

                buffer.data[1].dataVal = register;

                // data is of little importance for this write
                value = 0x00000000;

                buffer.data[2].dataVal = value; // rd data

                // The header is set after the address setup here, unlike the other buffers; the
                // words filled above are not changed by it.
                SetupHeader(buffer, ReadSingleBufferSz);

                SetupBlockingIo ( );
                try
                {
                    BufferMgr.ReadWait(buffer, buffer.Size, readData, (UInt32)(Marshal.SizeOf(typeof(DataType)) * ReadSingleBufferSz), BufferIoCtrl, System.Threading.Timeout.Infinite);
                }
                catch (System.Exception ex)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("SlugEEPROM.READ, " + ex.Message);
                }
            }
            // Index 2 is the data word; words 0 and 1 echo the setup words.
            value = SafeIntegerTypeConverter.ConvertTo<UInt64>(readData[2]);
        }
        /// <summary>
        /// Gets the factor ( divider to derive a usable eeprom page size) based on the status return by the part.
        /// </summary>
        /// <param name='status'>status of chip reading ( mode must be set if binary program size is desired 256 bytes vs 264 bytes ( default on power-up</param>
        /// <returns>number(1,4)</returns>
        private byte GetPageDivider(byte status)
        {
            // 0xFF is returned for any other ID, giving a page width far smaller than a real page.
            byte pageDivider = 0xFF;

            if (status == 0)
            {
                pageDivider = 1;
            }
            else if (status == 1)
            {
                pageDivider = 4;
            }

            return pageDivider;
        }
      /// <summary>
      /// Writes and reads the slug for a mode 2 command - specific to our slug version
      /// </summary>
      /// <typeparam name='DataType'>datatype, uint</typeparam>
      /// <typeparam name='PackType'>packetz</typeparam>
      /// <param name='value'>value returned</param>
      /// <param name='pkg'>the data pack</param>
      private void WriteReadCommand<DataType, PackType>(DataType value, PackType pkg) where PackType : struct, IPackInterface
      {
          const Int32 writeReadbufferSize = 3;
          using (var buffer = new SpieDataBuffer<PackType>( writeReadbufferSize ))
          {
              // Always set up as a write with data-order handling, even when the command starts a
              // read; the reply is read back by the caller.
              SetupWriteAddressAndDirection( buffer, (ushort)(Marshal.SizeOf(typeof(DataType)) * 8), true, false);
              buffer.data[ 2].dataVal = SafeIntegerTypeConverter.ConvertTo<UInt64>(value);
              SetupHeader( buffer, writeReadbufferSize );
              try
              {
                  BufferMgr.WriteNoWait(buffer, buffer.Size);
              }
              catch (System.Exception ex)
              {
                  SerialAddressBufferMgr.TimeStampRuntimeError("SlugEEPROM.WriteReadCommand, " + ex.Message);
              }
              finally
              {
                  do
                  {
                    SystemTimer.Tarry( 0.005 );
                  } while (SlugBusy());
              }
          }
      }
    }
}
