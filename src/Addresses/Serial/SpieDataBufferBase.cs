using System;
using System.Runtime.InteropServices;

namespace HwMgr.Addresses.Serial
{
    /// <summary>
    /// Base class for configurable data transfer buffer for marshalling
    /// </summary>
    public abstract class SpieDataBufferBase : IDisposable, IAutoMarshal
    {
        /// <summary>
        /// Element count. SpieDataBufferOverlay stores its byte size here instead.
        /// </summary>
        protected int m_Count;
        protected uint m_Size;
        protected IntPtr m_Buffer;
        protected SpieDataBufferHead m_Head;
        private bool disposed = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="cntIn">Number of elements in the buffer</param>
        public SpieDataBufferBase(int cntIn)
        {
            // Derived constructors must set m_Size, m_Buffer and m_Head.
            m_Count = cntIn;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~SpieDataBufferBase()
        {
            // Dispose(false) frees nothing.
            Dispose(false);
        }
        /// <summary>
        /// Property - Object containing buffer configuration information
        /// </summary>
        public SpieDataBufferHead head
        {
            get { return m_Head; }
        }
        /// <summary>
        /// Property - Pointer to configurable data transfer buffer for marshalling
        /// </summary>
        public IntPtr Ptr
        {
            get { return m_Buffer; }
        }
        /// <summary>
        /// Property - Size of configurable data transfer buffer for marshalling
        /// </summary>
        public uint Size
        {
            get { return m_Size; }
        }

        /// <summary>
        /// Get pointer to configurable data transfer buffer for marshalling
        /// </summary>
        /// <returns>Pointer to configurable data transfer buffer for marshalling</returns>
        public IntPtr GetPtr()
        {
            return m_Buffer;
        }
        /// <summary>
        /// Free pointer to configurable data transfer buffer for marshalling
        /// </summary>
        public void FreePtr()
        {
        }

        /// <summary>
        /// Release the data transfer buffer
        /// </summary>
        public void Dispose()
        {
            // Standard IDisposable Implementation
            // Clean up managed and unmanaged ressources
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Copies from the start of this buffer, header included. When the target is too small it
        /// returns false and copies nothing; the source size is not checked.
        /// </summary>
        public bool CopyTo(SpieDataBufferBase targetBuffer, uint length)
        {
            if (targetBuffer.Size < length)
            {
                return false;
            }

            SpieDataHelper.CopyMemory(targetBuffer.m_Buffer, this.m_Buffer, length);

            return true;
        }

        /// <summary>
        /// Skips the source header and writes at targetDestOffset in this buffer. Example: offset
        /// 40 with 24 bytes needs Size &gt;= 64.
        /// </summary>
        public bool AppendDataFrom(SpieDataBufferBase sourceBuffer, int targetDestOffset, uint bytes)
        {
            if (Size < (targetDestOffset + bytes))
            {
                return false;
            }

            SpieDataHelper.CopyMemory(IntPtr.Add(m_Buffer, targetDestOffset), IntPtr.Add(sourceBuffer.m_Buffer, SpieDataBufferHead.HeaderSize), bytes);

            return true;
        }

        /// <summary>
        /// Release the data transfer buffer
        /// </summary>
        /// <param name="disposing">true - invoked from .Dispose, false - invoked from destructor</param>
        protected virtual void Dispose(bool disposing)
        {
            // Memory is released only on an explicit Dispose, and that includes memory passed in
            // through the pointer constructor.
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Dispose managed ressources
                    Marshal.FreeHGlobal(m_Buffer);
                }
            }
            disposed = true;
        }
    }
}
