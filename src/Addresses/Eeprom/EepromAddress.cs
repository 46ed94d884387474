/*
 * Two types live here. EepromAddress is the abstract base for EEPROM addresses: it reports
 * read-write access and a serial bus type by default, and its scalar vread and vwrite overrides
 * return zero or do nothing, so data moves only through the block read and write that subclasses
 * supply. EepromHeader caches a 64-byte board header fetched through an EepromLatch, checks its
 * checksum and hands it out as a nine-field comma-separated string. WriteHeader parses such a
 * string back into an EeHeader, writes it, reads it back and verifies it. EeHeader holds the raw
 * bytes, with its 16-bit numbers stored in network byte order.
 */
namespace HwMgr.Addresses.Eeprom {
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using HwMgr.Devices;
    using HwMgr.Latches;
    using HwMgr.Addresses.Serial;

    public abstract class EepromAddress : SerialAddress, IEepromAddress {

        public enum BusType { SerialBus, PciBus, Usb };
        public enum Status { StatusDefault, StatusUnprogrammed };

        /// <summary>
        /// Set to SerialBus by the constructor; only the AddressBusType setter changes it.
        /// </summary>
        protected EepromAddress.BusType m_BusType;

        public EepromAddress( HardwareDevice devIn, EventWaitHandle abortHandle )
            : base( devIn, abortHandle ) {
            m_BusType = BusType.SerialBus;
        }

        public override AccessType DefaultAccess {
            get {
                return AccessType.ReadWrite;
            }
        }

        public EepromAddress.BusType AddressBusType {
            get {
                return ( m_BusType );
            }
            set {
                m_BusType = value;
            }
        }

        public virtual int SlotValue {
            get {
                return m_SerialDevice.DeviceAddress;
            }
        }

        /// <summary>
        /// Accepts no control functions: it returns function unchanged and leaves data untouched.
        /// </summary>
        public override int Ctrl( int function, ref object data ) {
            return function;
        }

        public abstract int MaxAddress {
            get;
        }

        /// <summary>
        /// The base version always reports StatusDefault.
        /// </summary>
        public virtual EepromAddress.Status GetStatus() {
            return EepromAddress.Status.StatusDefault;
        }

        public abstract void read( int byteCount, byte[] trgtPtr, int startOffset );

        public abstract void write( int byteCount, byte[] trgtPtr, int startOffset );

        /// <summary>
        /// Scalar accesses carry no EEPROM data: every vread yields zero and every vwrite is
        /// ignored.
        /// </summary>
        protected override void vread( out byte rtrn ) {
            rtrn = 0;
        }

        protected override void vread( out uint rtrn ) {
            rtrn = 0;
        }

        protected override void vread( out ulong rtrn ) {
            rtrn = 0;
        }

        protected override void vread( out ushort rtrn ) {
            rtrn = 0;
        }

        protected override void vwrite( byte value ) {
        }

        protected override void vwrite( uint value ) {
        }

        protected override void vwrite( ulong value ) {
        }

        protected override void vwrite( ushort value ) {
        }
    }    // class EepromAddress

    /// <summary>
    /// Owns the header cache for one latch. ReadHeader fills m_EeHeaderData and the two flags.
    /// WriteHeader refreshes them, or clears m_HeaderRead so that the next ReadHeader goes back to
    /// the hardware.
    /// </summary>
    public class EepromHeader {
        public const int PIC_MATL_HW_REV_LENGTH = 5;
        /// <summary>
        /// Number of comma-separated fields in the string form; EeHeader(string) rejects any other
        /// count.
        /// </summary>
        public const int STRING_FIELDS = 9;
        public const int PART_NUMBER_LEN = 12;
        public const int SERIAL_NUMBER_LEN = 12;
        public const int NAME_LEN = 26;
        public const int HARDWARE_ID_SHIFT = 5;
        public const ushort REV_UNDEFINED = 0xFFFF;
        /// <summary>
        /// The low 5 bits (0x1F) hold the board revision and the upper 11 bits (0xFFE0) the base
        /// hardware id.
        /// </summary>
        public const int BD_REVISION_MASK = (1 << HARDWARE_ID_SHIFT) - 1;
        public const int HARDWARE_ID_MASK = 0xFFFF & ~BD_REVISION_MASK;

        private EepromLatch m_Latch;
        /// <summary>
        /// Set once a read attempt finishes without an exception, even when the header was invalid,
        /// so an invalid result is cached as well.
        /// </summary>
        private bool m_HeaderRead;
        private bool m_HeaderValid;
        // reading out of header is done from the string
        // reading from the hardware must be done from outside the header.
        private string m_EeHeaderData;		// cache read data here as a string

        public EepromHeader( EepromLatch latchIn ) {
            m_Latch = latchIn;
            m_HeaderRead = false;
        }

        // Static function to extract hw id/revision
        public static bool HeaderToString( EeHeader hdr, out string hdrStr ) {
            // Field order: base id, revision, part number, serial number, hardware revision bytes
            // with trailing NULs trimmed, ofRevision as one character, name, option flags, extra;
            // the numbers are converted from network order first. On any exception it returns
            // false, and hdrStr holds whatever was appended. Fields are joined with commas and
            // EeHeader(string) splits on every comma, so a text field containing a comma does not
            // parse back.
            StringBuilder headerBuffer = new StringBuilder();
            bool rtrn = true;
            try {
                headerBuffer.Append( ExtractBaseHdwId( (ushort)System.Net.IPAddress.NetworkToHostOrder( (short) hdr.hardware_Id ) ).ToString() );
                headerBuffer.Append(",");
                headerBuffer.Append( ExtractBdRevision( (ushort)System.Net.IPAddress.NetworkToHostOrder( (short) hdr.hardware_Id ) ).ToString() );
                headerBuffer.Append(",");
                headerBuffer.Append( hdr.partNumber );
                headerBuffer.Append(",");
                headerBuffer.Append( hdr.serialNumber );
                headerBuffer.Append(",");
                headerBuffer.Append( Encoding.ASCII.GetString( hdr.pciMatlHwRev ).TrimEnd( new char[] { '\0' } ) );
                headerBuffer.Append(",");
                headerBuffer.Append( Encoding.ASCII.GetString( new byte[] { hdr.ofRevision } ) );
                headerBuffer.Append(",");
                headerBuffer.Append( hdr.name );
                headerBuffer.Append(",");
                headerBuffer.Append( ( (ushort)System.Net.IPAddress.NetworkToHostOrder( (short) hdr.optionFlags ) ).ToString() );
                headerBuffer.Append(",");
                headerBuffer.Append( ( (ushort)System.Net.IPAddress.NetworkToHostOrder( (short) hdr.extra ) ).ToString() );				
            } catch {
                rtrn = false;			// assume serialization failure
            }
            hdrStr = headerBuffer.ToString();
            return rtrn;
        }

        public static bool StringToHeader( string hdrStr, out EeHeader hdr ) {
            bool rtrn = true;
            try {
                // EeHeader(string) throws on a wrong field count, an empty revision field or a bad
                // number; every case is caught here and becomes false with hdr null.
                hdr = new EeHeader( hdrStr );
            } catch {
                rtrn = false;			// assume serialization failure
                hdr = null;
            }
            return rtrn;
        }

        /// <summary>
        /// Example: the id word 291 (0x0123) gives 291 &gt;&gt; 5 = 9 here and 291 &amp; 31 = 3
        /// from ExtractBdRevision.
        /// </summary>
        public static short ExtractBaseHdwId( ushort idVal ) {
            return (short)( idVal >> HARDWARE_ID_SHIFT ); 
        }
        
        public static short ExtractBdRevision( ushort idVal ) {
            return (short)( idVal & BD_REVISION_MASK );			// Get back the 5 LSB's 
        }

        /// <summary>
        /// Keeps the revision bits of trgt and puts idVal above them, dropping any bits of idVal
        /// beyond the 11 that fit: trgt 3 and idVal 9 give 9 &lt;&lt; 5 | 3 = 291.
        /// </summary>
        public static void EncodeBaseHdwId( ushort idVal, ref ushort trgt ) {
            trgt = (ushort)( trgt & BD_REVISION_MASK );			// Get back the 5 LSB's 
            trgt = (ushort)( trgt | (ushort)( idVal << HARDWARE_ID_SHIFT ) );
        }

        /// <summary>
        /// Replaces only the low five bits with idVal &amp; 31, so a revision of 33 is stored as 1.
        /// </summary>
        public static void EncodeBdRevision( ushort idVal, ref ushort trgt ) {
            trgt = (ushort)( trgt & HARDWARE_ID_MASK );			// Keep the 11 MSB's
            trgt = (ushort)( trgt | ( idVal & BD_REVISION_MASK ) );
        }

        /// <summary>
        /// Goes through the cached string and parses it back, so it fails whenever ReadHeader
        /// fails; hwId is -1 on failure.
        /// </summary>
        public bool HeaderBaseHdwId( out int hwId ) {
            string rawHeaderStr;
            EeHeader eeHdr;
            if ( ReadHeader( out rawHeaderStr ) ) {
                if ( StringToHeader( rawHeaderStr, out eeHdr ) ) {
                    hwId = ExtractBaseHdwId( (ushort)System.Net.IPAddress.NetworkToHostOrder( (short) eeHdr.hardware_Id ) );
                    return true;
                }
            }
            hwId = -1;
            return false;
        }

        public bool HeaderBdRevision( out int bdRev ) {
            string rawHeaderStr;
            EeHeader eeHdr;
            if ( ReadHeader( out rawHeaderStr ) ) {
                if ( StringToHeader( rawHeaderStr, out eeHdr ) ) {
                     bdRev = ExtractBdRevision( (ushort)System.Net.IPAddress.NetworkToHostOrder( (short) eeHdr.hardware_Id ) );
                    return true;
                }
            }
            bdRev = -1;
            return false;
        }

        /// <summary>
        /// Reads the hardware at most once while m_HeaderRead is set. A header is valid only if
        /// hardware_Id is nonzero and the stored checksum, converted from network order, equals the
        /// computed one; only then is the string form cached. An exception returns false without
        /// setting m_HeaderRead, so the next call tries the hardware again.
        /// </summary>
        public bool ReadHeader( out string headerInfo ) {
            headerInfo = "";			// Preload with empty
            if ( !m_HeaderRead ) {			// if already read, simply return cached value
                // Cleared before the attempt so that a failure partway through leaves the header
                // reported as invalid.
                m_HeaderValid = false;
                try {
                    EeHeader hdr;
                    byte[] headerBuffer = new byte[EeHeader.HEADER_SIZE];
                    // latch knows about the serialAddress PSI- pass through in this manner for now
                    m_Latch.Get( EeHeader.HEADER_SIZE, headerBuffer, 0 );
                    hdr = new EeHeader( headerBuffer );
                    if ( hdr.hardware_Id != 0 ) {	// assume not programmed
                        if ( ComputeChecksum( hdr ) == System.Net.IPAddress.NetworkToHostOrder( hdr.checksum ) ) {
                            if ( HeaderToString( hdr, out m_EeHeaderData ) ) {
                                m_HeaderValid = true;
                            }
                        }
                    }
                } catch {
                    return false;
                }
                // Also reached for an unprogrammed or corrupt header, which is therefore not read
                // again until WriteHeader clears the flag.
                m_HeaderRead = true;
            }
            if ( m_HeaderValid ) {
                headerInfo = m_EeHeaderData;
            } else {
                headerInfo = "";
            }
            return m_HeaderValid;
        }

        /// <summary>
        /// Reads the current header first, which keeps a copy for recovery and fills the cache. A
        /// string that does not parse returns false before anything is written. After Set succeeds,
        /// the header is read back into the same EeHeader. It is accepted only if the stored
        /// checksum still equals the one computed from the string and the bytes read back recompute
        /// to that value.
        /// </summary>
        public bool WriteHeader( string str ) {
            EeHeader hdr;
            string backupHdr;
            bool hadBackupHdr = ReadHeader( out backupHdr );
            if ( !StringToHeader( str, out hdr ) ) {
                return false;
            }
            // Checksum computed by EeHeader(string), converted to host order for the comparison
            // after the read-back.
            short checksum = System.Net.IPAddress.NetworkToHostOrder( hdr.checksum );
            try {
                m_Latch.Set( EeHeader.HEADER_SIZE, hdr.ByteBuffer, 0 );
            } catch {
                Agilent.Physics.Logging.PhysicsTrace.Trace( TraceEventType.Critical, "writeHeader() set failure" );
                // Try to recover - set the old value
                if ( hadBackupHdr && StringToHeader( backupHdr, out hdr ) ) {
                    try {
                        m_Latch.Set( EeHeader.HEADER_SIZE, hdr.ByteBuffer, 0 );
                    } catch {
                        Agilent.Physics.Logging.PhysicsTrace.Trace( TraceEventType.Critical, "writeHeader() backup set failure" );
                    }
                }
                m_HeaderRead = false;           // update the header next time
                return false;
            }
            try {
                // The read-back overwrites hdr's buffer with what the hardware now holds.
                m_Latch.Get( EeHeader.HEADER_SIZE, hdr.ByteBuffer, 0 );
            } catch {
                Agilent.Physics.Logging.PhysicsTrace.Trace( TraceEventType.Critical, "writeHeader() Get failure" );
                m_HeaderRead = false;           // update the header next time
                return false;
            }
            // On success the cached string is replaced here, so a later ReadHeader returns the new
            // header even though m_HeaderRead keeps its earlier value.
            m_HeaderValid = ( ( System.Net.IPAddress.NetworkToHostOrder( hdr.checksum ) == checksum ) && 
                              ( hdr.ComputeCheckSum() == checksum ) && 
                              HeaderToString( hdr, out m_EeHeaderData ) );
            if ( !m_HeaderValid ) {
                Agilent.Physics.Logging.PhysicsTrace.Trace( TraceEventType.Critical, "writeHeader() data error" );
                m_HeaderRead = false;           // update the header next time
            }
            return m_HeaderValid;
        }

        private short ComputeChecksum( EeHeader hdr ) {
            return hdr.ComputeCheckSum();
        }

        /// <summary>
        /// A 64-byte header image. Offsets: hardware id 0, part number 2 (12 bytes), serial number
        /// 14 (12), hardware revision 26 (5), ofRevision 31, name 32 (26), option flags 58, extra
        /// 60, checksum 62. The 16-bit properties use BitConverter's machine byte order on the raw
        /// bytes, and callers store and read network-order values through them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class EeHeader {
            private const int HARDWARE_ID_OFFSET = 0;
            private const int PART_NUMBER_OFFSET = 2;
            private const int SERIAL_NUMBER_OFFSET = HARDWARE_ID_OFFSET + 2+ PART_NUMBER_LEN;
            private const int PIC_MATL_HW_REV_OFFSET = SERIAL_NUMBER_OFFSET + SERIAL_NUMBER_LEN;
            private const int OF_REVISION_OFFSET = PIC_MATL_HW_REV_OFFSET + PIC_MATL_HW_REV_LENGTH;
            private const int NAME_OFFSET = OF_REVISION_OFFSET + 1;
            private const int OPTION_FLAGS_OFFSET = NAME_OFFSET + NAME_LEN;
            private const int EXTRA_OFFSET = OPTION_FLAGS_OFFSET + 2;
            private const int CHECKSUM_OFFSET = EXTRA_OFFSET + 2;
            public const int HEADER_SIZE = CHECKSUM_OFFSET + 2;	// Covers a 32-word memory

            [MarshalAs( UnmanagedType.ByValArray, SizeConst = HEADER_SIZE )]
            private byte[] m_Buffer;

            public EeHeader() {
                m_Buffer = new byte[HEADER_SIZE];
            }

            /// <summary>
            /// Shorter input is zero-padded to HEADER_SIZE, equal-length input is cloned so the
            /// header does not share the caller's array, and longer input throws.
            /// </summary>
            public EeHeader( byte[] bufferIn ) {
                if ( bufferIn.Length > HEADER_SIZE ) {
                    throw new ArgumentOutOfRangeException( "EeHeader buffer must be less than or equal to size of header" );
                }
                if ( bufferIn.Length < HEADER_SIZE ) {
                    m_Buffer = new byte[HEADER_SIZE];
                    Buffer.BlockCopy( bufferIn, 0, m_Buffer, 0, bufferIn.Length );
                } else {
                    m_Buffer = (byte[])bufferIn.Clone();
                }
            }

            /// <summary>
            /// Parses the nine-field text produced by HeaderToString. A wrong field count or
            /// too-short field is reported and rethrown, like parse errors of other types, so no
            /// header is made from it.
            /// </summary>
            public EeHeader( string headerString ) {
                m_Buffer = new byte[HEADER_SIZE];
                ushort hdwIdString;
                string[] headerStringSplit;

                headerStringSplit = headerString.Split( new char[] { ',' } );
                try {
                    if ( headerStringSplit.Length != STRING_FIELDS ) {
                        throw new IndexOutOfRangeException();
                    }
                    // hardware
                    hdwIdString = (ushort)( Int32.Parse( headerStringSplit[0] ) << HARDWARE_ID_SHIFT ); 
                    // Field 0 shifted left by 5 forms the id bits and field 1 masked to 5 bits
                    // forms the revision, so "9" and "3" give 291; the word is stored in network
                    // order.
                    hdwIdString |= (ushort)( Int32.Parse( headerStringSplit[1]) & BD_REVISION_MASK );
                    hardware_Id = (ushort)System.Net.IPAddress.HostToNetworkOrder( (short)hdwIdString );

                    partNumber = headerStringSplit[2];
                    serialNumber = headerStringSplit[3];
                    pciMatlHwRev = Encoding.ASCII.GetBytes( headerStringSplit[4] );;
                    // Keeps only the first character of field 5; an empty field throws
                    // IndexOutOfRangeException, which is reported and rethrown below.
                    ofRevision = (byte)headerStringSplit[5][0];
                    name = headerStringSplit[6];
                    optionFlags = (ushort)System.Net.IPAddress.HostToNetworkOrder( (short)UInt16.Parse( headerStringSplit[7]) );
                    extra = (ushort)System.Net.IPAddress.HostToNetworkOrder( (short)UInt16.Parse( headerStringSplit[8]) );
                } catch ( IndexOutOfRangeException ) {
                    HardwareManager.ReportError( "EeHeader from string: Format Error" );
                    throw;
                }

                // Computed last, after every field is in the buffer, and stored in network order.
                checksum = System.Net.IPAddress.HostToNetworkOrder( ComputeCheckSum() );
            }

            public byte[] ByteBuffer {
                get {
                    return m_Buffer;
                }
            }

            public ushort hardware_Id {
                get {
                    return BitConverter.ToUInt16( m_Buffer, HARDWARE_ID_OFFSET );
                }
                set {
                    byte[] temp = BitConverter.GetBytes( value );
                    Array.Copy( temp, 0, m_Buffer, HARDWARE_ID_OFFSET, temp.Length );
                }
            }

            public string partNumber {
                get {
                    return Encoding.ASCII.GetString( m_Buffer, PART_NUMBER_OFFSET, PART_NUMBER_LEN ).TrimEnd( new char[] { '\0' } );
                }
                // Copies at most 12 characters; bytes after a shorter value keep their old
                // contents, which are NUL in a fresh header.
                set {
                    int copyLength = PART_NUMBER_LEN;
                    if ( copyLength > value.Length ) {
                        copyLength = value.Length;
                    }
                    Encoding.ASCII.GetBytes( value, 0, copyLength, m_Buffer, PART_NUMBER_OFFSET );
                }
            }

            public string serialNumber {
                get {
                    return Encoding.ASCII.GetString( m_Buffer, SERIAL_NUMBER_OFFSET, SERIAL_NUMBER_LEN ).TrimEnd( new char[] { '\0' } );
                }
                set {
                    int copyLength = SERIAL_NUMBER_LEN;
                    if ( copyLength > value.Length ) {
                        copyLength = value.Length;
                    }
                    Encoding.ASCII.GetBytes( value, 0, copyLength, m_Buffer, SERIAL_NUMBER_OFFSET );
                }
            }

            /// <summary>
            /// Returns the raw 12 bytes including any NUL padding, unlike serialNumber, which trims
            /// it.
            /// </summary>
            public byte[] GetSerialNumber() {
                byte[] sNum = new byte[SERIAL_NUMBER_LEN];
                Buffer.BlockCopy( m_Buffer, SERIAL_NUMBER_OFFSET, sNum, 0, SERIAL_NUMBER_LEN );
                return ( sNum );
            }

            public byte[] pciMatlHwRev {
                get {
                    byte[] rtrnBuffer = new byte[PIC_MATL_HW_REV_LENGTH];
                    Buffer.BlockCopy( m_Buffer, PIC_MATL_HW_REV_OFFSET, rtrnBuffer, 0, PIC_MATL_HW_REV_LENGTH );
                    return rtrnBuffer;
                }
                // Copies at most 5 bytes; a shorter array leaves the remaining bytes unchanged.
                set {
                    int copyLength = PIC_MATL_HW_REV_LENGTH;
                    if ( value.Length < copyLength ) {
                        copyLength = value.Length;
                    }
                    Buffer.BlockCopy( value, 0, m_Buffer, PIC_MATL_HW_REV_OFFSET, copyLength );
                }
            }

            public byte ofRevision {
                get {
                    return m_Buffer[OF_REVISION_OFFSET];
                }
                set {
                    m_Buffer[OF_REVISION_OFFSET] = value;
                }
            }

            public string name {
                get {
                    // Trims NULs from both ends, while the other text fields trim only the end.
                    return Encoding.ASCII.GetString( m_Buffer, NAME_OFFSET, NAME_LEN ).Trim( new char[] { '\0' } );
                }
                set {
                    int copyLength = NAME_LEN;
                    if ( copyLength > value.Length ) {
                        copyLength = value.Length;
                    }
                    Encoding.ASCII.GetBytes( value, 0, copyLength, m_Buffer, NAME_OFFSET );
                }
            }

            public ushort optionFlags{
                get {
                    return BitConverter.ToUInt16( m_Buffer, OPTION_FLAGS_OFFSET );
                }
                set {
                    byte[] temp = BitConverter.GetBytes( value );
                    Array.Copy( temp, 0, m_Buffer, OPTION_FLAGS_OFFSET, temp.Length );
                }
            }

            public ushort extra {
                get {
                    return BitConverter.ToUInt16( m_Buffer, EXTRA_OFFSET );
                }
                set {
                    byte[] temp = BitConverter.GetBytes( value);
                    Array.Copy( temp, 0, m_Buffer, EXTRA_OFFSET, temp.Length );
                }
            }

            public short checksum {
                get {
                    return BitConverter.ToInt16( m_Buffer, CHECKSUM_OFFSET );
                }
                set {
                    byte[] temp = BitConverter.GetBytes(value);
                    Array.Copy( temp, 0, m_Buffer, CHECKSUM_OFFSET, temp.Length );
                }
            }

            /// <summary>
            /// Adds the 31 words before the checksum, each read big-endian, as 16-bit values and
            /// returns the negation, so those words plus the checksum add up to zero in 16 bits.
            /// Example: words summing to 0x0100 give a checksum of -0x0100, stored as 0xFF00.
            /// </summary>
            public short ComputeCheckSum() {
                short sum = 0;
                for ( int i = 0; i < (CHECKSUM_OFFSET) / 2; i++ ) {
                    sum += System.Net.IPAddress.NetworkToHostOrder( BitConverter.ToInt16( m_Buffer, i * 2 ) );
                }
                return (short)-sum;
            }
        }
    }
}
