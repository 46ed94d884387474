/*
 * Reads a range of EEPROM bytes over WinUSB in one request. It sends a text command naming the
 * first and last address in hex, then optionally reads and checks a mode-message reply, and then
 * receives all the data at once. The device, the pipes and the abort handle come from
 * WinUsbEepromByteAddress.
 */
using Agilent.Physics.Logging;
using HwMgr.Devices;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;


namespace HwMgr.Addresses.Eeprom
{
    /// <summary>
    /// Provides WinUSB EEPROM format and mode message, reads in a single pass
    /// </summary>
    [XmlType("WinUsbEepromLargeRead")]
    public class WinUsbEepromLargeReadAddress : HwMgr.Addresses.Eeprom.WinUsbEepromByteAddress
    {
        /// <summary>
        /// The device that connects this address to hardware
        /// </summary>
        /// <param name="devIn"></param>
        /// <param name="abortHandle"></param>
        public WinUsbEepromLargeReadAddress(HardwareDevice devIn, EventWaitHandle abortHandle) : base(devIn, abortHandle)
        { }

        /// <summary>
        /// When null or whitespace, the mode-message check is skipped and the data is read straight
        /// after the command.
        /// </summary>
        [XmlProperty("ModeMessage")]
        public String ModeMessage { get; set; }

        protected override void ReadBytesBatch(byte[] buffer, int byteCount, int startOffset)
        {
            // Addresses are formatted as uppercase hex without a prefix. For example, startOffset
            // 16 and byteCount 32 give "SYST:RANGERD 10,2F?", since 16 + 32 - 1 = 47 = 0x2F.
            string msg = String.Format("SYST:RANGERD {0:X},{1:X}?", startOffset, startOffset + byteCount - 1);
            int numBytesRead = 0;
            m_UsbDevice.Send(msg, msg.Length, m_WritePipe, this.m_AbortHandle, IntPtr.Zero, null);
            if (!String.IsNullOrWhiteSpace(ModeMessage))
            {
                // Exactly as many bytes are read as the trimmed message has characters, and they
                // are compared ignoring case.
                int modeLength = ModeMessage.Trim().Length;
                byte[] modeBytes = new byte[modeLength];
                m_UsbDevice.Receive(modeBytes, modeLength, out numBytesRead, m_ReadPipe, m_AbortHandle, IntPtr.Zero, null);
                if (numBytesRead == modeLength)
                {
                    String readMode = System.Text.ASCIIEncoding.UTF8.GetString(modeBytes);
                    if (String.Compare(readMode, this.ModeMessage.Trim(), true) != 0)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, String.Format("WinUsbEepromLargeReadAddress.ReadBytesBatch(): Mode message does not match: {0} -- Expected: {1}", readMode, ModeMessage));
                        // On a mismatch the method returns after tracing, and the buffer is left
                        // unfilled.
                        return;
                    }
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, String.Format("WinUsbEepromLargeReadAddress.ReadBytesBatch(): Mode message length does not match: {0} -- Expected: {1}", numBytesRead, modeLength));
                    // The same applies to a short reply: it is traced, and the buffer is left
                    // unfilled.
                    return;
                }
            }
            m_UsbDevice.Receive(buffer, byteCount, out numBytesRead, m_ReadPipe, m_AbortHandle, IntPtr.Zero, null);
        }
    }
}
