/*
 * Reads and writes one serial-bus address. Each value is packed into a small buffer: the header
 * comes from SetupAddressAndDirection, the data goes in slot 2, and SetupHeader finishes the
 * buffer before BufferMgr sends it. Byte and UInt16 values use WordPack, UInt32 uses LongPack and
 * UInt64 uses LongLongPack. Reads block on ReadWait after SetupBlockingIo, while writes use
 * WriteNoWait and do not wait. The echo methods only add DataPacket entries to a list the caller
 * supplies, and the info methods compute the same slot count plus a bit width without building
 * anything. Buffer errors are time-stamped through TimeStampRuntimeError and are not thrown.
 */
using System;
using System.Runtime.InteropServices;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
	[XmlType("Sb2")]
	public class Sb2Address : SerialAddress
	{
		#region public members
		public Sb2Address(HardwareDevice hdwDevIn, System.Threading.EventWaitHandle abortHandle):base(hdwDevIn, abortHandle)
		{
		}

		/// <summary>
		/// Write-only by default. Reads put the Shadow value in the outgoing data slot only when
		/// Access is ReadWrite or WriteRead, and send 0 otherwise.
		/// </summary>
		public override AccessType DefaultAccess
		{
			get
			{
				return AccessType.WriteOnly;
			}
		}
		#endregion public members

		#region protected members

		protected const int EchoCount = 2;
		#region private methods

		/// <summary>
		/// A byte read travels in a 16-bit WordPack buffer but asks for only 8 data bits, because
		/// vreadValue takes the width from returnType (byte) and not from the pack type. The 64-bit
		/// result is then cut to its low byte.
		/// </summary>
		protected override void vread(out byte rtrn)
		{
			UInt16 dValue = 0;
			UInt64 tempVal;

			vreadValue<UInt16, WordPack>(out tempVal, typeof(byte), dValue, new WordPack());
			rtrn = (byte)(tempVal);
		}
		protected override void vread(out UInt16 rtrn)
		{
			UInt16 dValue = 0;
			UInt64 tempVal;

			vreadValue<UInt16, WordPack>(out tempVal, typeof(UInt16), dValue, new WordPack());
			rtrn = (UInt16)(tempVal);
		}
		protected override void vread(out UInt32 rtrn)
		{
			UInt32 dValue = 0;
			UInt64 tempVal;

			vreadValue<UInt32, LongPack>(out tempVal, typeof(UInt32), dValue, new LongPack());
			rtrn = (UInt32)(tempVal);
		}
		protected override void vread(out UInt64 rtrn)
		{
			System.UInt64 dValue = 0;
			UInt64 tempVal;

			vreadValue<System.UInt64, LongLongPack>(out tempVal, typeof(UInt64), dValue, new LongLongPack());
			rtrn = tempVal;
		}

		/// <summary>
		/// The width sent is the size of the value's own type, so a byte write in a WordPack buffer
		/// asks for one byte times BITS_PER_BYTE bits.
		/// </summary>
		protected override void vwrite(byte value)
		{
			vwriteValue<byte, WordPack>(value, new WordPack());
		}
		protected override void vwrite(UInt16 value)
		{
			vwriteValue<UInt16, WordPack>(value, new WordPack());
		}
		protected override void vwrite(UInt32 value)
		{
			vwriteValue<UInt32, LongPack>(value, new LongPack());
		}
		protected override void vwrite(UInt64 value)
		{
			vwriteValue<UInt64, LongLongPack>(value, new LongLongPack());
		}
		/// <summary>
		/// The echo overloads send nothing. They add packets to stream and return the slot count.
		/// </summary>
		protected override int vecho(byte value, int pause, System.Collections.Generic.List<DataPacket> stream)
		{
			return vechoValue<byte>(value,pause,stream);
		}
		protected override int vecho(UInt16 value, int pause, System.Collections.Generic.List<DataPacket> stream)
		{
			return vechoValue<UInt16>(value, pause, stream);
		}
		protected override int vecho(UInt32 value, int pause, System.Collections.Generic.List<DataPacket> stream)
		{
			return vechoValue<UInt32>(value, pause, stream);
		}
		protected override int vecho(UInt64 value, int pause, System.Collections.Generic.List<DataPacket> stream)
		{
			return vechoValue<UInt64>(value, pause, stream);
		}

		/// <summary>
		/// Chooses the typed path from the runtime type of DataType and converts the value through
		/// SafeIntegerTypeConverter. Any type other than byte, UInt16, UInt32 or UInt64 throws.
		/// </summary>
		protected int vecho<DataType>(DataType value, int pause, System.Collections.Generic.List<DataPacket> stream)
			where DataType:struct
		{
			Type t = typeof(DataType);

			if (t == typeof(byte))
			{
				byte tempVal = SafeIntegerTypeConverter.ConvertTo<byte>(value);
				return vechoValue<byte>(tempVal, pause, stream);
			}
			else if (t == typeof(UInt16))
			{
				UInt16 tempVal = SafeIntegerTypeConverter.ConvertTo<UInt16>(value);
				return vechoValue<UInt16>(tempVal, pause, stream);
			}
			else if (t == typeof(UInt32))
			{
				UInt32 tempVal = SafeIntegerTypeConverter.ConvertTo<UInt32>(value);
				return vechoValue<UInt32>(tempVal, pause, stream);
			}
			else if (t == typeof(UInt64))
			{
				UInt64 tempVal = SafeIntegerTypeConverter.ConvertTo<UInt64>(value);
				return vechoValue<UInt64>(tempVal, pause, stream);
			}
			else
				throw new Exception("Sb2Address.vecho: Unknown data type - " + t.ToString());
		}
		/// <summary>
		/// A byte is measured as UInt16 here, so with no pause vinfo on a byte reports 2 ×
		/// BITS_PER_BYTE bits, while vecho on a byte builds a one-byte data packet.
		/// </summary>
		protected override int vinfo(byte value, int pause, out UInt32 width)
		{
			return vinfoValue<UInt16>(value, pause, out width);
		}
		protected override int vinfo(UInt16 value, int pause, out UInt32 width)
		{
			return vinfoValue<UInt16>(value, pause, out width);
		}
		protected override int vinfo(UInt32 value, int pause, out UInt32 width)
		{
			return vinfoValue<UInt32>(value, pause, out width);
		}
		protected override int vinfo(UInt64 value, int pause, out UInt32 width)
		{
			return vinfoValue<UInt64>(value, pause, out width);
		}
		/// <summary>
		/// Uses the same runtime-type dispatch as the generic vecho but ends in vinfoValue.
		/// Unsupported types throw.
		/// </summary>
		protected int vinfo<DataType>(DataType value, int pause, out UInt32 width)
			where DataType:struct
		{
			Type t = typeof(DataType);

			if (t == typeof(byte))
			{
				byte tempVal = SafeIntegerTypeConverter.ConvertTo<byte>(value);
				return vinfoValue<byte>(tempVal, pause, out width);
			}
			else if (t == typeof(UInt16))
			{
				UInt16 tempVal = SafeIntegerTypeConverter.ConvertTo<UInt16>(value);
				return vinfoValue<UInt16>(tempVal, pause, out width);
			}
			else if (t == typeof(UInt32))
			{
				UInt32 tempVal = SafeIntegerTypeConverter.ConvertTo<UInt32>(value);
				return vinfoValue<UInt32>(tempVal, pause, out width);
			}
			else if (t == typeof(UInt64))
			{
				UInt64 tempVal = SafeIntegerTypeConverter.ConvertTo<UInt64>(value);
				return vinfoValue<UInt64>(tempVal, pause, out width);
			}
			else
				throw new Exception("Sb2Address.vecho: Unknown data type - " + t.ToString());
		}
		#endregion private methods

		#region Buffer SBus methods
		/// <summary>
		/// Builds a three-slot request, waits for a reply of three DataType elements and returns
		/// reply slot 2 widened to UInt64. If ReadWait throws, readValue keeps its zero fill, so
		/// the result is 0.
		/// </summary>
		private void vreadValue<DataType, PackType>(out UInt64 value, Type returnType, DataType dType, PackType pkg)
			where PackType : struct, IPackInterface
		{
			DataType[] readValue = new DataType[3];

			// Specify address requested, and use the value read on a write to preserve other things
			#region Specify address requested, and use the value read on a write
			using (SpieDataBuffer<PackType> ioBufr = new SpieDataBuffer<PackType>(3))
			{
				SetupAddressAndDirection(ioBufr, (ushort)(Marshal.SizeOf(returnType) * SerialAddress.BITS_PER_BYTE), true);

				if (AccessType.ReadWrite == Access
					|| AccessType.WriteRead == Access)
				{
					// Read-modify access types send the current shadow value in the data slot.
					value = (UInt64)Shadow;
				}
				else
				{
					value = 0;
				}
				ioBufr.data[2].dataVal = value;
				SetupHeader(ioBufr, 3);

				SetupBlockingIo();
				try
				{
					// The reply is three DataType elements long, for example 3 × 2 = 6 bytes for
					// UInt16 or 3 × 8 = 24 bytes for UInt64.
					BufferMgr.ReadWait(ioBufr, ioBufr.Size,
										readValue,
										(UInt32)(Marshal.SizeOf(typeof(DataType)) * 3),
										BufferIoCtrl);
				}
				catch (Exception ex)
				{
					// A failed read is time-stamped and passed on to the caller.
					SerialAddressBufferMgr.TimeStampRuntimeError("Sb2Address.vReadValue, " + ex.Message);
				}
			}
			#endregion Specify address requested, and use the value read on a write

			// only returned value that we are interested in if the last element
			value = SafeIntegerTypeConverter.ConvertTo<UInt64>(readValue[2]);
		}

		// writeVal values in buffer
		private void vwriteValue<DataType, PackType>(DataType value, PackType pkg)
			where PackType : struct, IPackInterface
		{
			// Sends one value in data slot 2. A thrown error is only time-stamped, so the caller
			// sees no failure.
			using (SpieDataBuffer<PackType> ioBufr = new SpieDataBuffer<PackType>(SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1))
			{
				SetupAddressAndDirection(ioBufr, (ushort)(Marshal.SizeOf(typeof(DataType)) * SerialAddress.BITS_PER_BYTE), true);
				ioBufr.data[2].dataVal = SafeIntegerTypeConverter.ConvertTo<UInt64>(value);
				SetupHeader(ioBufr, 3);

				try
				{
					BufferMgr.WriteNoWait(ioBufr, ioBufr.Size);
				}
				catch (Exception runException)
				{
					SerialAddressBufferMgr.TimeStampRuntimeError("Sb2Address.vWriteValue, " + runException.Message);
				}
			}
		}


		/// <summary>
		/// Packs count values after the address header, each with its own command word. Inside this
		/// method Type is the generic parameter, which hides System.Type.
		/// </summary>
		private void vwriteArray<Type, PackType>(int count, Type[] valueArray, ref PackType pkg)
			where PackType : struct, IPackInterface
		{
			using (SpieDataBuffer<PackType> ioBufr = new SpieDataBuffer<PackType>(SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + count))
			{
				SetupAddressAndDirection(ioBufr);
			
				// index starts at 1 and is increased before each use, so the first value lands in
				// slot 2, the same slot the single-value paths use.
				int index = 1;
				
				int k = 0;
				for (int i = 0; i < count; i++)
				{
					index++;
					// The command word is the data bits shifted left by NUM_BITS_SHIFT, OR'd with
					// OPC_MEM_WRT. For UInt32 that is 32 << NUM_BITS_SHIFT | OPC_MEM_WRT, and
					// LsbFirst order adds OPC_MEM_WRT_LSP.
					ioBufr.data[index].cmdVal = (ushort)(Marshal.SizeOf(typeof(Type)) * SerialAddress.BITS_PER_BYTE << SerialAddress.NUM_BITS_SHIFT | (ushort)PackAction.OPC_MEM_WRT);
					if (DataOrder.LsbFirst == Order)
					{
						ioBufr.data[index].cmdVal |= (ushort)PackAction.OPC_MEM_WRT_LSP;
					}
					ioBufr.data[index].dataVal = SafeIntegerTypeConverter.ConvertTo<UInt64>(valueArray[k++]);
				}
				SetupHeader(ioBufr, SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + count);
			
				try
				{
					BufferMgr.WriteNoWait(ioBufr, ioBufr.Size);
				}
				catch (Exception runException)
				{
					SerialAddressBufferMgr.TimeStampRuntimeError("Sb2Address::vwriteArray, " + runException.Message);
				}
			}
		}
		#endregion Buffer SBus methods
		#endregion protected members

		#region Echo SBus methods
		/// <summary>
		/// Adds a control packet carrying Control, then a data packet whose command word follows
		/// the same width-shift rule as vwriteArray, then a pause packet only when pause is
		/// non-zero. The return value is DEVICE_ADDRESS_HEADER_LENGTH, plus one when the pause
		/// packet is added. Type is the generic parameter here, not System.Type.
		/// </summary>
		private int vechoValue<Type>(Type value, int pause, System.Collections.Generic.List<DataPacket> stream)
		{
			DataPacket rdPkg = new DataPacket();
			rdPkg.ControlSBusWidth = 8;//8 bits of data to write for control
			rdPkg.ControlSBusCtrl = 2061; //control address SBUS command word
			rdPkg.Data = Control; //set control address to Control property value
			stream.Add(rdPkg);

			rdPkg = new DataPacket();
			rdPkg.ControlSBusWidth = (ushort)(SerialAddress.BITS_PER_BYTE * Marshal.SizeOf(typeof(Type))); //set data bits to return
			rdPkg.ControlSBusCtrl = (ushort)(SerialAddress.BITS_PER_BYTE * Marshal.SizeOf(typeof(Type)) << SerialAddress.NUM_BITS_SHIFT | (ushort)PackAction.OPC_MEM_WRT);
			if (DataOrder.LsbFirst == Order)
			{
				rdPkg.ControlSBusCtrl |= (ushort)PackAction.OPC_MEM_WRT_LSP;
			}
			// Convert.ToUInt64 widens the boxed value for the unsigned types the callers pass.
			rdPkg.Data = Convert.ToUInt64(value); //return type
			stream.Add(rdPkg);

			if (pause != 0)
			{
				rdPkg = new DataPacket();
				rdPkg.ControlSBusWidth = SerialAddress.PAUSE_DATA_WIDTH;//16 bits of data to write for Pause
				rdPkg.ControlSBusCtrl = (UInt16)PackAction.OPC_PAUSE; //Pause command
				rdPkg.Data = (UInt64)pause;
				stream.Add(rdPkg);

				return SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1; //address the device, queue the packets.
			}
			else
				return SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH; //address the device, queue the packets.
		}

		/// <summary>
		/// Returns the same slot count vechoValue would return, without building packets, and sets
		/// the bit width the transfer needs.
		/// </summary>
		private int vinfoValue<Type>(Type value, int pause, out UInt32 width)
		{
			int numSbusAddrs;

			// With a pause the width is raised to PAUSE_DATA_WIDTH when the data is narrower: a
			// byte's 8 bits become PAUSE_DATA_WIDTH, while 64 bits for UInt64 stay 64 if wider.
			// With no pause a UInt32 gives 32.
			if (pause != 0)
			{
				numSbusAddrs = SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH + 1; //address the device, queue the packets.
				//if the size is a byte, set the width to pause width.
				if ((SerialAddress.BITS_PER_BYTE * Marshal.SizeOf(typeof(Type))) < SerialAddress.PAUSE_DATA_WIDTH)
					width = SerialAddress.PAUSE_DATA_WIDTH;
				else
					width = (uint)((SerialAddress.BITS_PER_BYTE * Marshal.SizeOf(typeof(Type))) + 0);
			}
			else
			{
				numSbusAddrs = SerialAddress.DEVICE_ADDRESS_HEADER_LENGTH; //address the device, queue the packets.
				width = (UInt32)(SerialAddress.BITS_PER_BYTE * Marshal.SizeOf(typeof(Type)));
			}
			return numSbusAddrs;
		}
		#endregion Echo SBus methods
	}
}
