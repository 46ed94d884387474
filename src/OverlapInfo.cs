/*
 * Ties a typed data array to the pinned buffer and overlapped state of its base class, so an
 * asynchronous I/O call can use the array's address.
 */
namespace HwMgr
{
    public class OverlapInfo<T> : OverlapInfoBase
    {
        private T[] m_DataBuffer;

        public T[] Data
        {
            get { return m_DataBuffer; }
        }

        public void SetupBuffer(T[] buffer, int offset=0)
        {
            // Closes any earlier pin first.
            CleanupBuffer();
                        
            m_DataBuffer = buffer;
            m_PinnedObject = new SafePinnedObject(buffer, 0, offset);
            
        }
        public override void CleanupBuffer()
        {
            if (m_PinnedObject != null && !m_PinnedObject.IsClosed)
            {
                m_PinnedObject.Close();
            }

            m_DataBuffer = null;
        }
    }
}
