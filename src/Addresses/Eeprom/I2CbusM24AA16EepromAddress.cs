/*
 * Reads and writes a 2048-byte I2C EEPROM through an I2CbusMaster that Init chooses by device
 * type: I2CbusMasterILB for a SerialDevice, using WriteAddress and ReadAddress, or I2CbusMasterPCI
 * for a PciDevice, using WriteOffset and ReadOffset. Both are timed from BusFrequency. Every
 * transfer sends a select byte built from AddressByteMask, the three address bits above the low
 * byte and a read/write bit, followed by the low address byte. read does one sequential read.
 * write splits the data at 16-byte page boundaries and polls for an acknowledge after each page.
 * On any bus exception the bus is stopped and shut down, and the exception is rethrown.
 */
namespace HwMgr.Addresses.Eeprom {
    using System;
    using System.Threading;
    using HwMgr.Addresses.I2C;
    using HwMgr.Addresses.Pci;
    using HwMgr.Devices;

    [XmlType( "M24AA16Eeprom" )]
    [SimulationType( typeof( M24AA16VirtualEepromAddress ) )]
    internal class I2CbusM24AA16EepromAddress : EepromAddress {
        private HardwareDevice m_Device;
        private const int HighAddressMask = 0x07;
        private const int WritePageByteLen = 16;
        private const int AddressByteMask = 0xA0;
        /// <summary>
        /// 2048 bytes, so MaxAddress is 2047 and offsets use 11 bits: 3 go into the select byte and
        /// 8 into the address byte.
        /// </summary>
        private const int MaxNumBytes = 0x0800;

        private PciOffset m_WriteOffset;
        private PciOffset m_ReadOffset;
        private int m_WriteAddress;
        private int m_ReadAddress;
        private int m_BusFrequency = 400000;

        private I2CbusMaster m_I2Cbus;

        public I2CbusM24AA16EepromAddress( HardwareDevice devIn, EventWaitHandle abortHandle )
            : base( devIn, abortHandle ) {
            m_Device = devIn;
        }

        /// <summary>
        /// Used only by the PCI bus master, as are ReadOffset and the Size passed in Init.
        /// </summary>
        [XmlProperty( "writeoffset" )]
        public PciOffset WriteOffset {
            get {
                return m_WriteOffset;
            }
            set {
                m_WriteOffset = value;
            }
        }

        [XmlProperty( "readoffset" )]
        public PciOffset ReadOffset {
            get {
                return m_ReadOffset;
            }
            set {
                m_ReadOffset = value;
            }
        }

        /// <summary>
        /// Used only by the serial bus master, together with ReadAddress.
        /// </summary>
        [XmlProperty( "writeaddress" )]
        public int WriteAddress {
            get {
                return m_WriteAddress;
            }
            set {
                m_WriteAddress = value;
            }
        }

        [XmlProperty( "readaddress" )]
        public int ReadAddress {
            get {
                return m_ReadAddress;
            }
            set {
                m_ReadAddress = value;
            }
        }

        [XmlProperty( "busfreq" )]
        public int BusFrequency {
            get {
                return m_BusFrequency;
            }
            set {
                m_BusFrequency = value;
            }
        }

        // Redefintions of virtuals for eeprom-Address
        public override int MaxAddress {
            get {
                return MaxNumBytes - 1;
            }
        }

        public override void Init() {
            base.Init();

            // Init must run before read or write; for any other device type m_I2Cbus stays null.
            // The timing argument is a quarter period: 1 / (4 * 400000) = 625 ns at the default
            // frequency.
            if ( m_Device is SerialDevice ) {
                m_I2Cbus = new I2CbusMasterILB( m_SerialDevice, (ushort)m_WriteAddress, (ushort)m_ReadAddress, 1.0 / ( 4.0 * m_BusFrequency ), false, m_SetSpeed, DevSpeed, m_AbortEvent );
            } else if ( m_Device is PciDevice ) {
                m_I2Cbus = new I2CbusMasterPCI( m_Device as PciDevice, (int)m_WriteOffset.Value, (int)m_ReadOffset.Value, 1.0 / ( 4.0 * m_BusFrequency ), true, (int)Size );
            }
        }

        // IEeprom/Address Defs
        public override void read( int byteCount, byte[] trgtPtr, int startOffset ) {
            m_I2Cbus.SetupI2Cbus();
            try {
                m_I2Cbus.SendStart();
                // Sets the address with a write-direction select, then restarts with the read bit
                // set. Offset 0x345 passes 3 to SlaveAddress and sends 0x45 as the address byte.
                m_I2Cbus.SendByte( (byte)( AddressByteMask | I2CbusMaster.SlaveAddress( ( startOffset >> 8 ) & HighAddressMask ) | 0 ) );
                m_I2Cbus.ReceiveAck();
                m_I2Cbus.SendByte( (byte)startOffset );                 // set up the address to read
                m_I2Cbus.ReceiveAck();
                m_I2Cbus.SendStart();
                m_I2Cbus.SendByte( (byte)( AddressByteMask | I2CbusMaster.SlaveAddress( ( startOffset >> 8 ) & HighAddressMask ) | 1 ) );
                m_I2Cbus.ReceiveAck();
                // Every byte but the last is acknowledged, and the last gets NullAck before the
                // stop. byteCount must be at least 1, because the final store indexes byteCount -
                // 1.
                for ( int outputCnt = 0; outputCnt < byteCount - 1; outputCnt++ ) {
                    trgtPtr[outputCnt] = m_I2Cbus.GetByte();
                    m_I2Cbus.SendAck();
                }
                trgtPtr[byteCount - 1] = m_I2Cbus.GetByte();
                m_I2Cbus.NullAck();
                m_I2Cbus.SendStop();
                
            } catch {
                m_I2Cbus.SendStop();
                m_I2Cbus.ShutdownI2Cbus();
                throw;
            }
            m_I2Cbus.ShutdownI2Cbus();
        }

        public override void write( int byteCount, byte[] srcPtr, int startOffset ) {
            // The first chunk only reaches the next 16-byte boundary: offset 28 with 20 bytes
            // gives 4 bytes at 28, then 16 at 32.
            int i = WritePageByteLen - startOffset % WritePageByteLen;
            int srcIndex = 0;
            m_I2Cbus.SetupI2Cbus();
            try {
                while ( byteCount > 0 ) {
                    if ( i > byteCount ) {
                        // Last block
                        i = byteCount;
                    }
                    doWrite( new ArraySegment<byte>( srcPtr, srcIndex, i ), (ushort)startOffset );
                    
                    srcIndex = srcIndex + i;
                    startOffset = ( startOffset + i );
                    byteCount -= i;
                    i = WritePageByteLen;
                    // Waits for the device to acknowledge again before the next chunk; the address
                    // supplies only the select byte's high bits.
                    pollForAck( (ushort)startOffset );
                }
            } catch( Exception ) {
                m_I2Cbus.SendStop();
                m_I2Cbus.ShutdownI2Cbus();
                throw;
            }
            m_I2Cbus.ShutdownI2Cbus();
        }

        /// <summary>
        /// Sends one chunk that stays within a 16-byte page: select, address byte, each data byte
        /// with an acknowledge check, then stop.
        /// </summary>
        private void doWrite( ArraySegment<byte> srcPtr, ushort startAddress ) {
            m_I2Cbus.SendStart();
            m_I2Cbus.SendByte( (byte)( AddressByteMask |
                I2CbusMaster.SlaveAddress(
                    (ushort)( ( startAddress >> 8 ) & HighAddressMask ) )
                | 0 ) );
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte( (byte)startAddress );               // set up the address to write
            m_I2Cbus.ReceiveAck();
            int j = 0;
            for ( int i = 0; i < srcPtr.Count; i++ ) {
                m_I2Cbus.SendByte( srcPtr.Array[j++ + srcPtr.Offset ] );
                m_I2Cbus.ReceiveAck();
            }
            m_I2Cbus.SendStop();
        }

        /// <summary>
        /// Repeats start plus select until ReceiveAck does not throw. The attempt that first sees
        /// the one-second DelayTimer done still loops, and the next failure ends the loop without
        /// throwing.
        /// </summary>
        private void pollForAck( ushort startAddress ) {
            bool getAckFail;
            bool delayDone = false;
            const double timeOut = 1.0;
            Agilent.Physics.Timing.DelayTimer dt = new Agilent.Physics.Timing.DelayTimer( timeOut );

            do{	// until ack is received
                getAckFail = false;
                try {
                    m_I2Cbus.SendStart();
                    m_I2Cbus.SendByte( (byte)( AddressByteMask | 
                        I2CbusMaster.SlaveAddress( (ushort)( ( startAddress >> 8 ) & HighAddressMask ) )
                        | 0 ) );
                    m_I2Cbus.ReceiveAck();
                }catch {
                    if(!delayDone) {
                        getAckFail = true;
                    }
                    if(dt.DelayDone()) {
                        delayDone = true;
                    }
                }
            }while( getAckFail );
        }
    }
}
