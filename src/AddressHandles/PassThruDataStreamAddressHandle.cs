/*
 * Presents a data-stream address as an AddressHandle by passing every integer read and write to
 * the IDataStreamAddress it was built with. Single values travel as one-element arrays, and the
 * array overloads pass their count and buffer through. Byte size, element count and deferred
 * writes all come from the same address, and floating-point access throws NotImplementedException.
 */
using System;
using System.Collections.Generic;
using HwMgr.Addresses;

namespace HwMgr.AddressHandles
{
    internal class PassThruDataStreamAddressHandle : AddressHandle
    {
        //Number of bytes in this register
        public override int NumBytes
        {
            // Byte size and element count are taken from the address, so this handle has no width
            // of its own.
            get { return HdwDataStreamAddress.ByteSize; }
        }

        public override int NumElements
        {
            get { return HdwDataStreamAddress.NumElements; }
        }

        public override bool ContinuousDataStream
        {
            get { return true; }
        }

        /// <summary>
        /// The as cast yields null if m_Addr is not an IDataStreamAddress, and every member that
        /// uses it would then throw NullReferenceException.
        /// </summary>
        protected IDataStreamAddress HdwDataStreamAddress
        {
            get { return m_Addr as IDataStreamAddress; }
        }

        public PassThruDataStreamAddressHandle(IDataStreamAddress addr)
            : base(addr)
        {
        }

        public override void read(out byte value)
        {
            // Wraps the single value in a one-element array because the stream address only offers
            // counted array access; a read of count 1 fills valueArray[0].
            var valueArray = new byte[1];
            (m_Addr as IDataStreamAddress).read(1, valueArray);
            value = valueArray[0];
        }

        public override void read(out ushort value)
        {
            var valueArray = new ushort[1];
            HdwDataStreamAddress.read(1, valueArray);
            value = valueArray[0];
        }

        public override void read(out uint value)
        {
            var valueArray = new uint[1];
            HdwDataStreamAddress.read(1, valueArray);
            value = valueArray[0];
        }

        public override void read(out ulong value)
        {
            var valueArray = new ulong[1];
            HdwDataStreamAddress.read(1, valueArray);
            value = valueArray[0];
        }

        /// <summary>
        /// Only count and the buffer are passed to the address; startPos is not forwarded.
        /// </summary>
        public override void read(int count, byte[] buffer, uint startPos)
        {
            HdwDataStreamAddress.read(count, buffer);
        }

        public override void read(int count, ushort[] buffer, uint startPos)
        {
            HdwDataStreamAddress.read(count, buffer);
        }

        public override void read(int count, uint[] buffer, uint startPos)
        {
            HdwDataStreamAddress.read(count, buffer);
        }

        public override void read(int count, ulong[] buffer, uint startPos)
        {
            HdwDataStreamAddress.read(count, buffer);
        }

        public override void write(byte value)
        {
            // Writes go out as one-element arrays, mirroring the single-value reads.
            var valueArray = new byte[1] { value };
            HdwDataStreamAddress.write(1, valueArray);
        }

        public override void write(ushort value)
        {
            var valueArray = new ushort[1] { value };
            HdwDataStreamAddress.write(1, valueArray);
        }

        public override void write(uint value)
        {
            var valueArray = new uint[1] { value };
            HdwDataStreamAddress.write(1, valueArray);
        }

        public override void write(ulong value)
        {
            var valueArray = new ulong[1] { value };
            HdwDataStreamAddress.write(1, valueArray);
        }

        public override void write(int count, byte[] valueArray, uint startPos)
        {
            HdwDataStreamAddress.write(count, valueArray);
        }

        public override void write(int count, ushort[] valueArray, uint startPos)
        {
            HdwDataStreamAddress.write(count, valueArray);
        }

        public override void write(int count, uint[] valueArray, uint startPos)
        {
            HdwDataStreamAddress.write(count, valueArray);
        }

        public override void write(int count, ulong[] valueArray, uint startPos)
        {
            HdwDataStreamAddress.write(count, valueArray);
        }

        #region Unimplemented float/double methods
        public override void ReadFloating(out float rtrn)
        {
            throw new NotImplementedException();
        }

        public override void ReadFloating(out double rtrn)
        {
            throw new NotImplementedException();
        }

        public override void WriteFloating(float value)
        {
            throw new NotImplementedException();
        }

        public override void WriteFloating(double value)
        {
            throw new NotImplementedException();
        }

        #endregion

        /// <summary>
        /// The full ulong is passed on without the narrowing to a fixed width that the other
        /// handles apply.
        /// </summary>
        public override int DeferWrite(ulong value, int pause, List<DataPacket> stream)
        {
            return HdwDataStreamAddress.echoWrite(value, pause, stream);
        }

        /// <summary>
        /// Delegates to echoInfo with the same unconverted value; echoInfo also supplies width.
        /// </summary>
        public override int AdrsInfo(ulong value, int pause, out uint width)
        {
            return HdwDataStreamAddress.echoInfo(value, pause, out width);
        }        
    }
}
