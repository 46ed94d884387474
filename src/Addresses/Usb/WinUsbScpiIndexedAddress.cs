/*
 * Adds an integer index to the SCPI command, sending "SYST:<Command> index,value" for writes and
 * "SYST:<Command> index?" for reads.
 */
using HwMgr.Devices;
using System;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace HwMgr.Addresses.Usb
{
    [XmlType("WinUsbScpiIndexed")]
    public class WinUsbScpiIndexedAddress : WinUsbScpiAddress
    {

        public WinUsbScpiIndexedAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {

        }

        [XmlProperty("index")]
        public int Index { get; set; }

        protected override void doWrite(ulong value)
        {
            StringBuilder sb = GetTxBufferBase();
            if (HexFormatWrite)
            {
                // Both the index and the value use uppercase hex, e.g. Index 3 and value 26 give
                // "SYST:CMD 3,1A"; the decimal form gives "3,26".
                sb.AppendFormat(" {0:X},{1:X}", Index, value);
            }
            else
            {
                sb.AppendFormat(" {0},{1}", Index, value);
            }
            string rxBuf;
            int bytesReceived;
            SendAndReceiveScpi(sb, out rxBuf, out bytesReceived);
        }

        protected override void doRead(out ulong rtrn)
        {
            StringBuilder sb = GetTxBufferBase();
            // HexFormatWrite, not HexFormatRead, decides both how the index is written here and,
            // further down, whether the reply is parsed as hex.
            if (HexFormatWrite)
            {
                sb.AppendFormat(" {0:X}?", Index);
            }
            else
            {
                sb.AppendFormat(" {0}?", Index);
            }
            string rxBuf;
            int bytesReceived;
            this.SendAndReceiveScpi(sb, out rxBuf, out bytesReceived);
            if (HexFormatWrite)
            {
                // A reply that is not a valid number in the chosen base throws a FormatException.
                rtrn = Convert.ToUInt64(rxBuf, 16);
            }
            else
            {
                rtrn = Convert.ToUInt64(rxBuf);

            }
        }
    }
}
