/*
 * Provides unmanaged transfer buffers made of the 16-byte SpieDataBufferHead followed by records.
 * SpieDataBuffer gives typed, indexed access to fixed-size PackType records, while
 * SpieDataBufferOverlay is a raw block measured in bytes. The explicit conversion re-wraps an
 * overlay's memory as a typed buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace HwMgr.Addresses.Serial
{
    /// <summary>
    /// Configurable data transfer buffer for marshalling
    /// </summary>
    public class SpieDataBuffer<PackType> : SpieDataBufferBase, IAutoMarshal where PackType : IPackInterface
    {
        SpieDataBufferIndexer<PackType> m_Indexer;

        public SpieDataBuffer(int cntIn) : base(cntIn)
        {
            // The size is records plus header; for example, 8-byte records and a count of 10 give
            // 96 bytes.
            m_Size = (uint)(Marshal.SizeOf(typeof(PackType)) * cntIn + SpieDataBufferHead.HeaderSize);
            m_Buffer = Marshal.AllocHGlobal((int)m_Size);
            m_Head = new SpieDataBufferHead(m_Buffer);
            m_Indexer = new SpieDataBufferIndexer<PackType>(m_Buffer, cntIn);
        }

        public SpieDataBuffer(int size, IntPtr bufferIn)
            : base((size - SpieDataBufferHead.HeaderSize) / Marshal.SizeOf(typeof(PackType)))
        {
            m_Size = (uint)size;
            // The size must be exactly the header plus whole records; for example, 100 bytes of
            // 8-byte records gives a count of 10, and 96 does not equal 100, so this throws.
            if (m_Count * Marshal.SizeOf(typeof(PackType)) + SpieDataBufferHead.HeaderSize != m_Size)
            {
                throw new System.Exception("Size mismatch when SpieDataBuffer");
            }
            // The caller's memory is wrapped as it is, and nothing is allocated here.
            m_Buffer = bufferIn;
            m_Head = new SpieDataBufferHead(m_Buffer);
            m_Indexer = new SpieDataBufferIndexer<PackType>(m_Buffer, m_Count);
        }

        public SpieDataBufferIndexer<PackType> data
        {
            get { return m_Indexer; }
        }
    }

    public class SpieDataBufferOverlay : SpieDataBufferBase
    {
        /// <summary>
        /// The base constructor receives the byte size, so m_Count holds bytes here rather than
        /// records.
        /// </summary>
        public SpieDataBufferOverlay(int sizeInBytes) : base(sizeInBytes)
        {
            m_Size = (uint)sizeInBytes;
            m_Buffer = Marshal.AllocHGlobal(sizeInBytes);
            m_Head = new SpieDataBufferHead(m_Buffer);
        }

        public static explicit operator SpieDataBuffer<IPackInterface>(SpieDataBufferOverlay source)
        {
            // The resulting buffer shares the source's memory rather than copying it.
            return new SpieDataBuffer<IPackInterface>((int)source.m_Size, source.m_Buffer);
        }
    }
}
