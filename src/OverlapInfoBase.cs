/*
 * Holds the native OVERLAPPED structure, the completion event and a pinned data buffer for one
 * asynchronous I/O request at a time. The constructor packs an Overlapped whose completion
 * callback sets a manual-reset event, so callers can wait on WaitHandle or pass the raw
 * EventHandle to native code. ClearOverlap prepares the object for another request. Dispose or the
 * finalizer frees the packed structure, the pinned buffer and any handle reference.
 */
using System;
using System.Threading;

namespace HwMgr
{
    /// <summary>
    /// Maintains the pinned buffers and event handler that are used by asynchronous IOCTLs pending completion.
    /// Derived classes need to cleanup the buffers once the asynchronous calls are completed or failed.
    /// </summary>
    public abstract class OverlapInfoBase : IDisposable
    {
        protected SafePinnedObject m_PinnedObject;

        private unsafe NativeOverlapped* m_NativeOverlapped;

        private bool m_WaitForCompletion;

        private ManualResetEvent m_waitHandle;

        private bool m_disposed;
        private bool m_eventHandleRefAdded;

        private IntPtr m_eventHandle;

        public OverlapInfoBase()
        {
            m_eventHandle = IntPtr.Zero;

            // The event starts unsignalled. Only TaskCompletionCallback sets it, and only
            // ClearOverlap resets it.
            m_waitHandle = new ManualResetEvent(false);

            Overlapped nativeAttr = new Overlapped();

            unsafe
            {
                m_NativeOverlapped = nativeAttr.UnsafePack(TaskCompletionCallback, null);
            }
            m_WaitForCompletion = true;
        }

        ~OverlapInfoBase()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            // m_disposed makes a second Dispose call do nothing, and it is set only after the
            // release work has run.
            if (!m_disposed)
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                m_disposed = true;
            }
        }

        protected virtual unsafe void Dispose(bool disposing)
        {
            CleanupBuffer();

            if ((IntPtr)m_NativeOverlapped != IntPtr.Zero)
            {
                Overlapped.Unpack(m_NativeOverlapped);

                Overlapped.Free(m_NativeOverlapped);

                m_NativeOverlapped = null;
            }
            
            // Gives back the reference that EventHandle took, balancing its DangerousAddRef.
            if (m_eventHandleRefAdded)
            {
                m_waitHandle.SafeWaitHandle.DangerousRelease();
                m_eventHandle = IntPtr.Zero;
                m_eventHandleRefAdded = false;
            }
        }

        public unsafe NativeOverlapped* OverlapBuffer
        {
            get { return m_NativeOverlapped; }
        }

        public SafePinnedObject PinnedDataBuffer
        {
            get { return m_PinnedObject; }
        }

        public bool WaitForCompletion
        {
            get { return m_WaitForCompletion; }
            set { m_WaitForCompletion = value; }
        }

        public EventWaitHandle WaitHandle
        {
            get { return m_waitHandle; }
        }

        public IntPtr EventHandle
        {
            get 
            {
                // The reference is added only once, on first access, so the raw handle stays valid
                // for native callers until Dispose releases it. Later reads return the cached
                // value.
                if (!m_eventHandleRefAdded)
                { 
                    m_eventHandleRefAdded = false;

                    m_waitHandle.SafeWaitHandle.DangerousAddRef(ref m_eventHandleRefAdded);

                    if (m_eventHandleRefAdded)
                    {
                        m_eventHandle = m_waitHandle.SafeWaitHandle.DangerousGetHandle();
                    }
                    else
                    {
                        throw new Exception("OverlapInfo.EventHandle: Unable to add reference to retrieve handle");
                    }
                }

                return m_eventHandle; 
            }
        }

        public abstract void CleanupBuffer();

        public unsafe void ClearOverlap()
        {
            // The event is reset before repacking so that a wait cannot succeed on the previous
            // request's completion.
            m_waitHandle.Reset();
            // The old native structure is unpacked and freed, and then a fresh one is packed with
            // the same callback.
            Overlapped.Unpack(m_NativeOverlapped);
            Overlapped.Free(m_NativeOverlapped);
            Overlapped nativeAttr = new Overlapped();
            m_NativeOverlapped = nativeAttr.UnsafePack(TaskCompletionCallback, null);
        }

        private unsafe void TaskCompletionCallback(uint errorCode,
                                    uint numBytes,
                                    NativeOverlapped* pOVERLAP)
        {
            m_waitHandle.Set();
        }
    }
}
