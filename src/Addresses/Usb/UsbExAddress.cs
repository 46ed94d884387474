using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{
    #region UsbPreampResetAddress
    /// <summary>
    /// Write-only register that resets the USB preamp; any non-zero write sends the system reset
    /// command, and a write of zero sends nothing.
    /// </summary>
    [XmlType("UsbPreampReset")]
    public class UsbPreampResetAddress : WinUsbAddress
    {
        /// <summary>
        /// Constructor for UsbPreampResetAddress
        /// </summary>
        /// <param name="devIn"></param>
        /// <param name="abortHandle"></param>
        public UsbPreampResetAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
        }
        /// <summary>
        /// Set default access type to Write only.
        /// </summary>
        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.WriteOnly;
            }
        }

        /// <summary>
        /// Reads are meaningless for a reset register, so the value is always reported as zero and
        /// no USB traffic occurs.
        /// </summary>
        protected override void doRead(out ulong rtrn)
        {
            rtrn = 0;
        }
        /// <summary>
        /// Perform a System Reset
        /// </summary>
        /// <param name="value"></param>
        protected override void doWrite(ulong value)
        {
            if (value != 0)
            {
                // The command is sent without reading a reply, so nothing is left queued on the
                // read pipe for the next address.
                string txBuffer = "SYST:RST";
                m_UsbDevice.Send(txBuffer, txBuffer.Length, m_WritePipe, null);
            }
        }
    }
    #endregion

    #region UsbPreampTempAddress
    /// <summary>
    /// A read only register that returns the preamp temperature.
    /// </summary>
    [XmlType("UsbPreampTemp")]
    public class UsbPreampTempAddress : WinUsbAddress
    {
        /// <summary>
        /// Constructor for UsbPreampTempAddress object.
        /// </summary>
        /// <param name="devIn"></param>
        /// <param name="abortHandle"></param>
        public UsbPreampTempAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
        }
        /// <summary>
        /// Set default access type to Read only.
        /// </summary>
        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.ReadOnly;
            }
        }

        /// <summary>
        /// Access XML scale attribute.
        /// </summary>
        [XmlProperty("scale")]
        public double Scale
        {
            get;
            set;
        }

        /// <summary>
        /// Access XML offset attribute.
        /// </summary>
        [XmlProperty("offset")]
        public double Offset
        {
            get;
            set;
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">byte to copy result to</param>
        /// <exception cref="HardwareManagerException">Thrown if read operation fails</exception>
        protected override void doRead(out ulong rtrn)
        {
            // Sends the temperature query and then reads one reply of at most 64 bytes on the read
            // pipe; the reply must come before the next command on this pipe.
            String testString = "SYST:UCTEMP?";
            m_UsbDevice.Send(testString, testString.Length, m_WritePipe, null);

            string RxBuffer;
            int sizeOut;
            m_UsbDevice.Receive(out RxBuffer, 64, out sizeOut, m_ReadPipe, null);

            double temperature;
            // If the reply does not parse, TryParse leaves temperature at 0, so a failed read
            // yields Offset / Scale rather than an error.
            Double.TryParse(RxBuffer.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out temperature);
            // Raw register value = (temperature + Offset) / Scale, truncated toward zero; e.g.
            // 35.7 with Offset 0 and Scale 0.1 gives 357. Scale of zero gives an infinite
            // quotient, so Scale must be set in XML.
            rtrn = (ulong)((temperature + Offset) / Scale);
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">byte to write</param>
        protected override void doWrite(ulong value)
        {
        }
    }
    #endregion

    #region UsbPreampOverloadThreshold
    /// <summary>
    /// A register that holds the preamp overload threshold voltage.
    /// </summary>
    [XmlType("UsbPreampOverloadThresholdVoltage")]
    public class UsbPreampOverloadThresholdVAddress : WinUsbAddress
    {
        /// <summary>
        /// Constructor for UsbPreampOverloadThresholdVAddress object.
        /// </summary>
        /// <param name="devIn"></param>
        /// <param name="abortHandle"></param>
        public UsbPreampOverloadThresholdVAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
        }
        /// <summary>
        /// Set default access type to Read only.
        /// </summary>
        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.ReadOnly;
            }
        }

        /// <summary>
        /// Access XML scale attribute.
        /// </summary>
        [XmlProperty("scale")]
        public double Scale
        {
            get;
            set;
        }

        /// <summary>
        /// Access XML offset attribute.
        /// </summary>
        [XmlProperty("offset")]
        public double Offset
        {
            get;
            set;
        }

        /// <summary>
        /// Perform the read operation.
        /// </summary>
        /// <param name="rtrn">byte to copy result to</param>
        /// <exception cref="HardwareManagerException">Thrown if read operation fails</exception>
        protected override void doRead(out ulong rtrn)
        {
            // The threshold travels as the raw bit pattern of a double inside the 64-bit register
            // value, not as a scaled integer, so callers must pack and unpack it through the same
            // overlay.
            DoubleUIntOverlay overload = new DoubleUIntOverlay();

            string testString = "SYST:OLVOLT?";
            m_UsbDevice.Send(testString, testString.Length, m_WritePipe, null);

            string RxBuffer;
            int sizeOut;
            m_UsbDevice.Receive(out RxBuffer, 64, out sizeOut, m_ReadPipe, null);

            // On a parse failure the double field stays 0.0, whose bit pattern is all zero bits,
            // so the register reads back as 0.
            Double.TryParse(RxBuffer.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out overload.DoubleField);
            rtrn = overload.UInt64Field;
        }

        /// <summary>
        /// Perform the write operation.
        /// </summary>
        /// <param name="value">byte to write</param>
        protected override void doWrite(ulong value)
        {
            // Reinterprets the written ulong as a double, the reverse of doRead.
            DoubleUIntOverlay overload = new DoubleUIntOverlay();
            overload.UInt64Field = value;
            double overloadTemp = overload.DoubleField;
            // Truncates to four decimal places before formatting; e.g. 1.23456789 becomes 1.2345.
            // Negative values round toward minus infinity, so -1.23456 becomes -1.2346.
            overloadTemp = (Math.Floor(overloadTemp * 10000) / 10000);
            // The threshold change is bracketed by ADMINSTAT 1 and ADMINSTAT 0; each command's
            // reply is read before the next is sent so replies do not pile up on the read pipe.
            string testString = "SYST:ADMINSTAT 1";
            m_UsbDevice.Send(testString, testString.Length, m_WritePipe, null);

            string RxBuffer;
            int sizeOut;
            m_UsbDevice.Receive(out RxBuffer, 64, out sizeOut, m_ReadPipe, null);

            // The double is formatted with the invariant culture, so the decimal separator in the
            // command does not depend on the thread's culture settings.
            testString = "SYST:OLVOLT " + overloadTemp.ToString(CultureInfo.InvariantCulture);

            m_UsbDevice.Send(testString, testString.Length, m_WritePipe, null);
            m_UsbDevice.Receive(out RxBuffer, 64, out sizeOut, m_ReadPipe, null);

            testString = "SYST:ADMINSTAT 0";
            m_UsbDevice.Send(testString, testString.Length, m_WritePipe, null);
            m_UsbDevice.Receive(out RxBuffer, 64, out sizeOut, m_ReadPipe, null);

        }
    }
    #endregion

    #region UsbPreampOverloadEventAddress
    /// <summary>
    /// Waits for overload events through an overlapped USB read in Ctrl; plain register reads and
    /// writes are inert. Owns a native overlapped structure that must be released through Dispose.
    /// </summary>
    [XmlType("UsbPreampOverloadEvent")]
    public class UsbPreampOverloadEventAddress : WinUsbAddress, IDisposable
    {
        // Private implementation
        private AutoResetEvent m_ReadEvent = null;

        // Overlapped structure
        private unsafe System.Threading.NativeOverlapped* m_Overlap;
        /// <summary>
        /// Pointer form of m_Overlap handed to the overlapped receive; it stays valid until Dispose
        /// frees the structure.
        /// </summary>
        private IntPtr m_OverlapPtr;

        // Dispose pattern
        private bool m_Disposed;
        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="devIn"></param>
        /// <param name="abortHandle"></param>
        public unsafe UsbPreampOverloadEventAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            // Auto-reset so each completion callback releases exactly one waiting Ctrl call.
            m_ReadEvent = new AutoResetEvent(false);

            // UnsafePack pins the overlapped structure and routes completion to
            // TaskCompletionCallback; it must later be unpacked and freed exactly once, which the
            // m_Disposed flag ensures.
            m_Overlap = (new Overlapped()).UnsafePack(TaskCompletionCallback, null);
            m_OverlapPtr = new IntPtr(m_Overlap);
        }
        /// <summary>
        /// Set default access type..
        /// </summary>
        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.ReadOnly;
            }
        }
        /// <summary>
        /// XML scale conversion
        /// </summary>
        [XmlProperty("scale")]
        public double Scale
        {
            get;
            set;
        }
        /// <summary>
        /// Dispose the object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);  // Prevent finalizer from being called
        }
        /// <summary>
        /// Issue a CTRL command to the device.  This is a blocking call and is executed in a separate thread.
        /// </summary>
        /// <param name="function">Function code to call - device specific</param>
        /// <param name="data">Data to/from device</param>
        /// <returns>0 is success, error code otherwise</returns>
        public override int Ctrl(int function, ref object data)
        {
            // Blocks until a reply arrives, the completion event fires, or the abort handle is
            // signalled; function and the incoming data are ignored.
            int result = 0;
            string RxBuffer;
            int sizeOut;
            if (!m_UsbDevice.Receive(out RxBuffer, 64, out sizeOut, m_ReadPipe, m_AbortHandle, m_OverlapPtr, new WaitHandle[] { m_ReadEvent, m_AbortHandle }))
            {
                // The receive failed or was interrupted, so the Win32 error code decides whether
                // the wait ends quietly or throws.
                result = Marshal.GetLastWin32Error();
                switch (result)
                {
                    // Pending I/O, a disconnected device and general failures cancel outstanding
                    // I/O and return the error code to the caller instead of throwing, so an abort
                    // or an unplugged device ends the wait.
                    case Win32ApiConstants.Error_Io_Pending:
                    case 1167: // The device is not connected.
                    case 22: // GEN_FAILURE - This error typically happens when the device is physically removed from system.
                    case 31: // GEN_FAILURE
                        m_UsbDevice.CancelIo();
                        break;
                    default:
                        // Any other error code is treated as a fault and thrown.
                        throw new HardwareManagerException("UsbPreampOverloadEventAddress::doRead");
                }
            }
            else
            {
                double overload;
                // A reply that does not parse yields 0, so data becomes 0 rather than an error.
                Double.TryParse(RxBuffer.ToString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out overload);
                // The event value is divided by Scale and truncated; e.g. 2.5 with Scale 0.5 gives
                // 5.
                data = (ulong)(overload / Scale);
            }
            return result;
        }
        /// <summary>
        /// Dispose the device.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual unsafe void Dispose(bool disposing)
        {
            // Guards against freeing the overlapped structure twice when Dispose is called more
            // than once.
            if (!m_Disposed)
            {
                if (disposing)
                {
                    m_ReadEvent = null;   // Release the reference.
                }
                // The native overlapped memory is released whether or not disposing is true,
                // because it is unmanaged and must not leak.
                Overlapped.Unpack(m_Overlap);
                Overlapped.Free(m_Overlap);
                m_Disposed = true;

            }
        }
        /// <summary>
        /// Perform a read operation.  This functions is overridden to prevent use of it by the system.
        /// </summary>
        /// <param name="rtrn"></param>
        protected override void doRead(out ulong rtrn)
        {
            rtrn = 0;
        }
        /// <summary>
        /// Perform a write operation.  This function is overridden to prevent use of it by the system.
        /// </summary>
        /// <param name="value"></param>
        protected override void doWrite(ulong value)
        {
            // Ignored
        }
        /// <summary>
        /// Overlapped callback routine
        /// </summary>
        unsafe void TaskCompletionCallback(UInt32 errorCode, UInt32 numBytes, System.Threading.NativeOverlapped* overlapped)
        {
            // Unblock Ctrl
            m_ReadEvent.Set();
        }
    }
    #endregion

    #region WinUsbAddress
    /// <summary>
    /// Base address class for USB devices.  This class can be used to access USB backdoor FPGA registers.  It implements the
    /// vread and vwrite function that are used by the simulation syste, and it also implements a protected, overridable doRead
    /// and doWrite that allow sub classes to define more specialized addresses.
    /// </summary>
    public abstract class WinUsbAddress : UsbAddress
    {
        /// <summary>
        /// Maximum packet size
        /// </summary>
        public const int MAX_PACKET_SIZE = 64;
        /// <summary>
        /// USB device object.
        /// </summary>
        protected WinUsbDevice m_UsbDevice;
        /// <summary>
        /// Read pipe
        /// </summary>
        protected byte m_ReadPipe;
        /// <summary>
        /// m_ReadPipe was set in XML
        /// </summary>
        protected bool m_ReadPipeSet;
        /// <summary>
        /// Write pipe
        /// </summary>
        protected byte m_WritePipe;
        /// <summary>
        /// Write pipe was set in XML
        /// </summary>
        protected bool m_WritePipeSet;
        /// <summary>
        /// This constructor will set the register size as 8 bytes.
        /// </summary>
        public WinUsbAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            // m_UsbDevice is null when the device is not a WinUsbDevice; every Send or Receive
            // then fails with a null reference.
            m_UsbDevice = devIn as WinUsbDevice;
            // All USB addresses default to 8-byte registers; the XML size attribute can override
            // this.
            Size = 8;
        }
        /// <summary>
        /// Get register size.
        /// </summary>
        [XmlProperty("size")]
        public override UInt32 Size
        {
            get;
            set;
        }
        /// <summary>
        /// Get read pipe number.
        /// </summary>
        [XmlProperty("readpipe")]
        public byte ReadPipe
        {
            get
            {
                return m_ReadPipe;
            }
            set
            {
                m_ReadPipeSet = true;
                // Only the low 4 bits are kept as the endpoint number, and bit 7 is set to mark an
                // IN endpoint; e.g. 0x02 becomes 0x82.
                m_ReadPipe = (byte)((value & 0xF) | 0x80);
            }
        }
        /// <summary>
        /// Get write pipe number.
        /// </summary>
        [XmlProperty("writepipe")]
        public byte WritePipe
        {
            get
            {
                return m_WritePipe;
            }
            set
            {
                m_WritePipeSet = true;
                // Only the low 4 bits are kept with bit 7 clear, giving an OUT endpoint; e.g. 0x12
                // becomes 0x02.
                m_WritePipe = (byte)(value & 0xF);
            }
        }
        /// <summary>
        /// Initialize the address.
        /// </summary>
        public override void Init()
        {

            base.Init();

            // Ensure at least one pipe is defined.  If write pipe is defined and read pipe is not
            // then read pipe will be the same as write pipe.
            if (!m_WritePipeSet)
                HardwareManager.ReportError("WinUsbAddress: writepipe must be defined for all access types");

            if (!m_ReadPipeSet)
            {
                // Access 0 is treated like a read type here, so an unset read pipe is reported as
                // an error for it as well.
                if (this.Access == AccessType.ReadOnly || this.Access == 0)
                    HardwareManager.ReportError("WinUsbAddress: readpipe not set, must be defined for read types");
            }

            // After the checks, a missing read pipe reuses the write pipe number, including its
            // cleared direction bit.
            if (!m_ReadPipeSet)
                m_ReadPipe = m_WritePipe;
        }
        /// <summary>
        /// Read a byte from an address.
        /// </summary>
        /// <param name="rtrn">Location to copy results to</param>
        protected override void vread(out byte rtrn)
        {
            // The narrower read overloads all go through the 64-bit doRead and truncate, keeping
            // only the low bits.
            ulong temp;
            doRead(out temp);
            rtrn = (byte)temp;
        }
        /// <summary>
        /// Read a UInt16 from an address.
        /// </summary>
        /// <param name="rtrn">Location to copy results to</param>
        protected override void vread(out UInt16 rtrn)
        {
            ulong temp;
            doRead(out temp);
            rtrn = (UInt16)temp;
        }
        /// <summary>
        /// Read a UInt32 from an address.
        /// </summary>
        /// <param name="rtrn">Location to copy results to</param>
        protected override void vread(out UInt32 rtrn)
        {
            ulong temp;
            doRead(out temp);
            rtrn = (UInt32)temp;
        }
        /// <summary>
        /// Read a UInt64 from an address.
        /// </summary>
        /// <param name="rtrn">Location to copy results to</param>
        protected override void vread(out UInt64 rtrn)
        {
            doRead(out rtrn);
        }
        /// <summary>
        /// Perform the device specific read operation.
        /// </summary>
        /// <param name="rtrn">Location to copy results to</param>
        protected abstract void doRead(out ulong rtrn);
        /// <summary>
        /// Perform the device specific write operation.
        /// </summary>
        /// <param name="value"></param>
        protected abstract void doWrite(ulong value);
        /// <summary>
        /// Write a byte to an address.
        /// </summary>
        /// <param name="value"></param>
        protected override void vwrite(byte value)
        {
            // Every write width widens to ulong so subclasses handle a single doWrite.
            doWrite(value);
        }
        /// <summary>
        /// Write a UInt16 to an address.
        /// </summary>
        /// <param name="value"></param>
        protected override void vwrite(UInt16 value)
        {
            doWrite(value);
        }
        /// <summary>
        /// Write a UInt32 to an address.
        /// </summary>
        /// <param name="value"></param>
        protected override void vwrite(UInt32 value)
        {
            doWrite(value);
        }
        /// <summary>
        /// Write a UInt64 to an address.
        /// </summary>
        /// <param name="value"></param>
        protected override void vwrite(UInt64 value)
        {
            doWrite(value);
        }
    }
    #endregion
}
