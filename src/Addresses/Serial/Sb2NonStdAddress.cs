/*
 * Serial-bus address whose transfer width comes from a configured bit width rather than from the
 * C# type of the value. Each read and write overload passes the call up or down until it reaches
 * the overload that owns that width. Widths of 16 or less are sent through WordPack, 17 to 32
 * through LongPack, and above 32 through LongLongPack. Init clamps the width to 64. Each transfer
 * is a header plus one data slot with the configured width, and reads block and return slot 2 of a
 * three-element reply.
 */
using System;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
	[XmlType("Sb2NonStd")]
	public class Sb2NonStdAddress : SerialAddress
	{
		/// <summary>
		/// These thresholds decide which overload and pack type handle a transfer.
		/// </summary>
		public const uint CharSize = 8;
		public const uint ShortSize = 16;
		public const uint LongSize = 32;
		public const uint LongLongSize = 64;

		#region public members
		public Sb2NonStdAddress(HardwareDevice hdwIn, System.Threading.EventWaitHandle abortHandle)
			: base(hdwIn, abortHandle)
		{
		}

		public override AccessType DefaultAccess
		{
			get
			{
				return AccessType.WriteOnly;
			}
		}

		/// <summary>
		/// This width is sent in every command and also chooses the overload. A value set after
		/// Init is not clamped.
		/// </summary>
		[XmlProperty("width")]
		public uint Width
		{
			set
			{
				m_BitWidth = value;
			}
			get
			{
				return (m_BitWidth);
			}
		}
		/// <summary>
		/// Widths above 64 are clamped to 64, so the UInt64 paths never request more than 64 bits.
		/// </summary>
		public override void Init()
		{
			base.Init();
			if (m_BitWidth > LongLongSize)
			{
				m_BitWidth = LongLongSize;
			}
		}
		#endregion public members

		private uint m_BitWidth;
		#region private methods
		protected override void vwrite(byte value)
		{
			vwrite((UInt16)value);
		}
		/// <summary>
		/// Widths up to 16, including 0 and 8, are sent from here. Wider widths move to the UInt32
		/// path, which widens the value.
		/// </summary>
		protected override void vwrite(UInt16 value)
		{
			if (ShortSize < m_BitWidth)
			{
				vwrite((UInt32)value);
			}
			else
			{
				using (SpieDataBuffer<WordPack> ioBufr = new SpieDataBuffer<WordPack>(SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1))
				{
					SetupAddressAndDirection(ioBufr, (ushort)(m_BitWidth), true);

					ioBufr.data[2].dataVal = value;
					SetupHeader(ioBufr, SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1);

					try
					{
						BufferMgr.WriteNoWait(ioBufr, ioBufr.Size);
					}
					catch (Exception runException)
					{
						SerialAddressBufferMgr.TimeStampRuntimeError("Sb2NonStdAddress::vwrite(u16), " + runException.Message);
					}
				}
			}
		}
		/// <summary>
		/// Only widths 17 to 32 are sent from here. A width of 16 or less truncates on the way
		/// down: for width 12, the value 70000 is sent as 70000 mod 65536 = 4464.
		/// </summary>
		protected override void vwrite(UInt32 value)
		{
			if (LongSize < m_BitWidth)
			{
				vwrite((UInt64)value);
			}
			else if (ShortSize >= m_BitWidth)
			{
				vwrite((UInt16)value);
			}
			else
			{
				using (SpieDataBuffer<LongPack> ioBufr = new SpieDataBuffer<LongPack>(SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1))
				{
					SetupAddressAndDirection(ioBufr, (ushort)(m_BitWidth), true);

					ioBufr.data[2].dataVal = value;
					SetupHeader(ioBufr, SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1);

					try
					{
						BufferMgr.WriteNoWait(ioBufr, ioBufr.Size);
					}
					catch (Exception runException)
					{
						SerialAddressBufferMgr.TimeStampRuntimeError("Sb2NonStdAddress::vwrite(u32), " + runException.Message);
					}
				}
			}
		}
		/// <summary>
		/// The chain of calls always ends, because each width band belongs to exactly one overload.
		/// </summary>
		protected override void vwrite(UInt64 value)
		{
			if (LongSize >= m_BitWidth)
			{
				vwrite((UInt32)value);
			}
			else
			{
				using (SpieDataBuffer<LongLongPack> ioBufr = new SpieDataBuffer<LongLongPack>(SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1))
				{
					SetupAddressAndDirection(ioBufr, (ushort)(m_BitWidth), true);

					ioBufr.data[2].dataVal = value;
					SetupHeader(ioBufr, SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1);

					try
					{
						BufferMgr.WriteNoWait(ioBufr, ioBufr.Size);
					}
					catch (Exception runException)
					{
						SerialAddressBufferMgr.TimeStampRuntimeError("Sb2NonStdAddress::vwrite(u64), " + runException.Message);
					}
				}
			}
		}
		protected override void vread(out byte rtrn)
		{
			UInt16 tempVal;

			vread(out tempVal);
			rtrn = (byte)(tempVal);
		}
		/// <summary>
		/// Uses the Width property, which returns m_BitWidth, to send widths above 16 to the UInt32
		/// read.
		/// </summary>
		protected override void vread(out UInt16 rtrn)
		{
			ushort dataWidthReq = 0;
			if (ShortSize < Width)
			{
				UInt32 tempVal;
				vread(out tempVal);
				rtrn = (UInt16)(tempVal);
				return;
			}
			else
			{
				UInt16[] readValue = new UInt16[3];
				using (SpieDataBuffer<WordPack> ioBufr = new SpieDataBuffer<WordPack>(SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1))
				{
					// Every case assigns m_BitWidth, so dataWidthReq always equals the configured
					// width.
					switch (m_BitWidth)
					{
						case 0:
						case CharSize:
							dataWidthReq = (ushort)m_BitWidth;
							break;
						case ShortSize:
						default:
							dataWidthReq = (ushort)m_BitWidth;
							break;
					}

					// Specify address requested, and use the value read on a write to preserve other things
					SetupAddressAndDirection(ioBufr, dataWidthReq, true);
					// Read-modify access types send the shadow value, and other access types send
					// 0.
					if (AccessType.ReadWrite == Access
					|| AccessType.WriteRead == Access)
					{
						rtrn = Shadow.u16;
					}
					else
					{
						rtrn = 0;
					}
					ioBufr.data[2].dataVal = rtrn;
					SetupHeader(ioBufr, SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1);

					SetupBlockingIo();
					try
					{
						// Blocks for three UInt16 replies (6 bytes). On an error the array stays
						// zero, so rtrn ends as 0.
						BufferMgr.ReadWait(ioBufr, ioBufr.Size,
											readValue,
											3 * sizeof(ushort),
											BufferIoCtrl);
					}
					catch (Exception readException)
					{
						SerialAddressBufferMgr.TimeStampRuntimeError("Sb2NonStdAddress.vRead, " + readException.Message);
					}
				}


				// only returned value that we are interested in if the last element
				rtrn = readValue[2];
			}
		}
		/// <summary>
		/// Handles widths 17 to 32. A wider width goes to the UInt64 read and keeps the low 32
		/// bits, and a narrower one goes to the UInt16 read.
		/// </summary>
		protected override void vread(out UInt32 rtrn)
		{
			ulong temp64;
			UInt16 temp16;
			if (m_BitWidth > LongSize)
			{
				vread(out temp64);
				rtrn = (UInt32)temp64;
				return;
			}
			else if (ShortSize >= m_BitWidth)
			{
				vread(out temp16);
				rtrn = temp16;
				return;
			}

			UInt32[] readValue = new UInt32[3];
			// rtrn starts at 0 so that the data slot is 0 unless a read-modify access type
			// supplies Shadow.u32.
			rtrn = 0;
			using (SpieDataBuffer<LongPack> ioBufr = new SpieDataBuffer<LongPack>(SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1))
			{
				// Specify address requested, and use the value read on a write to preserve other things
				SetupAddressAndDirection(ioBufr, (ushort)(m_BitWidth), true);
				if (AccessType.ReadWrite == Access
				|| AccessType.WriteRead == Access)
				{
					rtrn = Shadow.u32;
				}
				ioBufr.data[2].dataVal = rtrn;
				SetupHeader(ioBufr, SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1);

				SetupBlockingIo();
				try
				{
					BufferMgr.ReadWait(ioBufr, ioBufr.Size,
										readValue,
										(uint)(sizeof(UInt32) * readValue.Length),
										BufferIoCtrl);
				}
				catch (Exception readException)
				{
					SerialAddressBufferMgr.TimeStampRuntimeError("Sb2NonStdAddress::vread(u32&), " + readException.Message);
				}
			}

			// only returned value that we are interested in if the last element
			rtrn = readValue[2];
		}
		/// <summary>
		/// Handles widths above 32. The reply is three UInt64 values (24 bytes), and slot 2 is
		/// returned, or 0 if ReadWait threw.
		/// </summary>
		protected override void vread(out UInt64 rtrn)
		{
			uint temp;
			if (LongSize >= m_BitWidth)
			{
				vread(out temp);
				rtrn = temp;
				return;
			}

			ulong[] readValue = new ulong[3];
			rtrn = 0;
			using (SpieDataBuffer<LongLongPack> ioBufr = new SpieDataBuffer<LongLongPack>(SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1))
			{
				// Specify address requested, and use the value read on a write to preserve other things
				SetupAddressAndDirection(ioBufr, (ushort)(m_BitWidth), true);
				if (AccessType.ReadWrite == Access
				|| AccessType.WriteRead == Access)
				{
					rtrn = Shadow.u64;
				}

				ioBufr.data[2].dataVal = rtrn;
				SetupHeader(ioBufr, SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1);

				SetupBlockingIo();
				try
				{
					BufferMgr.ReadWait(ioBufr, ioBufr.Size,
										readValue,
										(uint)(sizeof(UInt64) * readValue.Length), 
										BufferIoCtrl);
				}
				catch (Exception readException)
				{
					SerialAddressBufferMgr.TimeStampRuntimeError("Sb2NonStdAddress::vread(u64&), " + readException.Message);
				}
			}

			// only returned value that we are interested in if the last element
			rtrn = readValue[2];
		}
		#endregion private methods
	}
}
