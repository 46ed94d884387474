/*
 * Batches small serial writes into one staging buffer and sends other requests to the device
 * through DeviceIoControl. WriteNoWait appends a packet when its header matches the staged data
 * and it fits. Otherwise it flushes what is staged, starts over with the new packet, or sends the
 * packet directly. IoCtrlWait and DisableBuffer flush the staged bytes first, so earlier writes
 * reach the device before later requests. m_BytesLeft, m_BufferEnabled and the staging buffer are
 * shared state, changed only under m_AccessLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
    public class SerialAddressBufferMgr : IDisposable
    {
        /// <summary>
        /// Wraps a packed NativeOverlapped whose completion callback sets Events[0]. Callers add a
        /// wait handle to Events and call ClearOverlap before each reuse; Dispose unpacks and frees
        /// the overlapped.
        /// </summary>
        public class IoCtrlStruct : IDisposable
        {
            unsafe private NativeOverlapped* m_Overlap = null;
            private bool m_Disposed = false;
            private IntPtr m_OverlapPtr;

            unsafe public IoCtrlStruct()
            {
                // UnsafePack fixes the overlapped in memory until Overlapped.Free runs in Dispose.
                this.m_Overlap = (new System.Threading.Overlapped().UnsafePack(TaskCompletionCallback, null));
                this.m_OverlapPtr = new IntPtr(this.m_Overlap);
            }

            public IntPtr OverlapPtr
            {
                get { return this.m_OverlapPtr; }
            }

            public List<EventWaitHandle> Events = new List<EventWaitHandle>();

            /// <summary>
            /// Resets the first event of the IoCtrlStruct. This function must be called before
            /// any re-use of the IoCtrlStruct.
            /// </summary>
            public void ClearOverlap()
            {
                // With no events registered, both ClearOverlap and the completion callback do
                // nothing.
                if (this.Events.Count > 0)
                {
                    this.Events[0].Reset();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!m_Disposed)
                {
                    if (disposing)
                    {
                        // Dispose managed ressources
                        this.Events = null;
                    }

                    unsafe
                    {
                        // Unpack and Free run on both dispose paths, because the native overlapped
                        // is not managed memory.
                        Overlapped.Unpack(m_Overlap);
                        Overlapped.Free(m_Overlap);
                    }

                    m_Disposed = true;
                }
            }

            private unsafe void TaskCompletionCallback(uint errorCode, uint numBytes, NativeOverlapped* overlapped)
            {
                if (this.Events.Count > 0)
                {
                    this.Events[0].Set();
                }
            }
        }

        private const uint WriteControlCode = 2269188;
        private const uint ReadControlCode = 2252808;
        /// <summary>
        /// Matches Timeout.Infinite, so the wait is unbounded.
        /// </summary>
        private const int InfiniteTimeout = -1;

        private bool m_Disposed = false;
        private readonly int m_BufLen = 0;
        private readonly SerialBusDevice m_SbusDev;
        /// <summary>
        /// Created lazily by the FlushOverlap getter from m_WriteOverlap.
        /// </summary>
        private IntPtr m_FlushOverlap = IntPtr.Zero;
        private SpieDataBufferBase m_IoBuf = null;
        /// <summary>
        /// A staging buffer with m_BytesLeft equal to m_BufLen is empty; BytesUsed returns m_BufLen
        /// - m_BytesLeft.
        /// </summary>
        private int m_BytesLeft =0;
        private Object m_AccessLock = null;
        private bool m_BufferEnabled = false;
        private unsafe NativeOverlapped* m_WriteOverlap;


        unsafe public SerialAddressBufferMgr(SerialBusDevice fd, int bufMult)
        {
            // The buffer is bufMult * 64 bytes; for example, bufMult 4 gives 256. With no device
            // or no hardware found it is 0: no staging buffer or lock is created, and EnableBuffer
            // and DisableBuffer do nothing.
            this.m_BufLen = (fd == null || !fd.HardwareFound) ? 0 : (bufMult * 2 * 32);
            this.m_SbusDev = fd;
            this.m_IoBuf = null;
            this.m_BytesLeft = this.m_BufLen;
            this.m_AccessLock = null;
            this.m_BufferEnabled = false;
            if (this.m_BufLen > 0)
            {
                this.m_IoBuf = new SpieDataBufferOverlay(this.m_BufLen);
                this.m_AccessLock = new Object();
            }
            // A single overlapped with an empty callback serves every flush, so flushes are issued
            // without waiting for completion.
            this.m_WriteOverlap = (new System.Threading.Overlapped().UnsafePack(TaskCompletionCallback, null));
        }

        unsafe protected IntPtr FlushOverlap
        {
            get
            {
                if (this.m_FlushOverlap == System.IntPtr.Zero)
                {
                    this.m_FlushOverlap = new IntPtr(this.m_WriteOverlap);
                }

                return this.m_FlushOverlap;
            }
        }

        public static void TimeStampRuntimeError(string message)
        {
            string timestamp;
            try
            {
                // The timestamp is month, day, hours, minutes and milliseconds; if formatting
                // fails, the message is sent without it.
                timestamp = System.DateTime.Now.ToString("MM/dd HH:mm.fff");
            }
            catch
            {
                timestamp = string.Empty;
            }

            // This method always throws and never returns normally.
            throw new HardwareManagerException(string.Format("{0}, {1}", message, timestamp));
        }

        public void Dispose()
        {
            // Standard IDisposable Implementation
            // Clean up managed and unmanaged ressources
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void WriteNoWait<PackType>(SpieDataBuffer<PackType> bufPtr, uint bufLen) where PackType : struct, IPackInterface
        {
            // The flag is checked without the lock first, then again under it, because
            // DisableBuffer may clear it in between; a packet that finds buffering off is sent
            // directly.
            if (m_BufferEnabled)
            {
                lock (m_AccessLock)
                {
                    if (!m_BufferEnabled)
                    {
                        this.FlushBuffer(bufPtr, (int)bufLen);
                    }
                    else if (m_BytesLeft < m_BufLen)
                    {
                        // The payload length excludes the 16-byte header; for example, 4 packets
                        // of 16 bytes give 64.
                        int packetBufferLength = (bufPtr.head.packetCount * bufPtr.head.packetSize);
                        // Staged data can only be extended by packets with the same packet size,
                        // baud rate and flags, and only if they fit. Any difference flushes the
                        // staged bytes and starts a new batch with this packet.
                        if ((bufPtr.head.packetSize != m_IoBuf.head.packetSize) ||
                            (bufPtr.head.baudRate != m_IoBuf.head.baudRate) ||
                            (packetBufferLength > m_BytesLeft) ||
                            (bufPtr.head.useDTL != m_IoBuf.head.useDTL) ||
                            (bufPtr.head.useDSCKL != m_IoBuf.head.useDSCKL))
                        {
                            this.FlushBuffer(m_IoBuf, (m_BufLen - m_BytesLeft));
                            m_BytesLeft = m_BufLen;
                            this.PostEmpty<PackType>(bufPtr, (int)bufLen);
                        }
                        else
                        {
                            // The payload is appended after the bytes already staged, and the
                            // packet count grows by the new count. For example, with 56 bytes used
                            // and a 64-byte payload, the data goes to offset 56 and m_BytesLeft
                            // drops from 200 to 136.
                            m_IoBuf.AppendDataFrom(bufPtr, (m_BufLen - m_BytesLeft), (uint)packetBufferLength);
                            m_IoBuf.head.packetCount += bufPtr.head.packetCount;
                            m_BytesLeft -= packetBufferLength;
                        }
                    }
                    else
                    {
                        // The staging buffer is empty, so this packet, header included, starts a
                        // new batch.
                        this.PostEmpty<PackType>(bufPtr, (int)bufLen);
                    }
                }
            }
            else
            {
                this.FlushBuffer(bufPtr, (int)bufLen);
            }
        }

        public void WriteWait(Object bufPtr, uint bufLen, IoCtrlStruct ioPtr, int timeout = InfiniteTimeout)
        {
            if (IoCtrlWait(WriteControlCode, bufPtr, bufLen, null, 0, ioPtr, timeout) != 0)
            {
                TimeStampRuntimeError("Serial address write failed");
            }
        }

        public void ReadWait(Object bufPtr, uint bufLen, Object rtrnPtr, uint rtrnLen, IoCtrlStruct ioPtr = null, int timeout = InfiniteTimeout)
        {
            if (IoCtrlWait(ReadControlCode, bufPtr, bufLen, rtrnPtr, rtrnLen, ioPtr, timeout) != 0)
            {
                TimeStampRuntimeError("Serial address read failed");
            }
        }

        public int IoCtrlWait(uint ctrlCode, Object bufPtr, uint bufLen, Object rtrnPtr, uint rtrnLen, IoCtrlStruct ioStruct, int timeout = InfiniteTimeout)
        {
            // Staged writes are flushed first, so they reach the device before this request.
            if (m_BufLen > 0)
            {
                lock (m_AccessLock)
                {
                    if (m_BytesLeft < m_BufLen)
                    {
                        this.FlushBuffer(m_IoBuf, (m_BufLen - m_BytesLeft));
                        m_BytesLeft = m_BufLen;
                    }
                }
            }

            bool status = false;
            if (ioStruct == null)
            {
                // Without an IoCtrlStruct the call blocks with no time limit, and the timeout
                // argument is not used.
                status = m_SbusDev.DeviceIoControl(ctrlCode, bufPtr, bufLen, rtrnPtr, rtrnLen, InfiniteTimeout);
            }
            else
            {
                status = m_SbusDev.DeviceIoControl(ctrlCode, bufPtr, bufLen, rtrnPtr, rtrnLen, ioStruct.OverlapPtr, ioStruct.Events.ToArray(), timeout, true);
            }

            // This returns 0 for success and 1 for failure, which WriteWait and ReadWait turn into
            // an exception.
            return status ? 0 : 1;
        }

        public SerialBusDevice GetFileDevice()
        {
            return m_SbusDev;
        }

        public int BytesUsed()
        {
            return m_BufLen - m_BytesLeft;
        }

        public void EnableBuffer()
        {
            if (m_BufLen > 0)
            {
                lock (m_AccessLock)
                {
                    m_BufferEnabled = true;
                }
            }
        }

        public void DisableBuffer()
        {
            if (m_BufLen > 0)
            {
                lock (m_AccessLock)
                {
                    // Staged bytes are flushed before buffering is turned off, so nothing is left
                    // behind in the staging buffer.
                    if (m_BytesLeft < m_BufLen)
                    {
                        this.FlushBuffer(m_IoBuf, (m_BufLen - m_BytesLeft));
                        m_BytesLeft = m_BufLen;
                    }
                    m_BufferEnabled = false;
                }
            }
        }

        unsafe protected virtual void Dispose(bool disposing)
        {
            if (!m_Disposed)
            {
                if (disposing)
                {
                    // Dispose managed ressources
                    if (m_IoBuf != null)
                    {
                        m_IoBuf.Dispose();
                    }
                    m_IoBuf = null;
                }

                Overlapped.Unpack(m_WriteOverlap);
                Overlapped.Free(m_WriteOverlap);

                m_Disposed = true;
            }
        }

        private void FlushBuffer(Object bufPtr, int bufLen)
        {
            // The result of DeviceIoControl is not checked, and no events are passed, so the call
            // does not wait.
            m_SbusDev.DeviceIoControl(WriteControlCode, bufPtr, (uint)bufLen, null, 0, this.FlushOverlap, null, InfiniteTimeout, false);
        }

        private void PostEmpty<PackType>(SpieDataBufferBase bufPtr, int bufLen) where PackType: struct, IPackInterface
        {
            // The comparison is strict, so a packet exactly m_BufLen bytes long is sent directly.
            // For example, with 256 bytes of buffer, an 80-byte packet is copied and leaves 176
            // bytes free.
            if (bufLen < m_BufLen)
            {
                bufPtr.CopyTo(this.m_IoBuf, (uint)bufLen);
                m_BytesLeft = m_BufLen - bufLen;
            }
            else
            {
                this.FlushBuffer(bufPtr, bufLen);
            }
        }

        unsafe private void TaskCompletionCallback(uint errorCode, uint numBytes, NativeOverlapped* overlapped)
        {
        }
    }
}
