/*
 * Forwards integer and floating-point reads and writes directly to an IAddress whose native width
 * is DataType. When the requested type equals DataType, the call goes straight to the address.
 * Otherwise a private helper accesses the address at DataType's width and converts the value
 * through ulong or double, widening or truncating it. m_NativeType, set in the constructor, is the
 * type those helpers switch on. Array writes accept only a single element at position zero, and
 * deferred writes narrow a ulong to DataType before handing it to the address's echo methods.
 */
using System;
using System.Runtime.InteropServices;
using HwMgr.Addresses;
using System.Collections.Generic;

namespace HwMgr.AddressHandles
{
    /// <summary>
    /// Address Handle passing values straight through to the address
    /// </summary>
    internal class PassThruAddressHandle<DataType> : AddressHandle where DataType : struct
    {
        
       
        /// <summary>
        /// Constructs a pass-through AddressHandle.
        /// </summary>
        /// <param name="addrIn">Native address for the value</param>
        public PassThruAddressHandle(IAddress addrIn)
            : base(addrIn)
        {
            // Must be set before any mismatched access, because the helpers branch on this type.
            // An unsupported type fails only when one of those helpers runs.
            m_NativeType = typeof(DataType);

        }

        public override int NumBytes
        {
            // Size of DataType in bytes, for example 4 for uint, whichever overload a caller uses.
            get { return Marshal.SizeOf(typeof(DataType)); }
        }

        #region read methods
        public override void read(out byte rtrn)
        {
            rtrn = 0;
            // True only when DataType is byte. For a wider DataType the register is read at full
            // width and cast down, so a ushort register holding 0x1234 reads here as 0x34.
            if (rtrn is DataType)
            {
                m_Addr.read(out rtrn);
            }
            else
            {
                rtrn = (byte)MismatchedSizeRead();
            }
        }

        public override void read(out ushort rtrn)
        {
            rtrn = 0;
            if (rtrn is DataType)
            {
                m_Addr.read(out rtrn);
            }
            else
                rtrn = (ushort)MismatchedSizeRead();
        }

        public override void read(out uint rtrn)
        {
            rtrn = 0;
            if (rtrn is DataType)
            {
                m_Addr.read(out rtrn);
            }
            else
                rtrn = (uint)MismatchedSizeRead();
        }

        public override void read(out ulong rtrn)
        {
            rtrn = 0;
            // For a narrower DataType the mismatched read zero-extends the register value, so a
            // byte register holding 0xAB reads as 0xAB.
            if (rtrn is DataType)
            {
                m_Addr.read(out rtrn);
            }
            else
                rtrn = MismatchedSizeRead();
        }

        public override void ReadFloating(out float rtrn)
        {
            rtrn = 0.0f;
            // When DataType is double, the register is read as a double and cast to float, which
            // can lose precision. An integer DataType makes MismatchedSizeRealRead throw
            // NotImplementedException.
            if (rtrn is DataType)
            {
                m_Addr.ReadReal(out rtrn);
            }
            else
                rtrn = (float)MismatchedSizeRealRead();
        }

        public override void ReadFloating(out double rtrn)
        {
            rtrn = 0.0;
            if (rtrn is DataType)
            {
                m_Addr.ReadReal(out rtrn);
            }
            else
                rtrn = MismatchedSizeRealRead();
        }

        /// <summary>
        /// Array reads always throw, unlike the array writes below, which accept a single element.
        /// </summary>
        public override void read( int count, byte[] buffer, uint startPos)
        {
            throw new Exception("PassThruAddressHandle array read not supported");
        }

        public override void read( int count, ushort[] buffer, uint startPos)
        {
            throw new Exception("PassThruAddressHandle array read not supported");
        }

        public override void read( int count, uint[] buffer, uint startPos)
        {
            throw new Exception("PassThruAddressHandle array read not supported");
        }

        public override void read( int count, ulong[] buffer, uint startPos)
        {
            throw new Exception("PassThruAddressHandle array read not supported");
        }
        #endregion

        #region write methods
        public override void write(byte value)
        {
             // A byte aimed at a wider register is zero-extended through ulong and written at
             // DataType's width.
             if (value is DataType)
            {
                m_Addr.write(value);
            }
            else
            {
                MismatchedSizeWrite(value);
            }
        }

        public override void write(ushort value)
        {
            if (value is DataType)
            {
                m_Addr.write(value);
            }
            else
            {
                MismatchedSizeWrite(value);
            }
        }

        public override void write(uint value)
        {
            if (value is DataType)
            {
                m_Addr.write(value);
            }
            else
            {
                // A wider value aimed at a narrower register is truncated, so write(0x1234u) on a
                // byte register stores 0x34.
                MismatchedSizeWrite(value);
            }
        }

        public override void write(ulong value)
        {
            if (value is DataType)
            {
                m_Addr.write(value);
            }
            else
            {
                MismatchedSizeWrite(value);
            }
        }

        public override void WriteFloating(float value)
        {
            // A float sent to a double-backed address is widened by MismatchedSizeRealWrite, and a
            // double sent to a float-backed address is narrowed. An integer DataType throws
            // NotImplementedException.
            if (value is DataType)
            {
                m_Addr.WriteReal(value);
            }
            else
                MismatchedSizeRealWrite(value);
        }

        public override void WriteFloating(double value)
        {
            if (value is DataType)
            {
                m_Addr.WriteReal(value);
            }
            else
                MismatchedSizeRealWrite(value);
        }


        public override void write(int count, byte[] valueArray, uint startPos)
        {
            // Only count 1 with startPos 0 is accepted; it behaves exactly like the single-value
            // write of valueArray[0], and anything else throws.
            if (count == 1 && startPos == 0)
                if (valueArray[0] is DataType)
                {
                    m_Addr.write(valueArray[0]);
                }
                else
                {
                    MismatchedSizeWrite(valueArray[0]);
                }
            else throw new Exception("PassThruAddressHandle: array write not supported on this AddressHandle");
        }

        public override void write(int count, ushort[] valueArray, uint startPos)
        {
            if (count == 1 && startPos == 0)
                if (valueArray[0] is DataType)
                {
                    m_Addr.write(valueArray[0]);
                }
                else
                {
                    MismatchedSizeWrite(valueArray[0]);
                }
            else throw new Exception("PassThruAddressHandle: array write not supported on this AddressHandle");
        }

        public override void write(int count, uint[] valueArray, uint startPos)
        {
            if (count == 1 && startPos == 0)
                if (valueArray[0] is DataType)
                {
                    m_Addr.write(valueArray[0]);
                }
                else
                {
                    MismatchedSizeWrite(valueArray[0]);
                }
            else throw new Exception("PassThruAddressHandle: array write not supported on this AddressHandle");
        }

        public override void write(int count, ulong[] valueArray, uint startPos)
        {
            if (count == 1 && startPos == 0)
                if (valueArray[0] is DataType)
                {
                    m_Addr.write(valueArray[0]);
                }
                else
                {
                    MismatchedSizeWrite(valueArray[0]);
                }
            else throw new Exception("PassThruAddressHandle: array write not supported on this AddressHandle");
        }
        #endregion

        public override int DeferWrite(ulong value, int pause, List<DataPacket> stream)
        {
            // The ulong is cast down to DataType before echoWrite, so a byte-backed address given
            // 0x1FF defers 0xFF. A DataType outside the four unsigned integer types throws
            // NotImplementedException.
            if (typeof(DataType) == typeof(byte))
                return m_Addr.echoWrite((byte)value, pause, stream);
            else if (typeof(DataType) == typeof(ushort))
                return m_Addr.echoWrite((ushort)value, pause, stream);
            else if (typeof(DataType) == typeof(uint))
                return m_Addr.echoWrite((uint)value, pause, stream);
            else if (typeof(DataType) == typeof(ulong))
                return m_Addr.echoWrite(value, pause, stream);
            else throw new NotImplementedException();
        }

        public override int AdrsInfo(ulong value, int pause, out uint width)
        {
            // Applies the same narrowing as DeferWrite and returns echoInfo's result together with
            // its width.
            if (typeof(DataType) == typeof(byte))
                return m_Addr.echoInfo((byte)value, pause, out width);
            else if (typeof(DataType) == typeof(ushort))
                return m_Addr.echoInfo((ushort)value, pause, out width);
            else if (typeof(DataType) == typeof(uint))
                return m_Addr.echoInfo((uint)value, pause, out width);
            else if (typeof(DataType) == typeof(ulong))
                return m_Addr.echoInfo(value, pause, out width);
            else throw new NotImplementedException();
        }

        #region Private Methods
        private void MismatchedSizeWrite(ulong value)
        {
            // Truncates value to m_NativeType and calls the write for that width, so 0x1234
            // becomes 0x34 for byte. Non-integer native types throw NotImplementedException.
            Type nativeType = m_NativeType;
            if (nativeType.IsValueType)
            {
                if (nativeType.Equals(typeof(byte)))
                {
                    byte data = (byte)value;
                    m_Addr.write(data);
                }
                else if (nativeType.Equals(typeof(UInt16)))
                {
                    UInt16 data = (ushort)value;
                    m_Addr.write(data);
                }
                else if (nativeType.Equals(typeof(UInt32)))
                {
                    UInt32 data = (uint)value;
                    m_Addr.write(data);
                }
                else if (nativeType.Equals(typeof(UInt64)))
                {
                    m_Addr.write(value);
                }
                else throw new NotImplementedException();
            }
        }

        private void MismatchedSizeRealWrite(double value)
        {
            // Chooses the float or double WriteReal by m_NativeType; a double narrowed to float
            // can lose precision.
            Type nativeType = m_NativeType;
            if (nativeType.IsValueType)
            {
                if (nativeType.Equals(typeof(float)))
                {
                    float data = (float)value;
                    m_Addr.WriteReal(data);
                }
                else if (nativeType.Equals(typeof(double)))
                {
                    m_Addr.WriteReal(value);
                }
                else throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Method is used only in cases where the underlying PassThrough is
        /// attached to a different sized backing than T.  Example:
        /// m_maskHandle = new MaskedAddressHandle&lt;UInt16&gt;(m_hdwHandle);
        ///  where m_hdwHandle is a byte BACKING.
        ///  This method reads a variable number of bytes as the source HdwHandle backing
        ///  is cast as T and read as T.
        /// </summary>
        /// <returns></returns>
        private ulong MismatchedSizeRead()
        {
            // Reads at m_NativeType's width and zero-extends into a ulong, which the callers then
            // cast to their own type. Any type other than the four unsigned integers throws.
            ulong data = 0;
            Type nativeType = m_NativeType;
            if (nativeType.IsValueType)
            {
                if (nativeType.Equals(typeof(byte)))
                {
                    byte byte64;
                    m_Addr.read(out byte64);
                    data = byte64;
                }
                else if (nativeType.Equals(typeof(UInt16)))
                {
                    UInt16 uint32;
                    m_Addr.read(out uint32);
                    data = uint32;
                }
                else if (nativeType.Equals(typeof(UInt32)))
                {
                    UInt32 uint16;
                    m_Addr.read(out uint16);
                    data = uint16;
                }
                else if (nativeType.Equals(typeof(UInt64)))
                {
                    UInt64 uint8;
                    m_Addr.read(out uint8);
                    data = uint8;
                }
                else throw new NotImplementedException();
            }
            return data;
        }
        /// <summary>
        /// Method is used only in cases where the underlying PassThrough is
        /// attached to a different sized backing than T.  Example:
        /// m_maskHandle = new MaskedAddressHandle&lt;UInt16&gt;(m_hdwHandle);
        ///  where m_hdwHandle is a byte BACKING.
        ///  This method reads a variable number of bytes as the source HdwHandle backing
        ///  is cast as T and read as T.
        /// </summary>
        /// <returns></returns>
        private double MismatchedSizeRealRead()
        {
            // Reads at float or double width according to m_NativeType and returns a double; a
            // float value widens exactly. Integer native types throw NotImplementedException.
            double data = 0;
            Type nativeType = m_NativeType;
            if (nativeType.IsValueType)
            {
                if (nativeType.Equals(typeof(float)))
                {
                    float float32;
                    m_Addr.ReadReal(out float32);
                    data = float32;
                }
                else if (nativeType.Equals(typeof(double)))
                {
                    double float64;
                    m_Addr.ReadReal(out float64);
                    data = float64;
                }
                else throw new NotImplementedException();
            }
            return data;
        }
        #endregion
    }
}
