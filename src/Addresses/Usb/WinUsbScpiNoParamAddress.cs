/*
 * Sends a bare SCPI command with no argument, "SYST:<Command>", as a one-byte, write-only address;
 * reads throw.
 */
using HwMgr.Devices;
using System;
using System.Text;
using System.Threading;

namespace HwMgr.Addresses.Usb
{
    [XmlType("WinUsbScpiNoParam")]
    public class WinUsbScpiNoParamAddress : WinUsbScpiAddress
    {
        public WinUsbScpiNoParamAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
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
        /// The reported size is always 1, and assignments are ignored.
        /// </summary>
        public override uint Size
        {
            get
            {
                return 1;
            }
            set
            {

            }
        }

        protected override void doRead(out ulong rtrn)
        {
            throw new NotSupportedException();
        }

        protected override void doWrite(ulong value)
        {
            // The written value is ignored; only the command text is sent, and the reply is
            // received and dropped.
            StringBuilder sb = GetTxBufferBase();
            string rxBuf;
            int bytesReceived;
            SendAndReceiveScpi(sb, out rxBuf, out bytesReceived);
        }
    }
}
