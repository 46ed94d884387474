/*
 * Treats a SCPI query reply as an ASCII byte string, exposed through IJumboAddress array reads and
 * writes that support bytes only. A read sends "SYST:<Command>?", keeps at most NumElements
 * characters, stops at the first NUL, copies them as ASCII into the caller's array and zeroes the
 * rest of that array. A write sends the given bytes as ASCII text after the command. The generic
 * overloads convert element by element through a byte array, and single-value reads and writes go
 * through the byte-array versions with a one-element array.
 */
using HwMgr.Devices;
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace HwMgr.Addresses.Usb
{
    [XmlType("WinUsbScpiString")]
    public class WinUsbScpiStringAddress : WinUsbScpiAddress, IJumboAddress
    {
        public WinUsbScpiStringAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {

        }

        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.ReadOnly;
            }
        }

        /// <summary>
        /// Equals NumElements bytes, since each element is one byte.
        /// </summary>
        public int ByteSize
        {
            get
            {
                return this.ElementSize * this.NumElements;
            }
        }

        public int ElementSize
        {
            get { return 1; }
        }

        [XmlProperty("length")] //if restricted, stop read after this many bytes
        public int NumElements { get; set; }

        /// <summary>
        /// Reports 0 and ignores assignments; the string length comes from NumElements instead.
        /// </summary>
        public override uint Size
        {
            get
            {
                return 0;
            }
            set
            {
                //do nothing;
            }
        }

        #region IJumboAddress
        public void read(int count, ulong[] value, int startPos, bool maskedWrite = false)
        {
            throw new NotSupportedException();
        }

        public void read(int count, uint[] value, int startPos, bool maskedWrite = false)
        {
            throw new NotSupportedException();
        }

        public void read(int count, ushort[] value, int startPos, bool maskedWrite = false)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// count and maskedWrite are not used; the amount copied comes from NumElements and the
        /// reply.
        /// </summary>
        public void read(int count, byte[] value, int startPos, bool maskedWrite = false)
        {
            StringBuilder sb = GetTxBufferBase();
            sb.Append("?");
            string rxBuf;
            int bytesReceived;
            SendAndReceiveScpi(sb, out rxBuf, out bytesReceived);
            // For example, with NumElements 16 and a 5-character reply "AB\0CD", countRx starts at
            // 5 and the loop cuts it to 2 at the NUL.
            int countRx = Math.Min(this.NumElements, bytesReceived);
            for (int i = 0; i < countRx; i++)   //some firmware will write to string length, but terminate strings with 0
            {
                if (rxBuf[i] == 0)
                {
                    countRx = i;
                    break;
                }
            }

            // Encoding.ASCII replaces characters above 0x7F with '?'.
            Encoding.ASCII.GetBytes(rxBuf, 0, countRx, value, startPos);
            // Clears from startPos + countRx to the end of the array.
            if (startPos + countRx < value.Length) {
                Array.Clear(value, startPos + countRx, value.Length - startPos - countRx);
            }
        }

        public void read<DataType>(int count, DataType[] value, int startPos, bool maskedWrite = false) where DataType: struct
        {
            // The scratch array is as long as value, so bytes land at the same indices; only
            // positions startPos through startPos + count - 1 are converted back.
            byte[] byteArray = new byte[value.Length];
            this.read(count, byteArray, startPos, maskedWrite);
            for (int i = startPos; i < (count + startPos); i++)
            {
                value[i] = SafeIntegerTypeConverter.ConvertTo<DataType>(byteArray[i]);
            }
        }



        public void write(int count, ulong[] value, int startPos)
        {
            throw new NotSupportedException();
        }

        public void write(int count, uint[] value, int startPos)
        {
            throw new NotSupportedException();
        }

        public void write(int count, ushort[] value, int startPos)
        {
            throw new NotSupportedException();
        }

        public void write(int count, byte[] value, int startPos)
        {
            StringBuilder sb = GetTxBufferBase();
            // The count bytes from startPos become the argument text, e.g. bytes 0x4F, 0x4E give
            // "SYST:<Command> ON".
            sb.Append(" " + Encoding.ASCII.GetString(value, startPos, count));
            string rxBuf;
            int bytesReceived;
            SendAndReceiveScpi(sb, out rxBuf, out bytesReceived);
        }

        public void write<DataType>(int count, DataType[] value, int startPos) where DataType: struct
        {
            byte[] byteArray = new byte[value.Length];
            // Each element in the range is converted to a byte by SafeIntegerTypeConverter before
            // the ASCII send.
            for (int i = startPos; i < (count + startPos); i++) {
                byteArray[i] = SafeIntegerTypeConverter.ConvertTo<byte>(value[i]);
            }
            this.write(count, byteArray, startPos);
        }


        #endregion

        protected override void doRead(out ulong rtrn)
        {
            byte[] tmp = new byte[1];
            this.read(1, tmp, 0);
            rtrn = tmp[0];
        }

        protected override void doWrite(ulong value)
        {
            // Only the low byte is sent, e.g. 0x141 becomes 0x41, the text "A".
            byte[] tmp = new byte[] { (byte)value };
            this.write(1, tmp, 0);
        }
    }
}
