/*
 * Sends SCPI-style text commands over WinUSB pipes and parses the replies as register values.
 * Every command starts with "SYST:" and the configured Command. A write appends a space and the
 * value, and a read appends "?" and converts the reply. Both go through SendAndReceiveScpi, which
 * always sends one request and then receives one reply.
 */
using HwMgr.Devices;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace HwMgr.Addresses.Usb
{
    [XmlType("WinUsbScpi")]
    public class WinUsbScpiAddress : WinUsbAddress
    {
        public readonly string COMMAND_HEADER = "SYST:";
        public WinUsbScpiAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {

        }

        [XmlProperty("command")]
        public virtual string Command { get; set; }

        [XmlProperty("hexWrite")]
        public bool HexFormatWrite { get; set; }

        [XmlProperty("hexRead")]
        public bool HexFormatRead { get; set; }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteRead; }
        }

        protected override void doWrite(ulong value)
        {
            StringBuilder sb = GetTxBufferBase();
            if (HexFormatWrite)
            {
                // Hex format gives uppercase digits with no prefix, e.g. Command "VOLT" and value
                // 255 produce "SYST:VOLT FF"; decimal format gives "SYST:VOLT 255".
                sb.AppendFormat(" {0:X}", value);
            }
            else
            {
                sb.Append(" " + value);
            }
            string rxBuf;
            int bytesReceived;
            // The reply is received and then discarded.
            this.SendAndReceiveScpi(sb, out rxBuf, out bytesReceived);
        }

        protected override void doRead(out ulong rtrn)
        {
            StringBuilder sb = GetTxBufferBase();
            sb.Append("?");
            string rxBuf;
            int bytesReceived;
            this.SendAndReceiveScpi(sb, out rxBuf, out bytesReceived);
            if (HexFormatRead)
            {
                // Convert.ToUInt64 throws a FormatException if the reply is not a number in the
                // chosen base.
                rtrn = Convert.ToUInt64(rxBuf, 16);
            }
            else
            {
                rtrn = Convert.ToUInt64(rxBuf);
            }

        }

        protected StringBuilder GetTxBufferBase()
        {
            StringBuilder sb = new StringBuilder(COMMAND_HEADER);
            sb.Append(Command);
            return sb;
        }

        protected void SendAndReceiveScpi(StringBuilder txBuf, out string rxBuf, out int bytesReceived)
        {
            m_UsbDevice.Send(txBuf.ToString(), txBuf.Length, m_WritePipe, m_AbortHandle, IntPtr.Zero, null);
            // Receive is given a limit of 64 and the same abort handle as the send.
            m_UsbDevice.Receive(out rxBuf, 64, out bytesReceived, m_ReadPipe, m_AbortHandle, IntPtr.Zero, null);
            
        }
    }
}
