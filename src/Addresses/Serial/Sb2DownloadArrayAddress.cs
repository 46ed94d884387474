/*
 * Builds SB2 serial command buffers for three address types that are mostly used for writing.
 * Sb2DownloadArrayAddress sends an array in one buffer without a blocking wait. Every element in
 * it carries the same control word: the configured ElementBits sit in the upper byte, and the
 * write code sits in the lower byte, with the data-order bit added for LsbFirst. Its reads do
 * nothing. Sb2NonStdDelayAdrs wraps each single-value read and write of its base class in optional
 * delays before and after. Sb2VariableDataStreamAddress takes the element width from the data
 * type, sets the continue bit on every element but the last, and blocks on the buffer manager for
 * both writes and reads. Every buffer here holds count plus two slots: SetupHeader and
 * SetupAddressAndDirection fill slots 0 and 1, and the data starts at slot 2.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;
using System.Collections.Generic;


using HwMgr.Devices;
using HwMgr.Addresses.Serial;




namespace HwMgr.Addresses.Serial
{
	#region Sb2AdrsCtrlValues
		/// <summary>
		/// Control bits used in the SB2 address command words
		/// </summary>
		public enum eSb2AdrsCtrlValues_Decs : ushort
		{
			/// <summary>
			/// OR'd into the low byte of a command word when the address's Order is LsbFirst, so
			/// 0x1B | 0x20 gives 0x3B.
			/// </summary>
			AdrsCtrlDATA_ORDER = 0x0020,
			/// <summary>
			/// Base of every command word built in this file, added to the element bit count
			/// shifted into the upper byte.
			/// </summary>
			AdrsCtrlWRITE = 0x001B,
			/// <summary>
			/// Used only by Sb2VariableDataStreamAddress, on every element of a buffer except the
			/// last, so 0x1B | 0x80 gives 0x9B.
			/// </summary>
			AdrsCtrlCONTINUE = 0x0080,
		}
	#endregion // Sb2AdrsCtrlValues

	#region Sb2DownloadArrayAddress
		/// <summary>
		/// Provides an address to write large arrays to an SB2 board
		/// The element bits placed in the control word are defined in the .xml file
		/// </summary>
		[XmlType("Sb2DownloadArray")]
		public class Sb2DownloadArrayAddress : JumboSerialAddress
		{
			// Set in the .xml file, placed in the upper byte of the control word
			int m_ElementBits;


			/// <summary>
			/// Only the low 8 bits of this value survive when it is shifted into the ushort control
			/// word: 16 gives an upper byte of 0x10, while 256 gives 0.
			/// </summary>
			[XmlProperty("elementBits")]
			public int ElementBits
			{
				set { m_ElementBits = value; }
				get { return m_ElementBits; }
			}


			public Sb2DownloadArrayAddress( Devices.HardwareDevice hdwIn, EventWaitHandle abortHandle ) : 
            base( hdwIn, abortHandle, false )
			{}


			/// <summary>
			/// The setter discards its value, so Size always follows ElementSize times NumElements;
			/// 4-byte elements and 256 elements give 1024.
			/// </summary>
			public override uint Size
			{
				set { }

				get { return (uint)(ElementSize * NumElements); }
			}


			public override AccessType DefaultAccess
			{
				get{ return AccessType.WriteOnly; }
			}


			//   Define Write-type operations  
			// 
			// Applicable overrides are:
			//
			//		Virtual methods with one of a number of possible parameters
			//		of different types and required direction, and with a return of void
			//
			//		Virtual Methods with an array of the below types, and allow for a 
			//		starting location in that array.
			//
			//		Virtual methods with an array of the below types
			//  
			//   supported types are:  byte, ushort, uint, ulong
			

			#region write(int) forms

			// Single element
			protected override void vwrite( byte value ) 
			{
				// Single values go through the array path with count 1, so the ElementSize check
				// there still applies: a byte write on an address whose ElementSize is 2 throws.
				vwrite( 1, new byte[] { value }, 0 );
			}

			// Single element
			protected override void vwrite( ushort value ) 
			{ 
				vwrite( 1, new ushort[] { value }, 0 );
			}

			// Single element
			protected override void vwrite( uint value ) 
			{ 
				vwrite( 1, new uint[] { value }, 0 );
			}

			// Single element
			protected override void vwrite( ulong value )
			{
				vwrite( 1, new ulong[] { value }, 0 );
			}

			#endregion // write(int) forms


			#region Read macros

			// Single element
			protected override void vread( out byte rtrn )
			{
				// The array reads below leave the buffer as allocated, so every single-value read
				// of this address returns 0.
				byte[] buffer = new byte[1];
				vread( 1, buffer, 0 );
				rtrn = buffer[0];
			}

			// Single element
			protected override void vread( out ushort rtrn )
			{
				ushort[] buffer = new ushort[1];
				vread( 1, buffer, 0 );
				rtrn = buffer[0];
			}

			// Single element
			protected override void vread( out uint rtrn )
			{
				uint[] buffer = new uint[1];
				vread( 1, buffer, 0 );
				rtrn = buffer[0];
			}

			// Single element
			protected override void vread( out ulong rtrn )
			{
				ulong[] buffer = new ulong[1];
				vread( 1, buffer, 0 );
				rtrn = buffer[0];
			}

            // Note: There is no read of SB2 ram options

			protected override void vread( int count, byte[] valueArray, int startPos = 0 )
			{
				// do nothing
			}

			protected override void vread( int count, ushort[] valueArray, int startPos = 0 )
			{
				// do nothing
			}

			protected override void vread( int count, uint[] valueArray, int startPos = 0 )
			{
                // do nothing
			}

			protected override void vread( int count, ulong[] valueArray, int startPos = 0 )
			{
				// do nothing
			}

			#endregion // Read macros


			#region Write Macros

			#region serial (byte) write forms
			
			/// <summary>
			/// Checks that the array type matches ElementSize before building anything; a mismatch
			/// throws instead of sending.
			/// </summary>
			protected override void vwrite( int count, byte[] valueArray, int startPos = 0 )
			{
				if( 1 != ElementSize )
				{
					throw new Exception( "Sb2DownloadArrayAddress::vwrite(count,byte[]) size mismatch" );
				}

                // A zero or negative count sends no buffer and returns without error.
                if (count <= 0)
                {
                    return;
                }

				// The two extra slots hold the header and the address/direction setup; count 3
				// gives a 5-slot buffer with data in slots 2 to 4.
				int bufferLength = 2 + count;

				using( SpieDataBuffer<WordPack> sdb = new SpieDataBuffer<WordPack>( bufferLength ) )
				{
					SetupHeader<WordPack>( sdb, bufferLength );

					SetupAddressAndDirection<WordPack>( sdb, 0, false, false );

					// Starts at 1 and is incremented before each use, so the first element lands
					// in slot 2, after the two setup slots.
					int bufIndex = 1;		// buffer index
                    // With ElementBits 8 and MsbFirst this is (8 << 8) + 0x1B = 0x081B; LsbFirst
                    // turns it into 0x083B.
                    ushort ctrl = (ushort)(((uint)m_ElementBits << 8) + (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlWRITE);
                    if (DataOrder.LsbFirst == this.Order)
                    {
                        ctrl |= (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlDATA_ORDER;
                    }

					// Every element gets the identical control word; unlike
					// Sb2VariableDataStreamAddress, no continue bit marks the elements before the
					// last.
					for( int ii = 0; ii < count; ++ii )
					{
						++bufIndex;
						sdb.data[bufIndex].cmdVal = ctrl;
						sdb.data[bufIndex].dataVal = valueArray[ii];
					}

					try
					{
						// No SetupBlockingIo call and no BufferIoCtrl are involved here, unlike
						// the blocking writes of Sb2VariableDataStreamAddress.
						BufferMgr.WriteNoWait<WordPack>( sdb, sdb.Size );
					}
					catch( Exception e )
					{
						// The exception goes to TimeStampRuntimeError and is not rethrown here, so
						// the caller sees a normal return.
						SerialAddressBufferMgr.TimeStampRuntimeError( "Sb2DownloadArrayAddress::vwrite(u8), " + e.Message );
					}
				} // sdb will be Disposed of here  
			}

			#endregion // Serial (byte) forms

			#region serial (ushort) forms

			/// <summary>
			/// Same layout as the byte form but requires ElementSize 2; bytes and ushorts both
			/// travel in WordPack slots.
			/// </summary>
			protected override void vwrite( int count, ushort[] valueArray, int startPos = 0 )
			{
				if( 2 != ElementSize )
				{
					throw new Exception( "Sb2DownloadArrayAddress::vwrite(count,UInt16*) size mismatch" );
				}

                if (count <= 0)
                {
                    return;
                }

				int bufferLength = 2 + count;
				
				using( SpieDataBuffer<WordPack> sdb = new SpieDataBuffer<WordPack>( bufferLength ) )
				{

					SetupHeader<WordPack>( sdb, bufferLength );

					SetupAddressAndDirection<WordPack>( sdb, 0, false, false );

					int bufIndex = 1;		// buffer index
                    // With ElementBits 16 this is 0x101B, or 0x103B for LsbFirst.
                    ushort ctrl = (ushort)(((uint)m_ElementBits << 8) + (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlWRITE);
                    if (DataOrder.LsbFirst == this.Order)
                    {
                        ctrl |= (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlDATA_ORDER;
                    }

					for( int ii = 0; ii < count; ++ii )
					{
						++bufIndex;
						sdb.data[bufIndex].cmdVal = ctrl;
						sdb.data[bufIndex].dataVal = valueArray[ii];
					}

					try
					{
						BufferMgr.WriteNoWait<WordPack>( sdb, sdb.Size );
					}
					catch( Exception e )
					{
						SerialAddressBufferMgr.TimeStampRuntimeError( "Sb2DownloadArrayAddress::vwrite(u16), " + e.Message );
					}
				} // sdb will be Disposed of here  
			}

			#endregion // Serial (ushort) forms

			#region serial (uint) forms

			/// <summary>
			/// Requires ElementSize 4 and uses LongPack slots; otherwise it builds the buffer
			/// exactly like the byte form.
			/// </summary>
			protected override void vwrite( int count, uint[] valueArray, int startPos = 0 )
			{
				if( 4 != ElementSize )
				{
					throw new Exception( "Sb2DownloadArrayAddress::vwrite(count,UInt32*) size mismatch" );
				}

                if (count <= 0)
                {
                    return;
                }

				int bufferLength = 2 + count;
				using( SpieDataBuffer<LongPack> sdb = new SpieDataBuffer<LongPack>( bufferLength ) )
				{
					SetupHeader<LongPack>( sdb, bufferLength );

					SetupAddressAndDirection<LongPack>( sdb, 0, false, false);

					int bufIndex = 1;		// buffer index
                    // With ElementBits 32 this is 0x201B, or 0x203B for LsbFirst.
                    ushort ctrl = (ushort)(((uint)m_ElementBits << 8) + (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlWRITE);
                    if (DataOrder.LsbFirst == this.Order)
                    {
                        ctrl |= (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlDATA_ORDER;
                    }

					for( int ii = 0; ii < count; ++ii )
					{
						++bufIndex;
						sdb.data[bufIndex].cmdVal = ctrl;
						sdb.data[bufIndex].dataVal = valueArray[ii];
					}

					try
					{
						BufferMgr.WriteNoWait<LongPack>( sdb, sdb.Size );
					}
					catch( Exception e )
					{
						SerialAddressBufferMgr.TimeStampRuntimeError( "Sb2DownloadArrayAddress::vwrite(u32), " + e.Message );
					}
				} // sdb will be Disposed of here  
			}

			#endregion // Serial (uint) forms

			#region serial (ulong) forms

			/// <summary>
			/// Requires ElementSize 8 and uses LongLongPack slots for the 64-bit values.
			/// </summary>
			protected override void vwrite( int count, ulong[] valueArray, int startPos = 0 )
			{
				if( 8 != ElementSize )
				{
					throw new Exception( "Sb2DownloadArrayAddress::vwrite(count,UInt64*) size mismatch" );
				}

                if (count <= 0)
                {
                    return;
                }

				int bufferLength = 2 + count;
				using( SpieDataBuffer<LongLongPack> sdb = new SpieDataBuffer<LongLongPack>( bufferLength ) )
				{
					SetupHeader<LongLongPack>( sdb, bufferLength );

					SetupAddressAndDirection<LongLongPack>( sdb, 0, false, false);

					int bufIndex = 1;		// buffer index
                    // With ElementBits 64 this is 0x401B, or 0x403B for LsbFirst.
                    ushort ctrl = (ushort)(((uint)m_ElementBits << 8) + (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlWRITE);
                    if (DataOrder.LsbFirst == this.Order)
                    {
                        ctrl |= (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlDATA_ORDER;
                    }

					for( int ii = 0; ii < count; ++ii )
					{
						++bufIndex;
						sdb.data[bufIndex].cmdVal = ctrl;
						sdb.data[bufIndex].dataVal = valueArray[ii];
					}		

					try
					{
						BufferMgr.WriteNoWait<LongLongPack>( sdb, sdb.Size );
					}
					catch( Exception e )
					{
						SerialAddressBufferMgr.TimeStampRuntimeError( "Sb2DownloadArrayAddress::vwrite(u64), " + e.Message );
					}
				} // sdb will be Disposed of here  
			}

			#endregion // Serial (ulong) forms

			#endregion // Write Macros

		}
	#endregion // Sb2DownloadArrayAddress

	#region Sb2NonStdDelay

		/// <summary>
		/// Non-std address with 2 delay values, one applied before
		/// the transmit and one applied after it
		/// </summary>
		[XmlType("Sb2NonStdDelay")]
		public class Sb2NonStdDelayAdrs : Sb2NonStdAddress
		{
			// Pre-transmit
			double	m_PreDelay;

			// Post transmit
			double	m_PostDelay;


			public override AccessType DefaultAccess
			{
				get{ return AccessType.WriteOnly; }
			}


			public Sb2NonStdDelayAdrs(Devices.HardwareDevice hdwIn, EventWaitHandle abortHandle) :
				base(hdwIn, abortHandle)
			{}

			// Time to delay before default command

			[XmlProperty("predelay")]
			public double PreDelay
			{
				set { m_PreDelay = value; }
				get { return m_PreDelay; }
			}


			// Time to delay after default command
			[XmlProperty("postdelay")]
			public double PostDelay
			{
				set { m_PostDelay = value; }
				get { return m_PostDelay; }
			}


			/// <summary>
			/// base.Init runs first; the report is made when neither delay is positive, because
			/// then every read and write below reduces to the plain base call.
			/// </summary>
			public override void Init()
			{
				base.Init();
				if( ( 0.0 >= m_PreDelay ) &&
					( 0.0 >= m_PostDelay ) )
				{
					HardwareManager.ReportError
					(
						"Sb2NonStdDelayAdr being used without specifying delay, need to change to " +
						"Sb2NonStdAdrs"
					);
				}
			}


            #region write overloads

			protected override void vwrite( byte value )
			{
				// Each delay runs only when it is above zero, so zero or negative values add
				// nothing; the pre-delay comes before the base transfer and the post-delay after
				// it.
				if( 0.0 < m_PreDelay )
				{
					DoSbusDelay(m_PreDelay,true);
				}
				base.vwrite(value);
				if( 0.0 < m_PostDelay )
				{
					DoSbusDelay(m_PostDelay,true);
				}
			}
            

			protected override void vwrite( ushort value )
			{
				if( 0.0 < m_PreDelay )
				{
					DoSbusDelay(m_PreDelay,true);
				}
				base.vwrite(value);
				if( 0.0 < m_PostDelay )
				{
					DoSbusDelay(m_PostDelay,true);
				}
			}


			protected override void vwrite( uint value )
			{
				if( 0.0 < m_PreDelay )
				{
					DoSbusDelay(m_PreDelay,true);
				}
				base.vwrite(value);
				if( 0.0 < m_PostDelay )
				{
					DoSbusDelay(m_PostDelay,true);
				}
			}


            protected override void vwrite( ulong value )
			{
				if( 0.0 < m_PreDelay )
				{
					DoSbusDelay(m_PreDelay,true);
				}
				base.vwrite(value);
				if( 0.0 < m_PostDelay )
				{
					DoSbusDelay(m_PostDelay,true);
				}
			}

			#endregion // write overloads


			#region read overloads

			protected override void vread( out byte rtrn )
			{
				// Reads get the same delays around the base transfer as writes do.
				if( 0.0 < m_PreDelay )
				{
					DoSbusDelay(m_PreDelay,true);
				}
				base.vread(out rtrn);
				if( 0.0 < m_PostDelay )
				{
					DoSbusDelay(m_PostDelay,true);
				}
			}

			protected override void vread( out ushort rtrn )
			{
				if( 0.0 < m_PreDelay )
				{
					DoSbusDelay(m_PreDelay,true);
				}
				base.vread(out rtrn);
				if( 0.0 < m_PostDelay )
				{
					DoSbusDelay(m_PostDelay,true);
				}
			}

			protected override void vread( out uint rtrn )
			{
				if( 0.0 < m_PreDelay )
				{
					DoSbusDelay(m_PreDelay,true);
				}
				base.vread(out rtrn);
				if( 0.0 < m_PostDelay )
				{
					DoSbusDelay(m_PostDelay,true);
				}
			}

			protected override void vread( out ulong rtrn )
			{
				if( 0.0 < m_PreDelay )
				{
					DoSbusDelay(m_PreDelay,true);
				}
				base.vread(out rtrn);
				if( 0.0 < m_PostDelay )
				{
					DoSbusDelay(m_PostDelay,true);
				}
			}

			#endregion // read overloads

		}

	#endregion // Sb2NonStdDelay

	#region Sb2VariableDataStreamAdrs
    /// <summary>
    /// Generic packet of SB2 commands
    /// sets up the bus so that an increment of the address doesn't happen
    /// </summary>
    [XmlType("Sb2VariableDataStream")]
    public class Sb2VariableDataStreamAddress : DataStreamAddress
    {
        /// <summary>
        /// Constructs the Serial SBus version of the address.
        /// </summary>
        public Sb2VariableDataStreamAddress(Devices.HardwareDevice hdwIn, EventWaitHandle abortHandle)
            : base(hdwIn, abortHandle, 1, 0)
        {
        }

        #region Properties

        /// <summary>
        /// The size of the address is always 1.
        /// </summary>
        public override uint Size
        {
            set { }
            get { return 1; }
        }

        /// <summary>
        /// Default access type is WriteOnly.
        /// </summary>
        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        #endregion // Properties

        /// <summary>
        /// The address never has a shadow register.
        /// </summary>
        public override void Init()
        {
            // We will always set the shadow to false
            DoShadow = false;

            // setup all the base objects we are inheriting from
            base.Init();
        }

        #region write options

        /// <summary>
        /// A single value becomes a one-element stream, so it is sent as the last element, without
        /// the continue bit.
        /// </summary>
        protected override void vwrite(byte value)
        {
            vwrite(1, new byte[] { value });
        }

        protected override void vwrite(ushort value)
        {
            vwrite(1, new ushort[] { value });
        }

        protected override void vwrite(uint value)
        {
            vwrite(1, new uint[] { value });
        }

        protected override void vwrite(ulong value)
        {
            vwrite(1, new ulong[] { value });
        }

        /// <summary>
        /// Bytes and ushorts both use WordPack slots; they differ only in the width (8 or 16 bits)
        /// placed in the control word.
        /// </summary>
        protected override void vwrite(int count, byte[] valueArray)
        {
            vwriteValues<byte, WordPack>(count, valueArray);
        }

        protected override void vwrite(int count, ushort[] valueArray)
        {
            vwriteValues<ushort, WordPack>(count, valueArray);
        }

        protected override void vwrite(int count, uint[] valueArray)
        {
            vwriteValues<uint, LongPack>(count, valueArray);
        }

        protected override void vwrite(int count, ulong[] valueArray)
        {
            // ulong values use LongLongPack, as the read path does.
            vwriteValues<ulong, LongLongPack>(count, valueArray);
        }

        /// <summary>
        /// Writes the given command to the address.
        /// </summary>
        protected override void vwrite<DataType>(int count, DataType[] data)
        {
            // Dispatches on the element type and copies into a typed array so that the matching
            // non-generic overload runs; any type other than byte, ushort or uint takes the ulong
            // branch.
            Type type = typeof(DataType);

            if (type == typeof(byte))
            {
                byte[] buffer = new byte[data.Length];

                data.CopyTo(buffer, 0);

                // The copy is sized to data.Length, but only the first count elements are sent.
                vwrite(count, buffer);
            }
            else if (type == typeof(ushort))
            {
                ushort[] buffer = new ushort[data.Length];

                data.CopyTo(buffer, 0);

                vwrite(count, buffer);
            }
            else if (type == typeof(uint))
            {
                uint[] buffer = new uint[data.Length];

                data.CopyTo(buffer, 0);

                vwrite(count, buffer);
            }
            else
            {
                ulong[] buffer = new ulong[data.Length];

                data.CopyTo(buffer, 0);

                vwrite(count, buffer);
            }
        }

        /// <summary>
        /// Expects count of at least 1 and a buffer of at least count elements, because the final
        /// element is written after the loop whatever count is.
        /// </summary>
        private void vwriteValues<DataType, PackType>(int count, DataType[] buffer)
            where DataType : struct
            where PackType : struct, IPackInterface
        {
            // Element width in bits from the type size: byte 8, ushort 16, uint 32, ulong 64.
            ushort elementBits = (ushort)(8 * Marshal.SizeOf(typeof(DataType)));

            int bufferLength = 2 + count;
            using (SpieDataBuffer<PackType> sdb = new SpieDataBuffer<PackType>(bufferLength))
            {
                SetupHeader<PackType>(sdb, bufferLength);

                SetupAddressAndDirection<PackType>(sdb, 0, false, false);

                int bufIndex = 1; // buffer index 
                int index = 0;

                // Runs count - 1 times, filling every element but the last; count 3 fills slots 2
                // and 3 here, and slot 4 is filled below.
                for (uint i = 1; i < count; i++)
                {
                    bufIndex++;
                    // For ushort: (16 << 8) + (0x1B | 0x80) = 0x109B; LsbFirst adds 0x20, giving
                    // 0x10BB.
                    sdb.data[bufIndex].cmdVal = (ushort)(
                        (elementBits << 8) + (int)(eSb2AdrsCtrlValues_Decs.AdrsCtrlWRITE | 
                        eSb2AdrsCtrlValues_Decs.AdrsCtrlCONTINUE));
                    
                    if (DataOrder.LsbFirst == this.Order)
                    {
                        sdb.data[bufIndex].cmdVal |= (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlDATA_ORDER;
                    }
                    
                    // Each value is converted to ulong to fit the dataVal field shared by all pack
                    // types.
                    sdb.data[bufIndex].dataVal = SafeIntegerTypeConverter.ConvertTo<ulong>(buffer[index++]);
                }
                // Moves to slot count + 1, the last slot of the buffer.
                bufIndex++;

                // set the last element without "Continue" flag
                sdb.data[bufIndex].cmdVal = (ushort)((elementBits << 8) + 
                    (int)(eSb2AdrsCtrlValues_Decs.AdrsCtrlWRITE));
                
                if (DataOrder.LsbFirst == this.Order)
                {
                    sdb.data[bufIndex].cmdVal |= (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlDATA_ORDER;
                }
                
                // index is now count - 1, the caller's last element; for ushort its control word
                // is 0x101B, the same as the others but without the continue bit.
                sdb.data[bufIndex].dataVal = SafeIntegerTypeConverter.ConvertTo<ulong>(buffer[index]);

                // Called before WriteWait, which is given BufferIoCtrl; unlike the download array,
                // this write goes through BufferIoCtrl and the blocking WriteWait.
                SetupBlockingIo();
                try
                {
                    BufferMgr.WriteWait(sdb, sdb.Size, BufferIoCtrl, -1);
                }
                catch (Exception re)
                {
                    // The exception goes to TimeStampRuntimeError and is not rethrown.
                    SerialAddressBufferMgr.TimeStampRuntimeError("Sb2VariableDataStreamAddress::vwriteValues, " + re.Message);
                }
            }
        }

        #endregion // write options

        #region read options

        /// <summary>
        /// The single outgoing element is the 0 of the newly allocated array, since vreadValues
        /// sends the buffer's current contents.
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            byte[] buffer = new byte[1];
            // 8 bit data
            vread(1, buffer);

            rtrn = buffer[0];
        }

        protected override void vread(out ushort rtrn)
        {
            ushort[] buffer = new ushort[1];
            // 16 bit data
            vread(1, buffer);

            rtrn = buffer[0];
        }

        protected override void vread(out uint rtrn)
        {
            uint[] buffer = new uint[1];
            // 32 bit data
            vread(1, buffer);

            rtrn = buffer[0];
        }

        protected override void vread(out ulong rtrn)
        {
            ulong[] buffer = new ulong[1];
            // 64 bit data
            vread(1, buffer);

            rtrn = buffer[0];
        }

        /// <summary>
        /// Bytes come back in ushort slots with WordPack and are narrowed to byte when copied out.
        /// </summary>
        protected override void vread(int count, byte[] buffer)
        {
            vreadValues<byte, ushort, WordPack>(count, buffer);
        }

        protected override void vread(int count, ushort[] buffer)
        {
            vreadValues<ushort, ushort, WordPack>(count, buffer);
        }

        protected override void vread(int count, uint[] buffer)
        {
             vreadValues<uint, uint, LongPack>(count, buffer);
        }

        protected override void vread(int count, ulong[] buffer)
        {
            vreadValues<ulong, ulong, LongLongPack>(count, buffer);
        }

        /// <summary>
        /// Unlike the generic vwrite, a type other than the four listed leaves data unchanged.
        /// </summary>
        protected override void vread<DataType>(int count, DataType[] data)
        {
            Type type = typeof(DataType);

            if (type == typeof(byte))
            {
                byte[] buffer = new byte[count];

                vreadValues<byte, ushort, WordPack>(count, buffer);

                Buffer.BlockCopy(buffer, 0, data, 0, count);
            }
            else if (type == typeof(ushort))
            {
                ushort[] buffer = new ushort[count];

                vreadValues<ushort, ushort, WordPack>(count, buffer);

                // Buffer.BlockCopy counts bytes, so count ushorts take count * 2 bytes; the uint
                // and ulong branches use 4 and 8.
                Buffer.BlockCopy(buffer, 0, data, 0, count * 2);
            }
            else if (type == typeof(uint))
            {
                uint[] buffer = new uint[count];

                vreadValues<uint, uint, LongPack>(count, buffer);

                Buffer.BlockCopy(buffer, 0, data, 0, count * 4);
            }
            else if (type == typeof(ulong))
            {
                ulong[] buffer = new ulong[count];

                vreadValues<ulong, ulong, LongLongPack>(count, buffer);

                Buffer.BlockCopy(buffer, 0, data, 0, count * 8);
            }
        }

        /// <summary>
        /// Sends the same command stream as vwriteValues, with the write code and the continue bit
        /// on all but the last element, using the buffer's current contents as outgoing data. It
        /// then overwrites the buffer with the returned values.
        /// </summary>
        private void vreadValues<DataType, RtrnBufType, PackType>(int count, DataType[] buffer)
            where DataType : struct
            where RtrnBufType : struct
            where PackType : struct, IPackInterface
        {
            RtrnBufType[] tempBuffer = null;

            // The number of bits the individual elements should have.
            ushort elementBits = (ushort)(8 * Marshal.SizeOf(typeof(DataType)));
            
            int index=0;

            // 1. Prepare read (increment) commands
            // The +2 is for the header and the address setup.
            int bufferLength = 2 + count;
            // The return buffer spans every slot, the two setup slots included; for ushort with
            // count 3, ReadWait is told 2 * 5 = 10 bytes.
            tempBuffer = new RtrnBufType[bufferLength];

            using (SpieDataBuffer<PackType> sdb = new SpieDataBuffer<PackType>(bufferLength))
            {
                SetupHeader<PackType>(sdb, bufferLength);

                SetupAddressAndDirection<PackType>(sdb, 0, false, false);

                int bufIndex = 1; // buffer index 

                for (uint i = 1; i < count; i++)
                {
                    bufIndex++;
                    sdb.data[bufIndex].cmdVal = (ushort)(
                        (elementBits << 8) + (int)(eSb2AdrsCtrlValues_Decs.AdrsCtrlWRITE |
                        eSb2AdrsCtrlValues_Decs.AdrsCtrlCONTINUE));
                    
                    if (DataOrder.LsbFirst == this.Order)
                    {
                        sdb.data[bufIndex].cmdVal |= (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlDATA_ORDER;
                    }

                    // The outgoing data is taken from the caller's buffer before the results
                    // replace it.
                    sdb.data[bufIndex].dataVal = SafeIntegerTypeConverter.ConvertTo<ulong>(buffer[index++]);
                }
                bufIndex++;

                // set the last element without "Continue" flag
                sdb.data[bufIndex].cmdVal = (ushort)((elementBits << 8) + (int)(eSb2AdrsCtrlValues_Decs.AdrsCtrlWRITE));
                
                if (DataOrder.LsbFirst == this.Order)
                {
                    sdb.data[bufIndex].cmdVal |= (ushort)eSb2AdrsCtrlValues_Decs.AdrsCtrlDATA_ORDER;
                }
                
                sdb.data[bufIndex].dataVal = SafeIntegerTypeConverter.ConvertTo<ulong>(buffer[index]);

                //indicate we are using the hm thread to read and write ....
                SetupBlockingIo();
                try
                {
                    // 2. Execute read.
                    BufferMgr.ReadWait(sdb, sdb.Size, tempBuffer, (uint)(Marshal.SizeOf(typeof(RtrnBufType)) * bufferLength), 
                        BufferIoCtrl, -1);
                }
                catch (Exception re)
                {
                    tempBuffer = null;
                    SerialAddressBufferMgr.TimeStampRuntimeError("Sb2VariableDataStreamAddress::vreadValues, " + re.Message);
                }
            }

            // 3. Copy elements to buffer and return
            index = 2;
            // Skips the header and address slots: with count 3, tempBuffer[2] to [4] become
            // buffer[0] to [2], each converted to DataType.
            for (uint i = 0; i < count; i++)
                buffer[i] = SafeIntegerTypeConverter.ConvertTo<DataType>(tempBuffer[index++]);
            
            tempBuffer = null;
        }

        #endregion // read options
    }

    #endregion // Sb2VariableDataStreamAdrs
}
