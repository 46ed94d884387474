using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Agilent.Physics.Logging;
using HwMgr.Addresses;

namespace HwMgr.AddressHandles
{
    /// <summary>
    /// This class defines methods common to Agilent.Physics.HardwareManager.AddressHandles.AgtAddressHandle and Agilent.Physics.HardwareManager.AddressHandles.RcAddressHandle
    /// and is extended via the Agilent.Physics.HardwareManager.AddressHandles.PassThruAddressHandle&lt;T&gt; class for final concrete implementation as a 
    /// template.
    /// </summary>
    public abstract class AddressHandle
    {
        protected IAddress m_Addr;
        /// <summary>
        /// Set only by DetermineNativeSize, which exists only in DEBUG builds. In release builds it
        /// stays 0.
        /// </summary>
        private UInt32 m_NativeSize;
        protected Type m_NativeType;


        public abstract int NumBytes { get; }

        /// <summary>
        /// Tells CheckAccessSize which size mismatch direction to warn about.
        /// </summary>
        protected enum LatchAction
        {
            Read,
            Write
        }

        public AddressHandle(IAddress addrIn)
        {
            m_Addr = addrIn;
        }

        /// <summary>
        /// Inform the caller how many elements make up every read or write.
        /// </summary>
        public virtual int NumElements
        {
            get { return 1; }
        }

        /// <summary>
        /// Inform the caller of the continuous mode setting
        /// </summary>
        public virtual bool ContinuousDataStream
        {
            get { return false; }
        }


        public virtual bool UseFloatingPointValues
        {
            get { return m_Addr.UseFloatingPointValues; }
        }

        #region read(NumBytesValue) methods


        /// <summary>
        /// Defined in concrete implementing classes.
        /// </summary>
        public abstract void read(out byte rtrn);
        public abstract void read(out UInt16 rtrn);
        public abstract void read(out UInt32 rtrn);
        public abstract void read(out UInt64 rtrn);
        public abstract void ReadFloating(out float rtrn);
        public abstract void ReadFloating(out double rtrn);

        public abstract void read(int count, byte[] buffer, UInt32 startPos);
        public abstract void read(int count, UInt16[] buffer, UInt32 startPos);
        public abstract void read(int count, UInt32[] buffer, UInt32 startPos);
        public abstract void read(int count, UInt64[] buffer, UInt32 startPos);
        #endregion

        #region write(NumBytesValue) methods

        /// <summary>
        /// Defined in concrete implementing classes.
        /// </summary>
        public abstract void write(byte value);
        public abstract void write(UInt16 value);
        public abstract void write(UInt32 value);
        public abstract void write(UInt64 value);

        public abstract void WriteFloating(float value);
        public abstract void WriteFloating(double value);

        public abstract void write(int count, byte[] valueArray, UInt32 startPos);
        public abstract void write(int count, UInt16[] valueArray, UInt32 startPos);
        public abstract void write(int count, UInt32[] valueArray, UInt32 startPos);
        public abstract void write(int count, UInt64[] valueArray, UInt32 startPos);
        #endregion

        #region DeferWrite and AdrsInfo methods

        public abstract int DeferWrite(UInt64 value, int pause, List<DataPacket> stream);

        public abstract int AdrsInfo(UInt64 value, int pause, out UInt32 width);

        #endregion

        #region ctrl method
       
        /// <summary>
        /// The value is boxed as UInt64 and unboxed as UInt64. If Ctrl stores a box of any other
        /// type, the cast throws InvalidCastException.
        /// </summary>
        public virtual int ctrl(int function, ref UInt64 data)
        {
            object tmpData = data;
            int result = m_Addr.Ctrl(function, ref tmpData);
            data = (UInt64)tmpData;
            return result;
        }
        #endregion

        #region Discrete Variable Width Support via helper methods

        /// <summary>
        /// This generic version of the CopyDiscreteData methods allows support for conversion between any width, assuming the
        /// calling routine appropriately casts a type to any primitive size.
        /// </summary>
        /// <typeparam name="SrcType">The type of the source array</typeparam>
        /// <typeparam name="DstType">The type of the destination array</typeparam>
        /// <param name="count">The number of source elements to convert</param>
        /// <param name="srcData">The source data</param>
        /// <param name="dstData">The destined data</param>
        public static void CopyDiscreteData<SrcType, DstType>(int count, SrcType[] srcData, DstType[] dstData)
        {
            // sanity check
            Debug.Assert(count * Marshal.SizeOf(typeof(SrcType)) <= dstData.Length * Marshal.SizeOf(typeof(DstType)),
                                                               "CopyDiscreteData() - Destination size is not large enough to hold the source: "
                                                               + (count * Marshal.SizeOf(typeof(SrcType)))
                                                               + "<=" + (dstData.Length * Marshal.SizeOf(typeof(DstType))));
                       

            // Element i maps to element i, widened or truncated by ConvertTo, so 0x1234 into a
            // byte array gives 0x34. The assert compares bytes and exists only in DEBUG, so
            // dstData must itself hold at least count elements.
            for (UInt32 i = 0; i < count; ++i)
            {
                    dstData[i] = SafeIntegerTypeConverter.ConvertTo<DstType>(srcData[i]);
            }
        }

        /// <summary>
        /// Allocate a new array of the appropriate type and call the idempotent CopyDiscreteData()
        /// </summary>
        /// <typeparam name="SrcType">The type of the source array</typeparam>
        /// <typeparam name="DstType">The type of the destination array</typeparam>
        /// <param name="count">The number of source elements to convert</param>
        /// <param name="srcData">The source data</param>
        /// <param name="dstData">The destined data - will get allocated</param>

        public static void CreateDiscreteData<SrcType, DstType>(int count, SrcType[] srcData, out DstType[] dstData)
        {
            // One destination element per source element, independent of the two widths.
            dstData = new DstType[count];

            CopyDiscreteData(count, srcData, dstData);
        }

        /// <summary>
        /// This version of CopyContinuousData() packs the source data in little-endian ordering into the destination assuming the 
        /// destination width is larger than the source width.
        /// 
        /// The source elements are taken from the last one backwards, and their bytes fill the destination elements
        /// from the last one backwards until either the source or the destination count is exhausted.
        /// </summary>
        /// <typeparam name="SrcType">The type of the source data</typeparam>
        /// <typeparam name="DstType">The type of the destined data</typeparam>
        /// <param name="srcCount">The number of the source elements to convert</param>
        /// <param name="srcData">The source data</param>
        /// <param name="dstCount">The number of destined elements</param>
        /// <param name="dstData">The destined data</param>
        public static void CopyContinuousData<SrcType, DstType>(int srcCount, SrcType[] srcData, int dstCount, DstType[] dstData)
        {
            // sanity check
            Debug.Assert(srcCount * Marshal.SizeOf(typeof(SrcType)) <= dstData.Length * Marshal.SizeOf(typeof(DstType)),
                                                               "CopyContinuousData() - Destination size is not large enough to hold the source: "
                                                               + (srcCount * Marshal.SizeOf(typeof(SrcType)))
                                                               + "<=" + (dstData.Length * Marshal.SizeOf(typeof(DstType)))
                                                               + " from src = " + Marshal.SizeOf(typeof(SrcType))
                                                               + " dst = " + Marshal.SizeOf(typeof(DstType)));

            // Works from the last elements backwards, low byte first. For bytes
            // {0x11,0x22,0x33,0x44} into two UInt16 the result is {0x1122, 0x3344}.
            Int32 srcIndex = srcCount - 1;
            Int32 dstIndex = dstCount - 1;

            // Move the remaining src data
            int shiftAmount = 0;
            for (UInt32 i = 0; i < srcCount; ++i)
            {
                for (int j = 0; j < Marshal.SizeOf(typeof(SrcType)); ++j)
                {
                    // Need to cast to a ulong value first because of this bug - http://stackoverflow.com/questions/489659/suggestions-for-c0303-error-on-explicit-cast-from-unknown-type-that-corrects-its
                    byte tmpData = (byte)(SafeIntegerTypeConverter.ConvertTo<UInt64>(srcData[srcIndex]) >> (j * 8));

                    // At shift 0 the element is overwritten, so old destination contents never mix
                    // into the packed value.
                    if (shiftAmount == 0)
                    {
                        dstData[dstIndex] = SafeIntegerTypeConverter.ConvertTo<DstType>(tmpData);
                    }
                    else
                    {
                        UInt64 tmpData1 = SafeIntegerTypeConverter.ConvertTo<UInt64>(dstData[dstIndex]) | ((UInt64)tmpData << (shiftAmount * 8));
                        dstData[dstIndex] = SafeIntegerTypeConverter.ConvertTo<DstType>(tmpData1);
                    }

                    //Shift the counter by 8 so that the dataWidth converts to multiples of 8
                    if (++shiftAmount >= Marshal.SizeOf(typeof(DstType)))
                    {
                        // Stops once the destination is full. Any remaining source elements, the
                        // lowest indices, are dropped.
                        if (--dstCount > 0)
                        {
                            dstIndex--;
                            shiftAmount = 0;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                --srcIndex;
            }
        }

        /// <summary>
        /// Similar to the CopyDiscreteData version that allocates new storage, this routine will allocate the appropriate storage
        /// to hold the destined data.  This method makes assumptions about the source data type thus avoiding pass the data count
        /// as it allocates enough storage to always contain the count value.
        /// </summary>
        /// <typeparam name="SrcType">The type of the source array</typeparam>
        /// <typeparam name="DstType">The type of the destination array</typeparam>
        /// <param name="srcCount">The count of source elements to convert</param>
        /// <param name="srcData">The source data</param>
        /// <param name="dstData">The destined data - will get allocated</param>
        /// <returns>The minimum number of destined elements required</returns>
        private static UInt32 CreateContinuousData<SrcType, DstType>(int srcCount, SrcType[] srcData, out DstType[] dstData)
        {
            // Ceiling division. Five bytes into UInt32 gives (5 + 3) / 4 = 2, and {1,2,3,4,5}
            // packs to {0x01, 0x02030405} with the short element first.
            uint dstCount = (uint)((srcCount * Marshal.SizeOf(typeof(SrcType)) + (Marshal.SizeOf(typeof(DstType)) - 1)) / Marshal.SizeOf(typeof(DstType)));

            dstData = new DstType[dstCount];

            CopyContinuousData(srcCount, srcData, (int)dstCount, dstData);

            return dstCount;
        }

        /// <summary>
        /// This routine makes sure that the size is calculated correctly from the native type.
        /// During runtime there is no cost to this call.
        /// </summary>
        [Conditional("DEBUG")]
        protected void DetermineNativeSize<DataType>()
        {
            // m_NativeType must be set before this call. A reference type leaves the size
            // unchanged, and an unsupported value type throws NotImplementedException.
            if (m_NativeType.IsValueType)
            {
                if (m_NativeType.Equals(typeof(byte)))
                {
                    m_NativeSize = 1;
                }
                else if (m_NativeType.Equals(typeof(UInt16)))
                {
                    m_NativeSize = 2;
                }
                else if (m_NativeType.Equals(typeof(UInt32)))
                {
                    m_NativeSize = 4;
                }
                else if (m_NativeType.Equals(typeof(UInt64)))
                {
                    m_NativeSize = 8;
                }
                else if (m_NativeType.Equals(typeof(float)))
                {
                    m_NativeSize = 4;
                }
                else if (m_NativeType.Equals(typeof(double)))
                {
                    m_NativeSize = 8;
                }
                else
                {
                    throw new System.NotImplementedException();
                }
            }
        }



        //
        //  Verify the caller is calling with an equivelent type

        [Conditional("DEBUG")]
        protected void CheckAccessSize(UInt32 passedSize, LatchAction action)
        {
            // Compiled out of release builds. It relies on DetermineNativeSize having run, or
            // every access compares against 0. A wider read or narrower write is traced at
            // Information level, and other mismatches only at Verbose.
            if (passedSize != m_NativeSize)
            {
                if ((passedSize > m_NativeSize && action == LatchAction.Read)
                    || (passedSize < m_NativeSize && action == LatchAction.Write))
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Information, "PassThruAddressHandle<" + m_NativeType.FullName + ">" + "Size mismatch");
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Information, "  WARNING: Potential data magnitude loss");
                }
                else
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Verbose, "PassThruAddressHandle<" + m_NativeType.FullName + ">" + "Size mismatch");
                }
            }
        }


        #endregion

    }



}
