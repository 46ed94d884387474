using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System.IO;

using HwMgr.Latches;


namespace HwMgr.Devices
{
  /// <summary>
  /// Devices enumerated by WinUSB
  /// </summary>
  [System.Security.SuppressUnmanagedCodeSecurity]
  public unsafe class WinUsbDevice : UsbDevice, IDisposable
  {
    //--------------------------------------//
    // Win32 native method access via P/Invoke

    public sealed class WinUsbHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
      public WinUsbHandle() : base(true) { }

      [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.MayFail)]
      protected override bool ReleaseHandle()
      {
        // The interface handle owns only the WinUSB interface; the underlying file handle is held
        // and disposed separately in m_Win32Handle.
        return WinUsb_Free(handle);
      }
    }

    //---
    // note: DeviceHandle is actually defined as an SafeFileHandle, but its WinUsbHandle to all code.
    [DllImport("winusb.dll", SetLastError = true, CharSet = CharSet.Auto)]
    protected static extern bool WinUsb_Initialize([In] SafeFileHandle DeviceHandle, out WinUsbHandle InterfaceHandle);

    /// <summary>
    /// Takes a raw IntPtr rather than WinUsbHandle because ReleaseHandle passes the wrapped handle
    /// value directly.
    /// </summary>
    [DllImport("winusb.dll", SetLastError = true, CharSet = CharSet.Auto)]
    protected static extern bool WinUsb_Free([In] IntPtr InterfaceHandle);

    //---
    [DllImport("winusb.dll", SetLastError = true, CharSet = CharSet.Auto)]
    protected static extern bool WinUsb_WritePipe([In] WinUsbHandle DeviceHandle, [In] byte PipeID,
                                                  [In, MarshalAs(UnmanagedType.LPArray)] byte[] Buffer,
                                                  [In] uint BufferLength, out uint LengthTransferred, [In] IntPtr Overlapped);

    /// <summary>
    /// IntPtr overload lets callers pass pinned memory from AutoPin instead of having the
    /// marshaller copy a managed array.
    /// </summary>
    [DllImport("winusb.dll", SetLastError = true, CharSet = CharSet.Auto)]
    protected static extern bool WinUsb_WritePipe([In] WinUsbHandle DeviceHandle, [In] byte PipeID,
                                                  [In] IntPtr Buffer, [In] uint BufferLength, out uint LengthTransferred,
                                                  [In] IntPtr Overlapped);

    //---
    [DllImport("winusb.dll", SetLastError = true, CharSet = CharSet.Auto)]
    protected static extern bool WinUsb_ReadPipe([In] WinUsbHandle DeviceHandle, [In] byte PipeID,
                                                 [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 3)]
                                                  Byte[] Buffer, [In] uint BufferLength, out uint LengthTransferred, [In] IntPtr Overlapped);

    /// <summary>
    /// Buffer is written in place by the driver, so it must stay pinned until the overlapped read
    /// completes, not just until this call returns.
    /// </summary>
    [DllImport("winusb.dll", SetLastError = true, CharSet = CharSet.Auto)]
    protected static extern bool WinUsb_ReadPipe([In] WinUsbHandle DeviceHandle, [In] byte PipeID,
                                                 [In, Out] IntPtr Buffer, [In] uint BufferLength, out uint LengthTransferred, [In] IntPtr Overlapped);


    /// <summary>
    /// Called only after the completion event fires, so Wait=true returns at once with the final
    /// byte count.
    /// </summary>
    [DllImport("winusb.dll", SetLastError = true, CharSet = CharSet.Auto)]
    protected static extern bool WinUsb_GetOverlappedResult([In] WinUsbHandle DeviceHandle, [In] IntPtr Overlap, out uint NumBytesTransferred, [In] bool Wait);

    [DllImport("winusb.dll", SetLastError = true, CharSet = CharSet.Auto)]
    protected static extern bool WinUsb_FlushPipe([In] WinUsbHandle DeviceHandle, [In] byte PipeId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelIoEx([In] SafeFileHandle FileHandle, [In] IntPtr Overlapped);
    //--------------------------------------//

    //
    protected NativeOverlapped* m_Overlap = null;
    protected IntPtr m_OverlapPtr = new IntPtr();
    protected AutoResetEvent m_CompleteEvent = null;

    /// <summary>
    /// Appended as the last '#' component of the device path in ConnectToUsbDevice.
    /// </summary>
    const string WIN_USB_GUID = "{a5dcbf10-6530-11d2-901f-00c04fb951ed}";

    //------
    // implement dispose logic
    private bool m_Disposed = false;


    //
    private string m_Guid = null;
    private string m_Identifier = null;

    //
    private SafeFileHandle m_Win32Handle = null;

    // Revision range description for the target device
    private XElement m_RevisionXml = null;

    /// <summary>
    /// Throws if no latchfile element is present; deviceid and guid elements are required, and
    /// their absence gives a null reference.
    /// </summary>
    public WinUsbDevice(string nameIn, string assemblyIdIn, XElement xmlDesc, string xmlPath) : base(nameIn, assemblyIdIn)
    {
      m_Identifier = xmlDesc.Element("deviceid").Value;
      m_Guid = xmlDesc.Element("guid").Value;

      Double timeout;

      // Build latch file list from the XML
      //
      m_LatchFiles = ReadLatchFiles(xmlDesc, xmlPath, "WIN USB Device - ");

      m_RevisionXml = xmlDesc.Element("revision");

      // get timeout value if present
      XElement timeoutElem = xmlDesc.Element("timeout");

      // check to see if timeout is being overridden from the default
      // if yes, read it and set m_Timeout property
      if (timeoutElem != null && Double.TryParse(timeoutElem.Value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out timeout)) {
        // Timeout is in seconds and is handed to TryOpenDevice as the retry window.
        m_Timeout = timeout;
      } else { //default value
        // A missing or unparsable timeout falls back to 20 seconds.
        m_Timeout = 20;
      }

      // prepare AsyncComplete
      //
      m_CompleteEvent = new AutoResetEvent(false);
      // One overlapped structure is packed per device and reused for every pipe transfer; its
      // callback signals m_CompleteEvent.
      m_Overlap = new Overlapped().UnsafePack(TaskCompletionCallback, null);
      // Kept as IntPtr so the P/Invoke overloads and GetOverlappedResult all see the same native
      // address.
      m_OverlapPtr = (IntPtr)m_Overlap;
    }

    //----
    //
    //

    public override String Identifier
    {
      get { return m_Identifier; }
    }



    private double m_Timeout
    {
      get;
      set;
    }

    #region IDisposable Members
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public SafeFileHandle GetWin32Handle()
    {
      return m_Win32Handle;
    }
    public void SetWin32Handle(SafeFileHandle handle)
    {
      m_Win32Handle = handle;
    }
    #endregion

    #region Device Open/Close/Properties

    public override UsbDevice ConnectToUsbDevice(DeviceString devString)
    {
      WinUsbHandle winusbHandle;
      var deviceFilePath = new StringBuilder();
      m_DeviceString = devString;

      deviceFilePath.Append(@"\\?\");

      // Builds a path such as \\?\Bus#Device#ID#{guid}; for a two-part device string ID is empty,
      // giving an empty component between the separators.
      deviceFilePath.AppendFormat("{0}#{1}#{2}#{3}", m_DeviceString.Bus, m_DeviceString.Device, m_DeviceString.ID, WIN_USB_GUID);

      SafeFileHandle win32Handle;
      // On failure the reasons have already been reported by TryOpenDevice.
      if (!TryOpenDevice(deviceFilePath, m_Timeout, out win32Handle)) return null;

      // Initialize WinUSB on this device
      if (!WinUsb_Initialize(win32Handle, out winusbHandle))
      {
        Marshal.GetLastWin32Error();
        // The file handle is released here because no WinUSB handle yet owns the device.
        win32Handle.Dispose();
        return null;
      }

      // Device opened successfully
      m_Win32Handle = win32Handle;
      m_Handle = winusbHandle;

      // Binding routes overlapped completions for this handle to the thread pool, which invokes
      // TaskCompletionCallback; without it WaitForCompletion never wakes.
      ThreadPool.BindHandle(win32Handle);

      m_IsConnected = true;
      // The suffix is appended to latch names in CheckRevision, so it must be set before revision
      // checks run.
      m_ExtensionString = new SuffixAllocator(AssemblyId).GetSuffix();
      return this;
    }


    private static Boolean TryOpenDevice(StringBuilder devicePath, double? timeout, out SafeFileHandle fileHandle)
    {
      Boolean opened;

      DateTime startTime = DateTime.Now;
      DateTime elapsedTime = startTime;

      // A null timeout means retry forever while the file is absent.
      TimeSpan openTimeout = timeout != null ? TimeSpan.FromSeconds((double) timeout) : TimeSpan.MaxValue;

      const int MIN_OPEN_TRIES = 25;      // We want to try a sufficient number of times to accomodate high system load.
      var tries = 0;
      do
      {
        const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        fileHandle = HardwareDevice.CreateFile(
            devicePath.ToString(),                        // full device name.
            FileAccess.ReadWrite,                         // read & write
            FileShare.None,                               // no sharing,
            IntPtr.Zero,                                  // default security attributes
            FileMode.Open,                                // device exists
            FILE_FLAG_OVERLAPPED | FILE_ATTRIBUTE_NORMAL, // async/overlapped I/O (required for older drivers)
            IntPtr.Zero);                                 // no template file
        ++tries;
        opened = fileHandle != null && !fileHandle.IsInvalid;

        if (opened)
          break;

        int win32Error = Marshal.GetLastWin32Error();

        // The main reason we try again if GetLastWin32Error == ERROR_FILE_NOT_FOUND,
        // is because there is a race condition between the reconnect and the opimized VISA scans.
        //
        const int ERROR_FILE_NOT_FOUND = 0x00000002;
        // Any error other than file-not-found is treated as final and stops retrying at once.
        if (win32Error != ERROR_FILE_NOT_FOUND)
        {
          HardwareManager.ReportError(String.Format("Error opening \"{0}\": Win32 error code 0x{1:X8}", devicePath, win32Error));
          break;
        }

        elapsedTime = DateTime.Now;

        // Both conditions are required: with a 20 second timeout and 200 ms sleeps, the loop stops
        // after about 100 tries; with a zero timeout it still makes 25 tries, about 5 seconds.
        if (((elapsedTime - startTime) >= openTimeout) && (tries >= MIN_OPEN_TRIES))
          break;

        Thread.Sleep(200);
      } while (true);

      if (!opened)
        HardwareManager.ReportError(String.Format("Failed to open \"{0}\" after {1} tries over {2} seconds", devicePath, tries, (elapsedTime - startTime).TotalSeconds));

      return opened;
    }


    public override bool RemoveUsbDevice()
    {
      if (!ReleaseConnection())
      {
        return false;
      }
      // The WinUSB interface handle is freed before the file handle it was initialised on.
      m_Win32Handle.Dispose();
      return true;
    }

    /// <summary>
    /// Appends to the existing identifier rather than replacing it; repeated calls keep growing it.
    /// </summary>
    public void BuildDeviceId(string id) { m_Identifier += id; }
    public void SetGuid(string guid) { m_Guid = guid; }

    //----------------------------------------
    // Basic read/write to WinUSB endpoints
    //
    //  NOTE - This class is implemented with Synchronous methods, 
    //         although asynchronous methods are available.
    //         These Synchronous methods are a facade - Wrapper for an underlying async-usage
    //         model.  I.e. all callers will see different types of exceptions reported.
    //

    internal Boolean Send(string TxBuffer, int TxBufferLen, byte writePipe, EventWaitHandle abortHandle = null, IntPtr overlap = default(IntPtr), WaitHandle[] overlapEvents = null)
    {
      // The overlap and overlapEvents arguments are not forwarded, so this overload always uses
      // the device's own overlapped structure and default wait handles.
      return Send(Encoding.ASCII.GetBytes(TxBuffer), TxBufferLen, writePipe, abortHandle);
    }

    //          BEWARE: Ensure supplied buffer is large enough (dev criteria)
    internal Boolean Send(object TxBuffer, int TxBufferLen, byte writePipe, EventWaitHandle abortHandle = null, IntPtr overlap = default(IntPtr),
        WaitHandle[] overlapEvents = null)
    {
      Boolean bResult;
      uint LengthTransferred;


      // The buffer stays pinned for the whole using block, which covers the wait for an
      // asynchronous write to finish.
      using (var buffer = new AutoPin(TxBuffer))
      {
        // We MUST use a core overlap structure in all ReadPipe/WritePipe operations.
        //
        if (overlap == default(IntPtr))
          overlap = m_OverlapPtr;

        bResult = WinUsb_WritePipe((WinUsbHandle)m_Handle, writePipe, buffer.Ptr, (uint) TxBufferLen, out LengthTransferred, overlap);

        const int ERROR_IO_PENDING = 997;
        // ERROR_IO_PENDING is the normal result for overlapped I/O; only then is a wait needed.
        // Any other failure returns false immediately.
        if (!bResult && Marshal.GetLastWin32Error() == ERROR_IO_PENDING)
          bResult = WaitForCompletion(out LengthTransferred, abortHandle, overlapEvents);
      }

      return bResult;
    }

    internal Boolean Receive(out string RxBuffer, int RxBufferLen, out int RxTransferred, byte readPipe, EventWaitHandle abortHandle = null, IntPtr overlap = default(IntPtr),
        WaitHandle[] overlapEvents = null)
    {
      var buffer = new Byte[RxBufferLen];
      var bResult = Receive(buffer, RxBufferLen, out RxTransferred, readPipe, abortHandle, overlap, overlapEvents);

      // Only the bytes actually transferred are decoded, so a short read yields a shorter string.
      RxBuffer = Encoding.ASCII.GetString(buffer, 0, RxTransferred);

      return bResult;
    }

    /// <summary>
    /// Perform a "pipe-read" on the attached Usb Device.
    /// The pipe is specified by the supplied value of readpipe
    /// </summary>
    /// <param name="AutoPinBuffer">A source of pinned memory - this is typically not a user-created object</param>
    /// <param name="RxBufferLen">The size of the provided buffer, in bytes</param>
    /// <param name="RxTransferred">The count of bytes that were actually read from the device</param>
    /// <param name="readPipe">The pipe-id used to do the read operation to the usb device</param>
    /// <param name="abortHandle">A Winsdows Event Object</param>
    /// <param name="overlap"></param>
    /// <param name="overlapEvents"></param>
    /// <returns>A boolean, indicating success</returns>
    internal Boolean Receive(object AutoPinBuffer, int RxBufferLen, out int RxTransferred, byte readPipe, EventWaitHandle abortHandle = null, IntPtr overlap = default(IntPtr),
        WaitHandle[] overlapEvents = null)
    {
      Boolean bResult;
      uint LengthTransferred;



      using (var buffer = new AutoPin(AutoPinBuffer))
      {
        // We MUST use a core overlap structure in all ReadPipe/WritePipe operations.
        //
        if (overlap == default(IntPtr))
          overlap = m_OverlapPtr;

        bResult = WinUsb_ReadPipe((WinUsbHandle)m_Handle, readPipe, buffer.Ptr, (uint) RxBufferLen, out LengthTransferred, overlap);
        const int ERROR_IO_PENDING = 997;
        if (!bResult && Marshal.GetLastWin32Error() == ERROR_IO_PENDING)
        {
          bResult = WaitForCompletion(out LengthTransferred, abortHandle, overlapEvents);

          // A failed or aborted wait flushes the read pipe so stale data is not returned by the
          // next read.
          if (!bResult)
            WinUsb_FlushPipe((WinUsbHandle)m_Handle, readPipe);
        }
      }

      // If the call failed without pending, LengthTransferred is whatever the driver reported for
      // the failed call.
      RxTransferred = (int) LengthTransferred;
      return bResult;
    }


    // Exposes the device's I/O cancellation
    internal Boolean CancelIo()
    {
      return HardwareDevice.CancelIo(m_Win32Handle);
    }
    #endregion
    //-----
    // dispose implementation
    protected unsafe virtual void Dispose(bool disposing)
    {
      if (!m_Disposed)
      {
        if (disposing)
          m_CompleteEvent = null;

        // The structure must be unpacked and freed exactly once; m_Disposed guards repeated calls.
        Overlapped.Unpack(m_Overlap);
        Overlapped.Free(m_Overlap);

        m_Disposed = true;
      }
    }

    private unsafe bool WaitForCompletion(out uint lenTransferred, EventWaitHandle abortHandle, WaitHandle[] waitHandles = null)
    {
      bool bResult = false;
      const int WAIT_OBJECT_0 = 0;
      const int WAIT_FAILED = -1;
      lenTransferred = 0;

      if (waitHandles == null)
      {
        if (abortHandle != null)
        {
          waitHandles = new WaitHandle[2];
          waitHandles[0] = m_CompleteEvent;
          waitHandles[1] = abortHandle;
        }
        else
        {
          waitHandles = new WaitHandle[1];
          waitHandles[0] = m_CompleteEvent;
        }
      }
      {
        // Index 0 is always the completion event; index 1 is the abort handle when supplied, which
        // makes the result false.
        switch (WaitHandle.WaitAny(waitHandles))
        {
        case WAIT_OBJECT_0:
          // Results are always read from m_OverlapPtr, even when a caller supplied a different
          // overlap to Send or Receive.
          bResult = WinUsb_GetOverlappedResult((WinUsbHandle)m_Handle, m_OverlapPtr, out lenTransferred, true);
          break;
        case WAIT_OBJECT_0 + 1:
        case WAIT_FAILED:
          // Cancel the pending transfer and wait until it has finished before the buffer and
          // overlap are released or reused.
          uint abortedLen;
          CancelIoEx(m_Win32Handle, IntPtr.Zero);
          waitHandles[0].WaitOne();
          WinUsb_GetOverlappedResult((WinUsbHandle)m_Handle, m_OverlapPtr, out abortedLen, true);
          bResult = false;
          break;
        }
      }
      return bResult;
    }

    private void TaskCompletionCallback(UInt32 errorCode, UInt32 numBytes, NativeOverlapped* overlapped)
    {
      // Null after Dispose(true), so a late completion does nothing.
      if (m_CompleteEvent != null)
        m_CompleteEvent.Set();
    }

    public override void MoveConnectionTo(UsbDevice targetDevice)
    {
      var winUsbTarget = targetDevice as WinUsbDevice;
      if (winUsbTarget == null)
        throw new HardwareManagerException("WinUsbDevice.MoveConnectionTo(UsbDevice): Invalid target, expect derived WinUsbDevice");

      if (m_IsConnected)
      {
        winUsbTarget.m_Win32Handle = m_Win32Handle;
        m_Win32Handle = null;
      }
      MoveConnection(winUsbTarget);
    }

    public override bool CheckRevision(List<LatchBase> devLatches)
    {
      return CheckRevision(m_RevisionXml, devLatches);
    }

  }
}
