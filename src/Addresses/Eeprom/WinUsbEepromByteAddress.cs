using HwMgr.Addresses.Serial;
using System;
using System.Linq;
using System.Text;
using HwMgr.Devices;
using System.Threading;

namespace HwMgr.Addresses.Eeprom
{
	/// <summary>
	/// This class implements interactions with an identification/configuration  EEPROM. This uses a non-SBUS interface and
	///     needs to override the 'read' method because it does not use SBUS (although it might be interesting implemented as
	///     a card that had a USB interface to a microcontroller that would write the EEPROM from SBUS, i.e. an
	///     implementation of the Leopard/Egret arrangement).
	/// Our TW Programming Generic Proiject has the code that will be the basis for the target microcontroller implementation.
	/// This 'driver' class is designed to support the TW Programming advanced users that are operating closer to the
	///     instrument and need to manage low-level transfers, which they can do by implementing a DeviceProgramControl class.
	/// </summary>
    [XmlType("WinUsbEepromByte")]
    public class WinUsbEepromByteAddress : WinUsbEepromBlockAddress
    {
		/// <summary>
		/// Extend the sole base class constructor.
		/// </summary>
		/// <param name="devIn"></param>
        public WinUsbEepromByteAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {

        }

		/// <summary>
		/// Add XML tagging to allow parameterized characterization.
		/// </summary>
        [XmlProperty("batching")]
        public bool SupportsBatching { get; set; }

		/// <summary>
        /// 
        /// N.B. I don't think I like the idea of naming the argument 'byteCount'.  
        /// I think it should be named 'destinationIndex' and then we should treat the format of 
        /// the data as having the ordinality of the implementation.
        /// 
		/// Byte oriented addresses will override this method and support (startOffset == 0)
		/// We handle byte-wise reads of the WinUSB targeted control microcontroller.
		/// SCPI code arguments in this method are hexadecimal ASCII text.
        /// </summary>
        /// <param name="byteCount">
		/// When we talk about 'byteCount', we are not implying to talk about a count of data items, 
		/// but rather the ordinality of the implementation of this data transfer. 
		/// We call 'read' here when we want to read data whose allocated size is 
		/// part of an array, and we want that data to be transferred offset startOffest into that
		/// byte array.
		/// </param>
        /// <param name="buffer"></param>
        /// <param name="startOffset"></param>
        public override void read(int byteCount, byte[] buffer, int startOffset)
        {
			// Offsets past the last address are clamped to it rather than rejected.
			if (startOffset > m_EeMaxAddress) 
            { 
                startOffset = m_EeMaxAddress; 
            }

			// The limit of 64 bytes is the value on the USB controller implementation
			// where we do not have support for batching.
			if (byteCount <= 64)
			{
				ReadBytes(buffer, byteCount, startOffset);
			}
			else
			{
				ReadBytesBatch(buffer, byteCount, startOffset);
			}
        }

        private int ReadBytes(ArraySegment<byte> buffer, int startOffset)
        {
            StringBuilder command = new StringBuilder("SYST:RD ");

            // The address is sent as uppercase hexadecimal text followed by '?'.
            command.AppendFormat("{0:X}?", startOffset);

            m_UsbDevice.Send(command.ToString(), command.Length, m_WritePipe, m_AbortHandle);

            // For implementations using the Physics USBController Java code 
            int bytesRead;
            // A reply of up to 64 bytes is received; callers need room for the full 64.
            m_UsbDevice.Receive(buffer, 64, out bytesRead, m_ReadPipe, m_AbortHandle);
            return bytesRead;
        }

        private void ReadBytes(byte[] buffer, int byteCount, int startOffset)
        {
            // See preceding comment about the limit of 64 bytes on the data transfer size.
            if (buffer.Length < 64)
            {
                byte[] tmpBuffer = new byte[64];
                int bytesRead = ReadBytes(new ArraySegment<byte>(tmpBuffer, 0, 64), startOffset);

                // The copy is cut to the caller's buffer length; any extra bytes in the reply are
                // dropped.
                System.Buffer.BlockCopy(tmpBuffer, 0, buffer, 0, Math.Min(bytesRead, buffer.Length));
            }
            else
            {
                ReadBytes(new ArraySegment<byte>(buffer), startOffset);
            }
        }

        protected virtual void ReadBytesBatch(byte[] buffer, int byteCount, int startOffset)
        {
            // The ITA microcontroller ignores the ',' on this command?!?
            StringBuilder command = new StringBuilder("SYST:RANGERD ");

            if (SupportsBatching)
            {
                // One range request covers the whole read, start to end inclusive, in hexadecimal.
                command.AppendFormat("{0:X},{1:X}?", startOffset, startOffset + byteCount - 1);
                m_UsbDevice.Send(command.ToString(), command.Length, m_WritePipe, m_AbortHandle);
            }

            int bytesRead = 0;

            ArraySegment<byte> bufferSeg = new ArraySegment<byte>(buffer, 0, byteCount);
            
            int remainingBytes = byteCount;
            while (0 < remainingBytes)
            {
                // The segment moves forward by the bytes received in the last pass.
                bufferSeg = new ArraySegment<byte>(buffer, bufferSeg.Offset + bytesRead, bufferSeg.Count - bytesRead);

                if (!SupportsBatching)
                {
                    command.Clear();
                    // Without batching, each pass sends a new single read at the current absolute
                    // address.
                    command.AppendFormat("SYST:RD {0:X}?", bufferSeg.Offset + startOffset);

                    m_UsbDevice.Send(command.ToString(), command.Length, m_WritePipe, m_AbortHandle);
                }
                if (!SupportsBatching && bufferSeg.Count < 64)
                {
                    // A single read returns up to 64 bytes; keep only what fits the remaining segment.
                    byte[] tmpBuffer = new byte[64];
                    m_UsbDevice.Receive(new ArraySegment<byte>(tmpBuffer, 0, 64), 64, out bytesRead, m_ReadPipe, m_AbortHandle);
                    bytesRead = Math.Min(bytesRead, bufferSeg.Count);
                    System.Buffer.BlockCopy(tmpBuffer, 0, buffer, bufferSeg.Offset, bytesRead);
                }
                else
                {
                    m_UsbDevice.Receive(bufferSeg, 64, out bytesRead, m_ReadPipe, m_AbortHandle);
                }
                // The loop runs until byteCount bytes have arrived; a zero-byte reply makes no
                // progress.
                remainingBytes -= bytesRead;
            }
        }
    }
}
