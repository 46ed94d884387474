using System;
using System.ComponentModel;
using HwMgr.Devices;

namespace HwMgr.Addresses.Pci
{
	#region Class


	/// <summary>
	/// PCI specific Offset class used to create a PCI focused <see cref="HardwareAddress"/>.  
	/// </summary>
	/// <remarks>Historical code uses this class to store offsets in the PCI Bar</remarks>
	[TypeConverter(typeof(TypeConverters.PciOffsetTypeConverter))]
	[DefaultProperty("Value")]
	public class PciOffset
	{
		#region Member Data

		uint m_Value;
		uint m_Region;

		#endregion Member Data

		#region Constructors

		public PciOffset(uint valueIn, uint regionIn = 0)
		{
			m_Value = valueIn;
			m_Region = regionIn;
		}

		#endregion Constructors

		#region Properties

		public uint Value
		{
			get
			{
				return m_Value;
			}
			set
			{
				m_Value = value;
			}
		}

		public uint Region
		{
			get
			{
				return m_Region;
			}
			set
			{
				m_Region = value;
			}
		}

		#endregion Properties
	}


	/// <summary>
	/// Defines PCI hardware address access.
	/// </summary>
	/// <remarks>Maintained for backwards compatibility.  Use a <see cref="MemoryMappedAddress"/></remarks>
	public abstract class PciAddress : Address
	{
		/// <summary>
		/// Size in bytes of the PCI EEPROM buffer.
		/// </summary>
		public const int AGILENT_PCI_EEPROM_BUFFER_SIZE = 128;
		protected PciDevice m_PciDevice;
		protected PciOffset m_Offset;

		/// <summary>
		/// m_PciDevice stays null unless the device is a PciDevice, and the Read and Write helpers
		/// then fail on first use.
		/// </summary>
		public PciAddress(HardwareDevice hdwIn)
			:base(hdwIn)
		{
			if (hdwIn is PciDevice)
			{
				m_PciDevice = (PciDevice)hdwIn;
			}
		}

		#region Properties

		[XmlProperty("offset")]
		public PciOffset Offset
		{
			get { return m_Offset; }
			set { m_Offset = value; }
		}

		#endregion Properties

		#region MemoryMethods

		/// <summary>
		/// Use prefered Address.Read() methods
		/// </summary>
		public Byte ReadByte()
		{
			// Offset.Value is cast to int, so values above int.MaxValue become negative offsets.
			return m_PciDevice.MemReadByte((int)m_Offset.Value);
		}
		/// <summary>
		/// Use prefered Address.Read() methods
		/// </summary>
		public UInt16 ReadShort()
		{
			return (UInt16)m_PciDevice.MemReadShort((int)m_Offset.Value);
		}

		/// <summary>
		/// Use prefered Address.Read() methods
		/// </summary>
		public UInt32 ReadInt()
		{
			return (UInt32)m_PciDevice.MemReadInt((int)m_Offset.Value);
		}
		/// <summary>
		/// Use prefered Address.Read() methods
		/// </summary>
		public UInt64 ReadLong()
		{
			return (UInt64)m_PciDevice.MemReadLong((int)m_Offset.Value);
		}
		/// <summary>
		/// Use prefered Address.Write() methods
		/// </summary>
		public void WriteByte(Byte val)
		{
			m_PciDevice.MemWriteByte(val, (int)m_Offset.Value);
		}
		/// <summary>
		/// Use prefered Address.Write() methods
		/// </summary>
		public void WriteShort(UInt16 val)
		{
			m_PciDevice.MemWriteShort(val, (int)m_Offset.Value);
		}
		/// <summary>
		/// Use prefered Address.Write() methods
		/// </summary>
		public void WriteInt(UInt32 val)
		{
			m_PciDevice.MemWriteInt(val, (int)m_Offset.Value);
		}
		/// <summary>
		/// Use prefered Address.Write() methods
		/// </summary>
		public void WriteLong(UInt64 val)
		{
			m_PciDevice.MemWriteLong(val, (int)m_Offset.Value);
		}

		#endregion MemoryMethods

		#region AddressImplementation

		/// <summary>
		/// Function 0 returns the PCI offset; everything else goes to the base class.
		/// </summary>
		public override int Ctrl(int function, ref object data)
		{
			switch (function)
			{
				case 0:
					return (int) Offset.Value;
				default:
					return base.Ctrl(function, ref data);
			}
		}

		#endregion AddressImplementation
	}

	#endregion Class

	#region PciMemoryMappedAddress

	/// <summary>
	/// Plain single-register PCI memory access; each width maps directly to the matching device
	/// memory call.
	/// </summary>
	[SimulationType(typeof(RamAddress))]
	[XmlType("PCI")]
	public class PciMemoryMappedAddress : PciAddress
	{
		public PciMemoryMappedAddress(HardwareDevice hdwIn)
			: base(hdwIn)
		{
		}

		public override AccessType DefaultAccess
		{
			get { return AccessType.ReadWrite; }
		}

		protected override void vread(out byte rtrn)
		{
			rtrn = this.ReadByte();
		}

		protected override void vread(out UInt32 rtrn)
		{
			rtrn = this.ReadInt();
		}

		protected override void vread(out UInt64 rtrn)
		{
			rtrn = this.ReadLong();
		}

		protected override void vread(out UInt16 rtrn)
		{
			rtrn = this.ReadShort();
		}

		protected override void vwrite(byte value)
		{
			this.WriteByte(value);
		}

		protected override void vwrite(UInt32 value)
		{
			this.WriteInt(value);
		}

		protected override void vwrite(UInt64 value)
		{
			this.WriteLong(value);
		}

		protected override void vwrite(UInt16 value)
		{
			this.WriteShort(value);
		}
	}

	#endregion PciMemoryMappedAddress
}
