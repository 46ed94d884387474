/*
 * Reads a SCPI reply as a float or double by sending "SYST:<Command>?" and parsing the returned
 * text with the invariant culture.
 */
using HwMgr.Devices;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace HwMgr.Addresses.Usb
{
    [XmlType("WinUsbScpiFloatingPt")]
    public class WinUsbScpiFloatingPtAddress : WinUsbScpiAddress
    {
        public WinUsbScpiFloatingPtAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            // Sets the inherited floating-point flag when the object is built, before any read
            // takes place.
            m_UsesFloatingPointNumbers = true;
        }

        protected override void vread(out float rtrn)
        {
            // Parse uses the invariant culture, matching the dot decimal separator in the reply.
            rtrn = Single.Parse(GetReturnString(), CultureInfo.InvariantCulture);
        }

        protected override void vread(out double rtrn)
        {
            rtrn = Double.Parse(GetReturnString(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sends the query and returns the raw reply text; the caller's Parse throws a
        /// FormatException if that text is not numeric.
        /// </summary>
        private string GetReturnString()
        {
            StringBuilder sb = GetTxBufferBase();
            sb.Append("?");
            string rxBuf;
            int bytesReceived;
            SendAndReceiveScpi(sb, out rxBuf, out bytesReceived);
            return rxBuf;
        }
    }
}
