using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32.SafeHandles;

namespace HwMgr.Devices
{
    /// <summary>
    /// A PCI board opened through its driver as the device file driver name + instance. Memory
    /// accesses go to the mapped region through the driver's register read and write controls;
    /// in simulation the region is RAM, and a card without a region keeps its values by offset.
    /// The optional extension device (a non-transparent bridge or a CRFS serial bridge) is built
    /// from the description's extension element.
    /// </summary>
    public class PciDevice : HardwareDevice
    {
        /// <summary>
        /// Driver register read: the offset goes in as 4 bytes, the value comes back.
        /// </summary>
        private const uint ReadControlCode = 0x22600C;
        /// <summary>
        /// Driver register write: an 8-byte offset followed by the value.
        /// </summary>
        private const uint WriteControlCode = 0x22A010;

        private readonly string m_DevicePath;
        private uint m_Instance;
        private readonly SafeFileHandle m_DeviceId;
        private HardwareDevice m_ExtensionInfo;
        private uint m_RegionOffset;
        private byte[] m_SimulatedRegion;
        private readonly Dictionary<int, ulong> m_SimulatedValues = new Dictionary<int, ulong>();
        private readonly object m_IoLock = new object();
        private readonly ManualResetEvent m_CompleteEvent = new ManualResetEvent(false);
        private readonly IntPtr m_OverlapPtr;

        /// <summary>
        /// Opens the device file; HardwareFound tells whether the board answered. Nothing here
        /// needs the board's PCI location, so addrHelper is not asked for it.
        /// </summary>
        public unsafe PciDevice(string nameIn, string driverIn, uint instanceIn, string assemblyIdIn, int revisionIn,
                                PciDeviceAddressHelper addrHelper)
            : base(nameIn, assemblyIdIn)
        {
            m_DevicePath = driverIn;
            m_Instance = instanceIn;
            BoardRevision = revisionIn;
            m_DeviceId = CreateFile(driverIn + instanceIn, FileAccess.ReadWrite, FileShare.ReadWrite, IntPtr.Zero,
                                    FileMode.Open, Win32ApiConstants.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            HardwareFound = !m_DeviceId.IsInvalid;
            if (HardwareFound)
            {
                // Completions of every overlapped control on this handle run their packed
                // callbacks on the thread pool.
                ThreadPool.BindHandle(m_DeviceId);
                m_OverlapPtr = new IntPtr(new Overlapped().UnsafePack(TaskCompletionCallback, null));
            }
        }

        #region Properties
        public uint Instance
        {
            get { return m_Instance; }
        }

        public string DevicePath
        {
            get { return m_DevicePath; }
        }

        /// <summary>
        /// The open device file; invalid when the board was not found.
        /// </summary>
        public SafeFileHandle DeviceId
        {
            get { return m_DeviceId; }
        }

        /// <summary>
        /// The extension device built by SetExtensionInfo, or null.
        /// </summary>
        public HardwareDevice ExtensionInfo
        {
            get { return m_ExtensionInfo; }
        }

        public uint PciMarkerCount { get; set; }

        public uint PciMarkerOffset { get; set; }

        /// <summary>
        /// "_" followed by the instance, for example "_0".
        /// </summary>
        public override string ExtensionString
        {
            get { return "_" + m_Instance; }
        }
        #endregion

        /// <summary>
        /// Maps the memory region of the board. Accesses are made relative to the region; in
        /// simulation the region is RAM of the given size.
        /// </summary>
        public void MapPciRegion(uint basePhysicalAddress, uint size, uint offset)
        {
            m_RegionOffset = offset;
            if (Simulated)
            {
                m_SimulatedRegion = new byte[size];
            }
        }

        /// <summary>
        /// Builds the extension device that extension/@type names ("nontransparentbridge" or
        /// "crfsserial") and fills its XML properties from the element.
        /// </summary>
        public bool SetExtensionInfo(XElement extensionXml, out string[] errors)
        {
            string type = extensionXml.Attribute("type").Value;
            if (type == "nontransparentbridge")
            {
                m_ExtensionInfo = new NonTransparentBridgeDevice(this);
            }
            else if (type == "crfsserial")
            {
                m_ExtensionInfo = new CrfsSerialDevice(this);
            }
            else
            {
                errors = new string[] { String.Format("Unknown extension type {0} for device {1}", type, Name) };
                return false;
            }
            if (Simulated)
            {
                m_ExtensionInfo.ForceSimulationMode();
            }
            return HardwareManager.ParseXmlToProperty(m_ExtensionInfo, m_ExtensionInfo.GetType(), extensionXml, out errors);
        }

        /// <summary>
        /// Moves a simulated board to another bus, which becomes its instance.
        /// </summary>
        public void SetPciBusForSimulation(uint bus)
        {
            m_Instance = bus;
        }

        #region Driver controls
        public bool DeviceIoControl(uint ioControlCode, object inBuffer, uint inSize)
        {
            return DeviceIoControl(ioControlCode, inBuffer, inSize, null, 0);
        }

        public bool DeviceIoControl(uint ioControlCode, object inBuffer, uint inSize, object outBuffer, uint outSize)
        {
            return DeviceIoControl(ioControlCode, inBuffer, inSize, outBuffer, outSize, Win32ApiConstants.Infinite);
        }

        /// <summary>
        /// Sends a control and waits for it up to timeout milliseconds; a control that does not
        /// finish in time is cancelled.
        /// </summary>
        public bool DeviceIoControl(uint ioControlCode, object inBuffer, uint inSize, object outBuffer, uint outSize,
                                    int timeout)
        {
            lock (m_IoLock)
            {
                m_CompleteEvent.Reset();
                return DeviceIoControl(ioControlCode, inBuffer, inSize, outBuffer, outSize, m_OverlapPtr,
                                       new WaitHandle[] { m_CompleteEvent }, timeout, true);
            }
        }

        /// <summary>
        /// Sends a control with the caller's overlapped structure. With wait set, the call waits on
        /// waitHandles: index 0 is the completion; any other handle, or the timeout, cancels the
        /// control. In simulation, or with no board, nothing is sent and false is returned.
        /// </summary>
        public bool DeviceIoControl(uint ioControlCode, object inBuffer, uint inSize, object outBuffer, uint outSize,
                                    IntPtr overlapped, WaitHandle[] waitHandles, int timeout, bool wait)
        {
            if (Simulated || !HardwareFound)
            {
                return false;
            }
            using (AutoPin pin = new AutoPin(inBuffer))
            using (AutoPin pout = new AutoPin(outBuffer))
            {
                uint bytesReturned;
                if (DeviceIoControl(m_DeviceId, ioControlCode, pin.Ptr, inSize, pout.Ptr, outSize, out bytesReturned, overlapped))
                {
                    return true;
                }
                if (Marshal.GetLastWin32Error() != Win32ApiConstants.Error_Io_Pending)
                {
                    return false;
                }
                if (!wait)
                {
                    return true;
                }
                if (WaitHandle.WaitAny(waitHandles, timeout) != 0)
                {
                    CancelIo(m_DeviceId);
                }
                return GetOverlappedResult(m_DeviceId, overlapped, out bytesReturned, true);
            }
        }

        private unsafe void TaskCompletionCallback(uint errorCode, uint numBytes, NativeOverlapped* overlapped)
        {
            m_CompleteEvent.Set();
        }
        #endregion

        #region Memory access
        public byte MemReadByte(int offset) { return (byte)ReadMemory(offset, sizeof(byte)); }

        public short MemReadShort(int offset) { return (short)ReadMemory(offset, sizeof(short)); }

        public int MemReadInt(int offset) { return (int)ReadMemory(offset, sizeof(int)); }

        public long MemReadLong(int offset) { return (long)ReadMemory(offset, sizeof(long)); }

        public void MemWriteByte(byte value, int offset) { WriteMemory(offset, value, sizeof(byte)); }

        public void MemWriteShort(ushort value, int offset) { WriteMemory(offset, value, sizeof(ushort)); }

        public void MemWriteInt(uint value, int offset) { WriteMemory(offset, value, sizeof(uint)); }

        public void MemWriteInt(int value, int offset) { WriteMemory(offset, (uint)value, sizeof(int)); }

        public void MemWriteLong(ulong value, int offset) { WriteMemory(offset, value, sizeof(ulong)); }

        public void MemWriteLong(long value, int offset) { WriteMemory(offset, (ulong)value, sizeof(long)); }

        public void MemReadByteArray(int offset, byte[] buffer, int count)
        {
            for (int i = 0; i < count; i++)
            {
                buffer[i] = MemReadByte(offset + i);
            }
        }

        public void MemReadShortArray(int offset, ushort[] buffer, int count)
        {
            for (int i = 0; i < count; i++)
            {
                buffer[i] = (ushort)MemReadShort(offset + i * sizeof(ushort));
            }
        }

        public void MemReadIntArray(int offset, uint[] buffer, int count)
        {
            for (int i = 0; i < count; i++)
            {
                buffer[i] = (uint)MemReadInt(offset + i * sizeof(uint));
            }
        }

        public void MemReadLongArray(int offset, ulong[] buffer, int count)
        {
            for (int i = 0; i < count; i++)
            {
                buffer[i] = (ulong)MemReadLong(offset + i * sizeof(ulong));
            }
        }

        public void MemWriteByteArray(byte[] values, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                MemWriteByte(values[i], offset + i);
            }
        }

        public void MemWriteShortArray(ushort[] values, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                MemWriteShort(values[i], offset + i * sizeof(ushort));
            }
        }

        public void MemWriteIntArray(uint[] values, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                MemWriteInt(values[i], offset + i * sizeof(uint));
            }
        }

        public void MemWriteLongArray(ulong[] values, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                MemWriteLong(values[i], offset + i * sizeof(ulong));
            }
        }

        /// <summary>
        /// Reads size bytes at offset in the region, least significant byte first.
        /// </summary>
        private ulong ReadMemory(int offset, int size)
        {
            if (Simulated && m_SimulatedRegion == null)
            {
                // The last value written at the offset, 0 before any write.
                ulong kept;
                m_SimulatedValues.TryGetValue(offset, out kept);
                return kept;
            }
            byte[] value = new byte[sizeof(ulong)];
            if (Simulated)
            {
                Buffer.BlockCopy(m_SimulatedRegion, offset, value, 0, size);
            }
            else
            {
                DeviceIoControl(ReadControlCode, (uint)(m_RegionOffset + offset), sizeof(uint), value, (uint)size);
            }
            return BitConverter.ToUInt64(value, 0);
        }

        /// <summary>
        /// Writes the low size bytes of value at offset in the region.
        /// </summary>
        private void WriteMemory(int offset, ulong value, int size)
        {
            if (Simulated && m_SimulatedRegion == null)
            {
                m_SimulatedValues[offset] = value;
            }
            else if (Simulated)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, m_SimulatedRegion, offset, size);
            }
            else
            {
                byte[] request = new byte[sizeof(ulong) + size];
                Buffer.BlockCopy(BitConverter.GetBytes((ulong)(m_RegionOffset + offset)), 0, request, 0, sizeof(ulong));
                Buffer.BlockCopy(BitConverter.GetBytes(value), 0, request, sizeof(ulong), size);
                DeviceIoControl(WriteControlCode, request, (uint)request.Length);
            }
        }
        #endregion
    }
}
