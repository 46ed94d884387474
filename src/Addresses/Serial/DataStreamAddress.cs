/*
 * Adds reads and writes of arrays of byte, ushort, uint or ulong elements to a serial address,
 * with an optional local byte shadow. Public read and write overloads go through execRead and
 * execWrite, which call the abstract array vread and vwrite that subclasses supply. The
 * single-value overrides call those array methods directly with one-element arrays. execWrite
 * drops writes to ReadOnly addresses and otherwise writes and then records the data through
 * update. execRead answers from the shadow for WriteOnly addresses, or for masked reads of
 * WriteRead ones. Init sizes the shadow from element size and count, and only when DoShadow is
 * true.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
    [SimulationType(typeof(DataStreamRamAddress))]
    public abstract class DataStreamAddress : SerialAddress, IDataStreamAddress
    {
        /// <summary>
        /// Element size is in bytes, m_Bytes is the total byte length, and m_Elements is the
        /// element count.
        /// </summary>
        protected int m_ElementSize;
        protected int m_Bytes;
        protected int m_Elements;
        protected bool m_LocalShadow;

        /// <summary>
        /// The shadow stays null unless DoShadow was true at the last Init. Its length is m_Bytes.
        /// </summary>
        private byte[] m_Shadow;

        protected DataStreamAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        { }

        /// <summary>
        /// This constructor sets the element size, byte and element counts. Init recomputes
        /// m_Bytes from m_ElementSize and m_Elements.
        /// </summary>
        protected DataStreamAddress(HardwareDevice devIn, EventWaitHandle abortHandle, int elementSize, int numElements)
            : base(devIn, abortHandle)
        {
            m_ElementSize = elementSize;
            m_Bytes = elementSize * numElements;
            m_Elements = numElements;
        }

        [XmlProperty("elementSize")]
        public int ElementSize { get { return m_ElementSize; } set { m_ElementSize = value; } }
        [XmlProperty("numElements")]
        public int NumElements { get { return m_Elements; } set { m_Elements = value; } }
        public int ByteSize { get { return m_Bytes; } }

        /// <summary>
        /// Must be set before Init to take effect, because Init decides whether the shadow exists.
        /// </summary>
        public bool DoShadow { get { return m_LocalShadow; } set { m_LocalShadow = value; } }

        public override AccessType DefaultAccess { get { return AccessType.WriteOnly; } }

        public void read(int count, byte[] data, bool maskedWrite = false)
        {
            execRead<byte>(count, data, maskedWrite);
        }
        public void read(int count, ushort[] data, bool maskedWrite = false)
        {
            execRead<ushort>(count, data, maskedWrite);
        }
        public void read(int count, uint[] data, bool maskedWrite = false)
        {
            execRead<uint>(count, data, maskedWrite);
        }
        public void read(int count, ulong[] data, bool maskedWrite = false)
        {
            execRead<ulong>(count, data, maskedWrite);
        }
        public void write(int count, byte[] data)
        {
            execWrite<byte>(count, data);
        }
        public void write(int count, ushort[] data)
        {
            execWrite<ushort>(count, data);
        }
        public void write(int count, uint[] data)
        {
            execWrite<uint>(count, data);
        }
        public void write(int count, ulong[] data)
        {
            execWrite<ulong>(count, data);
        }

        /// <summary>
        /// Example: 64 bytes over 16 elements gives 4. Zero elements give 0 rather than dividing by
        /// zero.
        /// </summary>
        public int GetStreamElementSize()
        {
            int elementSize = 0;
            if (m_Elements != 0)
            {
                elementSize = m_Bytes / m_Elements;
            }

            return elementSize;
        }

        public override void Init()
        {
            base.Init();
            // For example, element size 4 with 16 elements gives 64 bytes. ElementSize and
            // NumElements must already be set.
            m_Bytes = m_ElementSize * m_Elements;
            // Each Init drops the old shadow, so stored values are lost.
            m_Shadow = null;
            if (m_LocalShadow)
            {
                m_Shadow = new byte[m_Bytes];
            }
        }

        /// <summary>
        /// Subclasses must implement both the typed overloads and the generic forms.
        /// </summary>
        protected abstract void vread(int count, byte[] data);
        protected abstract void vread(int count, ushort[] data);
        protected abstract void vread(int count, uint[] data);
        protected abstract void vread(int count, ulong[] data);
        protected abstract void vread<DataType>(int count, DataType[] data);

        protected abstract void vwrite(int count, byte[] data);
        protected abstract void vwrite(int count, ushort[] data);
        protected abstract void vwrite(int count, uint[] data);
        protected abstract void vwrite(int count, ulong[] data);
        protected abstract void vwrite<DataType>(int count, DataType[] data) where DataType : struct;

        /// <summary>
        /// Internal generic forms take any struct element type through the same access and shadow
        /// rules.
        /// </summary>
        internal void read<DataType>(int count, DataType[] data, bool maskedWrite = false)
        {
            execRead(count, data, maskedWrite);
        }
        internal void write<DataType>(int count, DataType[] data) where DataType : struct
        {
            execWrite(count, data);
        }

        /// <summary>
        /// One element is read through the array path and unwrapped.
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            byte[] temp = new byte[1];
            vread(1, temp);
            rtrn = temp[0];
        }
        protected override void vread(out ushort rtrn)
        {
            ushort[] temp = new ushort[1];
            vread(1, temp);
            rtrn = temp[0];
        }
        protected override void vread(out uint rtrn)
        {
            uint[] temp = new uint[1];
            vread(1, temp);
            rtrn = temp[0];
        }
        protected override void vread(out ulong rtrn)
        {
            ulong[] temp = new ulong[1];
            vread(1, temp);
            rtrn = temp[0];
        }
        protected override void vwrite(byte value)
        {
            vwrite(1, new byte[] { value });
        }
        protected override void vwrite(ushort value)
        {
            vwrite(1, new ushort[] { value });
        }
        protected override void vwrite(uint value)
        {
            vwrite(1, new uint[] { value });
        }
        protected override void vwrite(ulong value)
        {
            vwrite(1, new ulong[] { value });
        }

        /// <summary>
        /// These are virtual, so a subclass can supply shadow data from elsewhere. By default they
        /// copy from, or clear, the local byte shadow.
        /// </summary>
        protected virtual void getShadow(byte[] buffer, int count)
        {
            execGetShadow<byte>(buffer, count);
        }
        protected virtual void getShadow(ushort[] buffer, int count)
        {
            execGetShadow<ushort>(buffer, count);
        }
        protected virtual void getShadow(uint[] buffer, int count)
        {
            execGetShadow<uint>(buffer, count);
        }
        protected virtual void getShadow(ulong[] buffer, int count)
        {
            execGetShadow<ulong>(buffer, count);
        }
        protected virtual void getShadow<DataType>(DataType[] buffer, int count)
        {
            execGetShadow(buffer, count);
        }
        protected virtual void update(byte[] data, int count)
        {
            execUpdate<byte>(data, count);
        }
        protected virtual void update(ushort[] data, int count)
        {
            execUpdate<ushort>(data, count);
        }
        protected virtual void update(uint[] data, int count)
        {
            execUpdate<uint>(data, count);
        }
        protected virtual void update(ulong[] data, int count)
        {
            execUpdate<ulong>(data, count);
        }
        protected virtual void update<DataType>(DataType[] data, int count)
        {
            execUpdate(data, count);
        }

        private void execRead<DataType>(int count, DataType[] data, bool maskedWrite)
        {
            // WriteOnly always reads the shadow, and WriteRead reads it only when maskedWrite is
            // true. For example, ReadWrite with maskedWrite still reads the device.
            if (Access == AccessType.WriteOnly || (maskedWrite && Access == AccessType.WriteRead))
            {
                getShadow(data, count);
            }
            else
            {
                vread(count, data);
            }
        }

        private void execWrite<DataType>(int count, DataType[] data) where DataType : struct
        {
            // Writes to ReadOnly addresses are silently dropped. update runs after vwrite, so if
            // vwrite throws, the shadow is left unchanged.
            if (Access != AccessType.ReadOnly)
            {
                vwrite(count, data);
                update(data, count);
            }
        }

        private void execGetShadow<DataType>(DataType[] buffer, int count)
        {
            // Elements are turned into bytes and capped at the shadow length. For example, 40
            // ushorts is 80 bytes, which caps to 64.
            count *= Marshal.SizeOf(typeof(DataType));
            if (count > m_Bytes)
            {
                count = m_Bytes;
            }
            if (m_LocalShadow)
            {
                Buffer.BlockCopy(m_Shadow, 0, buffer, 0, count);
            }
            else
            {
                // With no shadow, the first capped-count elements are zeroed instead. For example,
                // 64 bytes of ushort clears 32 elements.
                Array.Clear(buffer, 0, count / Marshal.SizeOf(typeof(DataType)));
            }
        }

        private void execUpdate<DataType>(DataType[] data, int count)
        {
            if (m_LocalShadow)
            {
                // The same byte cap applies here. The copy always starts at offset 0, so each
                // update overwrites the shadow from the beginning.
                count *= Marshal.SizeOf(typeof(DataType));
                if (count > m_Bytes)
                {
                    count = m_Bytes;
                }
                Buffer.BlockCopy(data, 0, m_Shadow, 0, count);
            }
        }
    }
}
