/*
 * Bit-bangs an I2C master over a serial device. I2CbusMaster builds start, stop, acknowledge and
 * byte transfers from single-line SCL/SDA changes. I2CbusMasterILB turns each change into a
 * buffered register write followed by hold-time delay entries, and reads the lines back from
 * another register. SendStart must open a transfer before SendByte, GetByte or the acknowledge
 * calls, and SendStop closes it. I2CbusMasterILB allocates its buffer on the first line access and
 * can report SCL from its record of the last written level.
 */
using System.Threading;
using HwMgr.Devices;
using HwMgr.Addresses.Serial;

namespace HwMgr.Addresses.I2C
{
	public class I2CbusMasterILB : I2CbusMaster
	{
		public I2CbusMasterILB( SerialDevice devIn , ushort writeAddressIn , ushort readAddressIn ,
		                        double dataHoldTime , bool shadowSclIn , uint setSpeed , uint IlbSpeed ,
		                        EventWaitHandle abortHandle )
		{
			m_Dev               = devIn;
			m_ReadAddress       = readAddressIn;
			m_WriteAddress      = writeAddressIn;
			m_ShadowScl         = shadowSclIn;

			// The hold count is split into 16-bit halves: hi is the number of 0xFFFF pause
			// entries, and a non-zero lo adds one more. For example, 0x20010 gives hi 2, lo 0x10
			// and m_NumPacks 3+2+1 = 6.
			uint nDelayCount = Serial.SerialAddress.SBusDelayCount( dataHoldTime , setSpeed );
			m_HoldTimeHiByte = (ushort)( nDelayCount >> 16 );
			m_HoldTimeLoByte = (ushort)nDelayCount;

			m_NumPacks = NumIoWords + m_HoldTimeHiByte;
			if ( 0 != m_HoldTimeLoByte )
				m_NumPacks++;

			// Buffers run at IlbSpeed, while the hold count above comes from setSpeed.
			m_Speed      = IlbSpeed;

			m_SerialAddress = new Serial.CtrlSerialAddess( devIn , abortHandle );
			m_SerialAddress.Access  = AccessType.ReadWrite;
			m_SerialAddress.Control = m_ReadAddress;
		}

		public Serial.SerialAddress Address
		{
			get { return m_SerialAddress; }
		}

		public override int Ctrl( int function , ref object data )
		{
			return m_SerialAddress.Ctrl( function , ref data );
		}

		public override void SetupI2Cbus()
		{
			ShutdownI2Cbus();
			m_BufPtr = new Serial.SpieDataBuffer<WordPack>( m_NumPacks );
			m_RtrnBuf = new ushort[ m_NumPacks ];

			m_BufPtr.head.packetSize = WordPack.Size;
			m_BufPtr.head.useDTL     = false;
			m_BufPtr.head.useDSCKL   = false;
			m_BufPtr.head.baudRate   = m_Speed;
			m_SCLshadow              = SCL;
		}

		public override void ShutdownI2Cbus()
		{
			m_BufPtr    = null;
			m_RtrnBuf   = null;
		}

		public override void SetSclSda( ushort sclSda )
		{
			if ( null == m_BufPtr )
				SetupI2Cbus();

			// Entries 0 to 2 carry the device address, m_WriteAddress and the new levels, and the
			// delay entries from index 3 hold the lines for the hold time.
			m_BufPtr.data[0].cmdVal  = 0x80E;
			m_BufPtr.data[0].dataVal = (ulong)m_Dev.DeviceAddress;

			m_BufPtr.data[1].cmdVal  = 0x80D;
			m_BufPtr.data[1].dataVal = m_WriteAddress; //! output scl sda written to dummy id ctrl register

			m_BufPtr.data[2].cmdVal  = 0x21B;
			m_BufPtr.data[2].dataVal = sclSda;

			int idx = SclSdaOutputBits;
			for ( int i = 0 ; i < m_HoldTimeHiByte ; ++i )
			{
				++idx;
				m_BufPtr.data[idx].cmdVal  = 0x104F;
				m_BufPtr.data[idx].dataVal = 0xFFFF;
			}

			if ( 0 != m_HoldTimeLoByte )
			{
				++idx;
				m_BufPtr.data[idx].cmdVal  = 0x104F;
				m_BufPtr.data[idx].dataVal = m_HoldTimeLoByte;
			}

			m_BufPtr.head.packetCount = m_NumPacks;

			try
			{
				m_Dev.SerialBufferManager.WriteNoWait( m_BufPtr , m_BufPtr.Size );
			}
			catch ( System.Exception e )
			{
				Serial.SerialAddressBufferMgr.TimeStampRuntimeError( "I2CBusMasterILB.setSclSda, " + e.Message );
			}

			// Records the written SCL bit even if the write failed; GetSclSda reports it when
			// m_ShadowScl is set.
			m_SCLshadow = (ushort)( sclSda & SCL );
		}

		public override ushort GetSclSda()
		{
			if ( null == m_BufPtr )
				SetupI2Cbus();

			m_BufPtr.data[0].cmdVal  = 0x80E;
			m_BufPtr.data[0].dataVal = (ulong)m_Dev.DeviceAddress;

			m_BufPtr.data[1].cmdVal  = 0x80D;
			m_BufPtr.data[1].dataVal = m_ReadAddress; //! input scl sda register address

			m_BufPtr.data[2].cmdVal  = 0x81B;
			m_BufPtr.data[2].dataVal = 0;

			// Entries past index 2 are not rewritten, so they keep whatever SetSclSda last put
			// there.
			m_BufPtr.head.packetCount = m_NumPacks;
			try
			{
				m_Dev.SerialBufferManager.ReadWait( m_BufPtr , m_BufPtr.Size , m_RtrnBuf ,
				                                    (uint)( m_RtrnBuf.Length * 2 ) ,
				                                    null , -1 );
			}
			catch ( System.Exception e )
			{
				Serial.SerialAddressBufferMgr.TimeStampRuntimeError( "I2CBusMasterILB.getSclSda, " + e.Message );
			}

			// 0x0D clears the read SCL bit (0x02) and the last written SCL level replaces it:
			// reading 0x03 after driving SCL low gives 0x01.
			ushort ret = m_RtrnBuf[ ReadRtrnByte ];
			if ( m_ShadowScl )
			{
					ret &= 0x0D;
					ret |=  ( m_SCLshadow );
			}

			return ret;
		}

		protected override void EmbedDelay( double seconds )
		{
			uint delayCount = Serial.SerialAddress.SBusDelayCount( seconds , m_Speed );
			// A zero count is raised to one, so a delay is always issued.
			if ( 0 == delayCount )
				delayCount = 1;
			m_Dev.DoSbusDelay( delayCount , m_Speed );
		}

		const int SclSdaOutputBits = 2;
		const int ReadRtrnByte     = 2;
		const int NumIoWords       = 3;
		const int SclSdqInputBits  = 8;

		SerialDevice                    m_Dev;
		Serial.SpieDataBuffer<WordPack>         m_BufPtr;
		Serial.SerialAddress                    m_SerialAddress;
		ushort[]                        m_RtrnBuf;

		int     m_NumPacks;
		ushort  m_HoldTimeHiByte;
		ushort  m_HoldTimeLoByte;
		uint    m_Speed;
		ushort  m_WriteAddress;
		ushort  m_ReadAddress;
		bool    m_ShadowScl;
		ushort  m_SCLshadow;

	}
	public abstract class I2CbusMaster
	{
		public abstract int Ctrl(int function, ref object data);
		public abstract ushort GetSclSda();
		public abstract void SetSclSda(ushort sclSda);
		protected abstract void EmbedDelay(double seconds);

		public I2CbusMaster()
		{
			m_SetShadow    = (SDA | SCL);
			m_SetupNeeded  = true;
			m_BusFree      = true;
		}

		public static byte SlaveAddress(int addr)
		{
			// Puts a 7-bit address above the read/write bit: 0x50 becomes 0xA0, ready to OR with
			// ReadCommand or WriteCommand.
			return (byte) (addr << 1);
		}

		public virtual void SetupI2Cbus() {}
		public virtual void ShutdownI2Cbus() {}

		public void SendStart()
		{
			// On the first start, or after a missing ACK, the shadow is reloaded from the real
			// lines and both lines are driven high.
			if ( m_SetupNeeded )
			{
				m_SetShadow    = GetSclSda();
				SclHi();
				SclHi();
				SdaHi();
				SdaHi();
				m_SetupNeeded  = false;
			}
			else if ( ! m_BusFree )
			{
				// Repeated start without a stop: SDA is raised while SCL is low, so it can fall
				// again with SCL high.
				SclLo();
				SdaHi();
			}

			SclHi();
			SclHi();
			// SDA falling while SCL is high is the I2C start condition.
			SdaLo();
			SdaLo();
			m_BusFree      = false;
		}
		public void SendStop()
		{
			// Does nothing when no transfer is open; otherwise SDA rises with SCL high, which is
			// the stop condition.
			if ( ! m_BusFree )
			{
				SclLo();
				SdaLo();

				SclHi();
				SclHi();
				SdaHi();
				SdaHi();
				m_BusFree = true;
			}
		}

		public void ReceiveAck()
		{
			if ( false == GetAck() )
				throw new HardwareManagerException( "I2CbusMaster: No ACK" );
		}

		public bool GetAck()
		{
			bool ret = false;
			SclLo();
			// Releases SDA so the slave can pull it low. Low means ACK; high forces the full setup
			// on the next SendStart.
			SdaHi();
			SclHi();
			if ( 0 == ( SDA & GetSclSda() ) )
				ret = true;
			else
				m_SetupNeeded = true;

			SclHi();
			return ret;
		}

		public void SendAck()
		{
			SclLo();
			SdaLo();
			SclHi();
			SclHi();
		}

		public void NullAck()
		{
			SclLo();
			SdaHi();
			SclHi();
			SclHi();
		}

		public void Pause(double seconds)
		{
			if ( 0 < seconds )
				EmbedDelay( seconds );
		}

		public void SendByte(byte data)
		{
			for (int i = 7 ; 0 <= i ; --i)
			{
				SclLo();
				// Bits go out most significant first, and SDA changes only while SCL is low.
				if ( 0 != ( data & (1 << i) ) ) {
					SdaHi();
				}
				else {
					SdaLo();
				}
				SclHi();
				SclHi();
			}
		}

		public byte GetByte()
		{
			byte retByte = 0;
			for (int i = 7 ; 0 <= i ; --i)
			{
				SclLo();
				// SDA is released before each clock and sampled while SCL is high.
				SdaHi();
				SclHi();
				if ( 0 != ( SDA & GetSclSda() ) )
					retByte |= (byte) (1 << i);
				SclHi();
			}
			return retByte;
		}

		void SdaHi()
		{
			m_SetShadow |= SDA;
			SetSclSda( m_SetShadow );
		}

		void SdaLo()
		{
			m_SetShadow &= unchecked( (ushort)~SDA );
			SetSclSda( m_SetShadow );
		}

		void SclHi()
		{
			m_SetShadow |= SCL;
			SetSclSda( m_SetShadow );
		}

		void SclLo()
		{
			m_SetShadow &= unchecked( (ushort)~SCL );
			SetSclSda( m_SetShadow );
		}


		public const byte  ReadCommand = 1;
		public const byte  WriteCommand = 0;
		protected const ushort SDA = 0x1;
		protected const ushort SCL = 0x2;

		/// <summary>
		/// Last levels driven on both lines; each single-line helper changes one bit and writes
		/// both.
		/// </summary>
		ushort m_SetShadow;
		bool   m_SetupNeeded;
		bool   m_BusFree  ;
	}
}
