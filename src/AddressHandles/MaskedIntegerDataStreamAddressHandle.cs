using System;
using System.Runtime.InteropServices;
using HwMgr.Addresses;
using System.Collections.Generic;

namespace HwMgr.AddressHandles
{
    /// <summary>
    /// Address Handle for masked data
    /// </summary>
    /// <typeparam name="DataType">The hardware's native data type for data exchange</typeparam>
    internal class MaskedIntegerDataStreamAddressHandle<DataType> : AddressHandle where DataType : struct
    {
        /// <summary>
        /// This is the byte size of DataType. It is set once and not used by the bit logic, which
        /// works byte by byte.
        /// </summary>
        private readonly byte m_DataTypeSize;   // Number of bytes in T
        /// <summary>
        /// This is the stream length in bytes. The field is located in it counting from the last
        /// byte.
        /// </summary>
        private int m_Size;                    // Total size of stream in bytes
        /// <summary>
        /// Bit 0 is the lowest bit of the last byte, so bit 8 is the lowest bit of the byte before
        /// it.
        /// </summary>
        private int m_Start;                    // Start bit of object in stream
        private int m_Width;                    // Number of bits in the object


        /// <summary>
        /// Constructs a masked AddressHandle with a shift and width.
        /// </summary>
        /// <param name="addr">Native address for the masked value</param>
        /// <param name="start">Bit to shift the value into.</param>
        /// <param name="width">Number of bits in this value.</param>
        public MaskedIntegerDataStreamAddressHandle(IDataStreamAddress addr, int start, int width)
            : base(addr)
        {
            // The size is captured at construction. A later change to the address's Size is not
            // seen.
            m_Size = (int)addr.Size;
            m_Start = start; //start bit location in the parameter
            m_Width = width; //Width (number of bits) of the parameter

            m_DataTypeSize = (byte)Marshal.SizeOf(typeof(DataType));

            // Only the four unsigned integer types pass. Anything else fails here, not at the
            // first access.
            Type type = typeof(DataType);
            if (type == typeof(byte) ||
                type == typeof(ushort) ||
                type == typeof(uint) ||
                type == typeof(ulong))
            { }
            else
                throw new Exception("MaskedIntegerDataStreamAddressHandle - Unknown Generic type:" + type.ToString());
        }

        /// <summary>
        /// Common read code for byte, ushort, uint, and ulong that
        /// does the actual register / mask interactions.
        /// </summary>
        /// <param name="value">Time variable parameter, the read return value type</param>
        public override void read(out byte value)
        {
            DataType lval;
            // The field is extracted as DataType and then converted to the caller's type. That
            // conversion goes through SafeIntegerTypeConverter, whose handling of values that do
            // not fit is its own.
            DoRead(out lval);
            value = SafeIntegerTypeConverter.ConvertTo<byte>(lval);
        }

        /// <summary>
        /// Common read code for byte, ushort, uint, and ulong that
        /// does the actual register / mask interactions.
        /// </summary>
        /// <param name="value">Time variable parameter, the read return value type</param>
        public override void read(out ushort value)
        {
            DataType lval;
            DoRead(out lval);
            value = SafeIntegerTypeConverter.ConvertTo<ushort>(lval);
        }

        /// <summary>
        /// Common read code for byte, ushort, uint, and ulong that
        /// does the actual register / mask interactions.
        /// </summary>
        /// <param name="value">Time variable parameter, the read return value type</param>
        public override void read(out uint value)
        {
            DataType lval;
            DoRead(out lval);
            value = SafeIntegerTypeConverter.ConvertTo<uint>(lval);
        }

        /// <summary>
        /// Common read code for byte, ushort, uint, and ulong that
        /// does the actual register / mask interactions.
        /// </summary>
        /// <param name="value">Time variable parameter, the read return value type</param>
        public override void read(out ulong value)
        {
            DataType lval;
            DoRead(out lval);
            value = SafeIntegerTypeConverter.ConvertTo<ulong>(lval);
        }

        public override void read(int length, byte[] buffer, uint startPos)
        {
            throw new Exception("MaskedIntegerDataStreamAddressHandle array read not supported");
        }

        public override void read(int length, ushort[] buffer, uint startPos)
        {
            throw new Exception("MaskedIntegerDataStreamAddressHandle array read not supported");
        }
        public override void read(int length, uint[] buffer, uint startPos)
        {
            throw new Exception("MaskedIntegerDataStreamAddressHandle array read not supported");
        }
        public override void read(int length, ulong[] buffer, uint startPos)
        {
            throw new Exception("MaskedIntegerDataStreamAddressHandle array read not supported");
        }

        #region  Unused and not implemented
        /// <summary>
        /// Floating point reads are not supported on this handle.
        /// </summary>
        /// <param name="rtrn">float variable parameter, the read return value type</param>
        public override void ReadFloating(out float rtrn)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Floating point reads are not supported on this handle.
        /// </summary>
        /// <param name="rtrn">double variable parameter, the return value type</param>
        public override void ReadFloating(out double rtrn)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Floating point writes are not supported on this handle.
        /// </summary>
        /// <param name="value">float variable parameter, the value to write</param>
        public override void WriteFloating(float value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Floating point writes are not supported on this handle.
        /// </summary>
        /// <param name="value">double variable parameter, the value to write</param>
        public override void WriteFloating(double value)
        {
            throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// Common write code for byte, ushort, uint and ulong that does the
        /// actual register / mask interactions
        /// </summary>
        /// <param name="value">Value to be written</param>
        public override void write(byte value)
        {
            // The value is converted to DataType before masking. A value that does not fit
            // DataType is handled by the converter, not here.
            DoWrite(SafeIntegerTypeConverter.ConvertTo<DataType>(value));
        }

        /// <summary>
        /// Common write code for byte, ushort, uint and ulong that does the
        /// actual register / mask interactions
        /// </summary>
        /// <param name="value">Value to be written</param>
        public override void write(ushort value)
        {
            DoWrite(SafeIntegerTypeConverter.ConvertTo<DataType>(value));
        }

        /// <summary>
        /// Common write code for byte, ushort, uint and ulong that does the
        /// actual register / mask interactions
        /// </summary>
        /// <param name="value">Value to be written</param>
        public override void write(uint value)
        {
            DoWrite(SafeIntegerTypeConverter.ConvertTo<DataType>(value));
        }

        /// <summary>
        /// Common write code for byte, ushort, uint and ulong that does the
        /// actual register / mask interactions
        /// </summary>
        /// <param name="value">Value to be written</param>
        public override void write(ulong value)
        {
            DoWrite(SafeIntegerTypeConverter.ConvertTo<DataType>(value));
        }

        public override void write(int count, byte[] valueArray, uint startPos)
        {
            throw new Exception("MaskedIntegerDataStreamAddressHandle array write not supported");
        }

        public override void write(int count, ushort[] valueArray, uint startPos)
        {
            throw new Exception("MaskedIntegerDataStreamAddressHandle array write not supported");
        }

        public override void write(int count, uint[] valueArray, uint startPos)
        {
            throw new Exception("MaskedIntegerDataStreamAddressHandle array write not supported");
        }

        public override void write(int count, ulong[] valueArray, uint startPos)
        {
            throw new Exception("MaskedIntegerDataStreamAddressHandle array write not supported");
        }


        /// <summary>
        /// Defer the write of a masked register using echo writes.
        /// Converts a deferred "value" to the native type then 
        /// defers the natively typed write to the attached Hardware address.
        /// </summary>
        /// <param name="value">Value to write into the</param>
        /// <param name="pause">Pause in nano seconds after the write</param>
        /// <param name="stream">Data stream to write to</param>
        /// <returns>Pause after wriete in nanoseconds.</returns>
        public override int DeferWrite(ulong value, int pause, List<DataPacket> stream)
        {
            Type type = typeof(DataType);

            // The deferred value is cast to DataType and queued as a whole value. The bit-field
            // merge that DoWrite performs is not applied to it.
            if (type == typeof(byte))
                return (m_Addr as IDataStreamAddress).echoWrite((byte)value, pause, stream);
            else if (type == typeof(ushort))
                return (m_Addr as IDataStreamAddress).echoWrite((ushort)value, pause, stream);
            else if (type == typeof(uint))
                return (m_Addr as IDataStreamAddress).echoWrite((uint)value, pause, stream);
            else /*type==typeof(ulong)*/
                return (m_Addr as IDataStreamAddress).echoWrite(value, pause, stream);
        }

        /// <summary>
        /// Returns Numbytes under this AddressHandle
        /// </summary>
        public override int NumBytes
        {
            // This is the whole stream size, not the width of the field.
            get { return m_Size; }
        }

        public override bool ContinuousDataStream
        {
            get { return true; }
        }

        public override int AdrsInfo(ulong value, int pause, out uint width)
        {
            Type type = typeof(DataType);

            // The ulong case is passed without a cast, because value is already ulong.
            if (type == typeof(byte))
                return (m_Addr as IDataStreamAddress).echoInfo((byte)value, pause, out width);
            else if (type == typeof(ushort))
                return (m_Addr as IDataStreamAddress).echoInfo((ushort)value, pause, out width);
            else if (type == typeof(uint))
                return (m_Addr as IDataStreamAddress).echoInfo((uint)value, pause,out width);
            else /*type==typeof(ulong)*/
                return (m_Addr as IDataStreamAddress).echoInfo(value, pause, out width);
        }

        #region private methods
        /// <summary>
        /// Common write code for byte, ushort, uint, and ulong that 
        /// does the actual register / mask interactions.
        /// </summary>
        /// <param name="val">Value to write into the masked bits</param>
        private void DoWrite(object val)
        {
            byte[] regBuff, mask, maskval;
            regBuff = mask = maskval = null;

            // An empty stream makes the write a no-op.
            if (m_Size > 0)
            {
                try
                {
                    regBuff = new byte[m_Size];
                    mask = new byte[m_Size];
                    maskval = new byte[m_Size];

                    int sval;
                    // The walk starts at the last byte, which holds bits 0..7 of the stream.
                    int rval = m_Size - 1;

                    // This moves back one byte for every full 8 bits of start. Example: size 4,
                    // start 10 ends at byte 2, bit 2. A start beyond the stream returns without
                    // writing anything.
                    for (sval = m_Start; sval >= 8; sval -= 8)
                        if ((--rval) < 0)
                        {
                            maskval = null;
                            mask = null;
                            regBuff = null;
                            return;
                        }

                    ulong valu = SafeIntegerTypeConverter.ConvertTo<ulong>(val);

                    // Each step copies one value bit, lowest first. On reaching bit 8 it moves to
                    // the previous byte. Example: start 6, width 4 covers bits 6 and 7 of the last
                    // byte, then bits 0 and 1 of the byte before it.
                    for (int w = 0; w < m_Width; w++)
                    {
                        // sval is always 0..7 here, so the shifted bit fits in a byte.
                        mask[rval] |= (byte)(1 << sval);
                        maskval[rval] |= (byte)((((valu >> w) & 1) << sval));
                        if ((++sval) >= 8)
                        {
                            // Bits of width that would fall before byte 0 are dropped, not
                            // wrapped.
                            if ((--rval) < 0) break;
                            sval -= 8;
                        }
                    }

                    var ia = m_Addr as IDataStreamAddress;
                    if (ia == null)
                        throw new Exception("MaskedIntegerDataStreamAddressHandle::doWrite(), inappropriate Address");

                    // The current stream is read with the masked-write flag. Bits outside the
                    // field keep their present values when it is written back.
                    ia.read(m_Size, regBuff, true);

                    for (int i = 0; i < m_Size; i++)
                    {
                        // Field bits are cleared and then replaced. Every other bit is left as it
                        // was read.
                        regBuff[i] &= ((byte)~mask[i]);
                        regBuff[i] |= (maskval[i]);
                    }

                    // The whole stream is written back, not only the bytes the field touches.
                    ia.write(m_Size, regBuff);
                }
                catch
                {
                    maskval = null;
                    mask = null;
                    regBuff = null;
                    throw;
                }

                maskval = null;
                mask = null;
                regBuff = null;
            }
        }

        private void DoRead(out DataType val)
        {
            byte[] regBuff = null;
            ulong tval = 0;
            // val keeps the default of 0 when the stream is empty or the start lies beyond the
            // stream.
            val = new DataType();

            if (m_Size > 0)
            {
                try
                {
                    regBuff = new byte[m_Size];

                    var ia = m_Addr as IDataStreamAddress;
                    if (ia == null)
                        throw new Exception("MaskedIntegerDataStreamAddressHandle::doRead(), inappropriate Address");

                    // This is a plain read, without the masked-write flag, because nothing is
                    // written back.
                    ia.read(m_Size, regBuff);

                    int sval;
                    int rval = m_Size - 1;

                    // This uses the same byte and bit positioning as DoWrite, so reads and writes
                    // agree on where the field lies.
                    for (sval = m_Start; sval >= 8; sval -= 8)
                        if ((--rval) < 0)
                        {
                            regBuff = null;
                            return;
                        }

                    for (int w = 0; w < m_Width; w++)
                    {
                        // Bits are gathered lowest first into tval. A field running past byte 0
                        // returns only the bits found.
                        tval |= ((ulong)((regBuff[rval] >> sval) & 1) << w);
                        if ((++sval) >= 8)
                        {
                            if ((--rval) < 0) break;
                            sval -= 8;
                        }
                    }

                    regBuff = null;

                    // The gathered bits are converted to DataType. A width larger than DataType
                    // depends on the converter.
                    val = SafeIntegerTypeConverter.ConvertTo<DataType>(tval);
                }
                catch
                {
                    regBuff = null;
                    throw;
                }
            }
        }
        #endregion
    }
}
