using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HwMgr.Devices;
using System.ComponentModel;
using System.Runtime.InteropServices;
using HwMgr.TypeConverters;

namespace HwMgr.Addresses.Serial
{
	/*
	 * 
	 * NULL assembly address is 0x00 and is used to control power to the customer side of the ILB board.
	 * It's width is only 8 bits.
	 **/

	[SimulationType(typeof(RamAddress))]
	public abstract class SerialAddress : Address
	{
		[TypeConverter(typeof(DataOrderTypeConverter))]
		public enum DataOrder { MsbFirst, LsbFirst };

		#region Public Members

		//Constants
		public const uint NumSubAdrs = 8;
		public const byte HdwrIdInRegister = 0;
		public const byte HdwrIdNotFound = 15;
		public const int NULL_ASSEMBLY = 0;
		public const int BOARD_ADDRESS_HEADER_LENGTH = 1;
		public const int DEVICE_ADDRESS_HEADER_LENGTH = 2;
		public const int BITS_PER_BYTE = 8;
		public const int NUM_BITS_SHIFT = 8;
		public const int ASSEMBLY_ADDRESS_BITS = 8;
		public const int DEVICE_ADDRESS_BITS = 8;
		public const int CSS_ILB_PCI_DEVICE_ID = 0xD00;
		public const int WBU_ILB_PCI_DEVICE_ID = 0xD04;
		public const int AGILENT_PCI_VENDOR_ID = 0x15BC;
		public const int PAUSE_DATA_WIDTH = 16;
		public const int SLOT_SHIFT = 3;
		public const int ILB_SLOT_MASK = 0xF8;
		public const int ILB_SUBADDRESS_MASK = 0x07;
		public const int ILB_MAX_PAUSE_COUNT = 65535;//0xFFFF
		protected const int InfiniteWait = -1;
		//End Constants

		public SerialAddress(HardwareDevice devIn, System.Threading.EventWaitHandle abortHandle):base(devIn)
		{
			// Speed is taken from the static baud rate at construction. Later BusBaudRate changes
			// do not reach existing addresses.
			m_Speed = new SerialBusSpeed();
			m_Speed.Value = m_BaudRate;
			m_SetSpeed = 0;

			// For other device types the buffer manager stays null. BufferMgr users then throw
			// NullReferenceException, and DevSBus returns null.
			if (devIn is HwMgr.Devices.SerialDevice)
			{
				m_SerialDevice = devIn as HwMgr.Devices.SerialDevice;
				m_BufferManager = m_SerialDevice.SerialBufferManager;
			}

			m_Order = DefaultOrder;
			m_AbortEvent = abortHandle;
			m_IoCtrl = new SerialAddressBufferMgr.IoCtrlStruct();
			m_ReadEvent = new ManualResetEvent(false);
			// The device is locked while the wait events are added to this address's I/O control.
			lock (devIn)
			{
				m_IoCtrl.Events.Add(m_ReadEvent);
				if (null != m_AbortEvent)
				{
					m_IoCtrl.Events.Add(m_AbortEvent);
				}
			}
		}

		public static uint BusBaudRate
		{
			set
			{
				// Stored only after LimitSerialBusSpeed.
				m_BaudRate = SerialBusSpeed.LimitSerialBusSpeed(value);
			}
			get
			{
				return (m_BaudRate);
			}
		}
		/// <summary>
		/// the DefaultOrder of SerialAddresses is MsbFirst
		/// sub-classes may do otherwise.
		/// </summary>
		/// <value></value>
		public virtual DataOrder DefaultOrder
		{
			get
			{
				return DataOrder.MsbFirst;
			}
		}

		[XmlProperty("speed")]
		public virtual SerialBusSpeed Speed
		{
			get
			{
				return m_Speed;
			}
			set
			{
				m_Speed = value;
				// Records that a speed was set explicitly for this address.
				m_SetSpeed = m_Speed.Value;
			}
		}


		/// <summary>
		/// Allow reading and writing to/from arbitrary size data 
		/// within device (Rainbow, WBU).
		/// 
		/// </summary>
		[XmlProperty("subaddress")]
		public uint SubAddress
		{
			set
			{
				// Only the first value set becomes the base subaddress. Every value, the first and
				// any duplicates included, is appended to the list.
				if (m_ExtraSubAddresses.Count == 0)
				{
					// only allow the FIRST one set to be the base
					m_SubAddress = value;
				}
				// all subaddresses are accessible by subsequent calls to virtual methods
				// derived classes may or may not need this capability.
				m_ExtraSubAddresses.Add(value);
			}
			get
			{
				return (m_SubAddress);
			}
		}
		/// <summary>
		/// some registers have separate read/write addresses
		/// </summary>
		[XmlProperty("writeaddress")]
		public ushort WriteEEPROMAddress
		{
			set
			{
				m_WriteEEPROMAddress = value;
			}
			get
			{
				return (ushort)(m_WriteEEPROMAddress);
			}
		}
		/// <summary>
		/// some registers have separate read/write addresses
		/// </summary>
		[XmlProperty("readaddress")]
		public ushort ReadEEPROMAddress
		{
			set
			{
				m_ReadEEPROMAddress = value;
			}
			get
			{
				return (ushort)(m_ReadEEPROMAddress);
			}
		}

		public UInt16 Control
		{
			set
			{
				// Shares storage with SubAddress, but does not add to m_ExtraSubAddresses.
				m_SubAddress = value;
			}
			get
			{
				return ((UInt16)m_SubAddress);
			}
		}

		[XmlProperty("direction")]
		public virtual DataOrder Order
		{
			get
			{
				return m_Order;
			}
			set
			{
				m_Order = value;
			}
		}

		#endregion Public Members

		#region PUBLIC METHODS
		public static int SerialBusAddress(int slotAdrs, int subAdrs)
		{
			// Slot 5, sub 3 gives 5<<3|3 = 43. subAdrs is not masked, so values above 7 spill into
			// the slot bits.
			return (slotAdrs << SLOT_SHIFT | subAdrs);
		}
		public static int SerialBusSlotAddress(int busAddress)
		{
			// Inverse of SerialBusAddress: 43 gives (43 & 0xF8) >> 3 = 5.
			return ((busAddress & ILB_SLOT_MASK) >> SLOT_SHIFT);
		}
		public static int SerialBusSubAddress(int busAddress)
		{
			return (busAddress & ILB_SUBADDRESS_MASK);
		}
		public static UInt32 SBusDelayCount(double delay, UInt32 baudRate)
		{
			// Rounds to the nearest count: 0.001 s at 3,750,000 gives 3750.5, which becomes 3750.
			return((UInt32) ((double) 0.5 + (delay * baudRate)));
		}

		public override int Ctrl(int function, ref object data)
		{
			// Function 0 returns the control address. Every other function goes to the base class.
			if (function == 0)
			{
				return Control;
			}
			return base.Ctrl(function, ref data);
		}

		#endregion PUBLIC METHODS

		#region PROTECTED MEMBERS
		public UInt32 DevSpeed
		{
			get
			{
				return m_Speed.Value;
			}
		}
		protected SerialBusDevice DevSBus
		{
			get
			{
				if (m_BufferManager != null)
				{
					return m_BufferManager.GetFileDevice();
				}
				return (null);
			}
		}
		protected SerialAddressBufferMgr BufferMgr
		{
			get
			{
				return m_BufferManager;
			}
		}

		protected SerialDevice m_SerialDevice;
		protected static uint m_BaudRate = 3750000;
		protected SerialBusSpeed m_Speed = null;

		/// <summary>
		/// BaudRate required by the serial bus (SBus) for this address
		/// the SerialControlNode is requred to manage any differences
		/// in max bus speed across modules.
		/// </summary>
		protected uint m_SetSpeed;
		protected uint m_SubAddress;
		protected uint m_WriteEEPROMAddress;
		protected uint m_ReadEEPROMAddress;
		private DataOrder m_Order;
		
		protected System.Threading.EventWaitHandle m_AbortEvent;

		/// <summary>
		/// Additional subaddresses are collected at the time an Address (control)
		/// is attached to a Node.
		/// </summary>
		protected System.Collections.Generic.List<uint> m_ExtraSubAddresses = new System.Collections.Generic.List<uint>();
		#endregion PROTECTED MEMBERS

		#region Buffer Management members

		// use buffer driver methods
		private SerialAddressBufferMgr m_BufferManager;
		private SerialAddressBufferMgr.IoCtrlStruct m_IoCtrl;
		protected SerialAddressBufferMgr.IoCtrlStruct BufferIoCtrl
		{
			get
			{
				return m_IoCtrl;
			}
		}
		private System.Threading.ManualResetEvent m_ReadEvent;

		#endregion Buffer Management members

		#region Buffer Management methods
		protected void SetupBlockingIo()
		{
			if (null != m_AbortEvent)
			{
				m_AbortEvent.Reset();
			}
			m_IoCtrl.ClearOverlap();
		}
		protected void SetupHeader<PackType>(SpieDataBuffer<PackType> ioBufr, int numPacks)
			where PackType : struct, IPackInterface
		{
			ioBufr.head.packetCount = numPacks;
			ioBufr.head.packetSize = Marshal.SizeOf(typeof(PackType));
			ioBufr.head.useDTL = false;
			ioBufr.head.useDSCKL = false;
			ioBufr.head.baudRate = DevSpeed;
		}
		protected void SetupAddressAndDirection<PackType>(SpieDataBuffer<PackType> ioBufr, ushort bitsOfData = 0, bool setupOrder = false, bool setContinueMask = false)
			where PackType : struct, IPackInterface
		{
			// Packet 0 selects the assembly by device address, packet 1 the control register, and
			// packet 2 holds the data.
			ioBufr.data[0].cmdVal = (UInt16)PackAction.OPC_ASSY_ADDRS_RD; //Topology - use 0 to free-run SCLK to devices
			ioBufr.data[0].dataVal = (UInt16)(m_SerialDevice.DeviceAddress);			
		
			ioBufr.data[1].cmdVal = (UInt16)PackAction.OPC_CTRL_ADDRS_RD;
			ioBufr.data[1].dataVal = Control;

			// need to transfer data bytes?
			if (0 != bitsOfData)
			{
			    // The continue flag is bit 7 (128) of the data command word.
			    UInt16 continueMask = (ushort)((setContinueMask) ? 128 : 0);
			    ioBufr.data[2].cmdVal=(ushort)((bitsOfData << NUM_BITS_SHIFT) | (ushort)(PackAction.OPC_MEM_WRT) | (continueMask));
			}
			// The LSB-first flag is ORed into packet 2 even when bitsOfData is 0.
			if (setupOrder)
			{
				if (DataOrder.LsbFirst == Order)
				{
					ioBufr.data[2].cmdVal |= (ushort)PackAction.OPC_MEM_WRT_LSP;
				}
			}
		}

		protected void DoSbusDelay(double secDelay, bool unaddressAssy = true)
		{
			UInt32 count;
			UInt16 numPauses;
			UInt16 remCount;
			int numPacks;

			count = SBusDelayCount(secDelay, DevSpeed);
			// A delay that rounds to 0 still sends the smallest pause.
			if (0 == count)
			{
				count = 1; // cannot have a delay of 0
			}
			// The count is split into blocks of 65536 plus the low 16 bits, e.g. 150000 gives 2
			// blocks and a remainder of 18928.
			numPauses = (UInt16) (count >> PAUSE_DATA_WIDTH);
			remCount = (UInt16)count;

			numPacks = numPauses;
			if (0 != remCount)
			{
				numPacks += 1;
			}

			// One extra packet addresses assembly 0, so any assembly left selected by an earlier
			// transfer is deselected first.
			if (unaddressAssy)
			{
				numPacks += 1;
			}

			using (SpieDataBuffer<WordPack> ioBufr = new SpieDataBuffer<WordPack>(numPacks))
			{
				// setup final count here, as numPacks is adjusted based on assy addressing and register addressing.
				// address these sub-assy since these subAddresses may be active from
				// an earlier DoBusWrite.
				SetupHeader(ioBufr, numPacks);
				int p = 0;
				if (unaddressAssy)
				{
					ioBufr.data[p].cmdVal = (UInt16)PackAction.OPC_ASSY_ADDRS_RD;
					ioBufr.data[p].dataVal = 0;
					p += 1;
				}
				for (int i = 0; i < numPauses; i++)
				{
					ioBufr.data[p].cmdVal = (UInt16)PackAction.OPC_PAUSE;
					ioBufr.data[p].dataVal =  ILB_MAX_PAUSE_COUNT;
					p += 1;
				}
				// Pad the pause so that it the delay until the next command can be executed
				if (0 != remCount)
				{
					ioBufr.data[p].cmdVal = (UInt16)PackAction.OPC_PAUSE;
					ioBufr.data[p].dataVal = remCount;
				}

				try
				{
					BufferMgr.WriteNoWait(ioBufr, ioBufr.Size);
				}
				catch (Exception runException)
				{
					SerialAddressBufferMgr.TimeStampRuntimeError("SerialAddress.DoSbusDelay, " + runException.Message);
				}
			}
		}
		/// <summary>
		/// Moves queued echo packets into pack form. The stream is cleared afterwards so the same
		/// packets are not moved twice.
		/// </summary>
		protected void MoveStream<PackType, DataType>(System.Collections.Generic.List<DataPacket> stream, List<PackType> data)
			where PackType : struct, IPackInterface
			where DataType : struct
		{
			PackType temp = new PackType();
			
			foreach (DataPacket p in stream)
			{
				temp.cmdVal = p.ControlSBusCtrl;
				temp.dataVal = SafeIntegerTypeConverter.ConvertTo<UInt64>(p.Data);
				// PackType is a struct, so each Add stores a copy and reusing temp is fine.
				data.Add(temp);
			}
			stream.Clear();
		}

		#endregion
	}

	/// <summary>
	/// Control-only address: it keeps the addressing and Ctrl support, but every read and write
	/// throws NotSupportedException.
	/// </summary>
	public class CtrlSerialAddess : SerialAddress
	{

		public CtrlSerialAddess(HardwareDevice devIn, System.Threading.EventWaitHandle abortHandle)
			: base(devIn, abortHandle)
		{ }

		public override AccessType DefaultAccess
		{
			get
			{
				return AccessType.ReadWrite;
			}
		}

		protected override void vread(out byte rtrn)
		{
			throw new NotSupportedException();
		}

		protected override void vread(out UInt16 rtrn)
		{
			throw new NotSupportedException();
		}

		protected override void vread(out UInt32 rtrn)
		{
			throw new NotSupportedException();
		}

		protected override void vread(out UInt64 rtrn)
		{
			throw new NotSupportedException();
		}

		protected override void vwrite(byte value)
		{
			throw new NotSupportedException();
		}

		protected override void vwrite(UInt16 value)
		{
			throw new NotSupportedException();
		}

		protected override void vwrite(UInt32 value)
		{
			throw new NotSupportedException();
		}

		protected override void vwrite(UInt64 value)
		{
			throw new NotSupportedException();
		}
	}

}
