// *****************************************************************************
//  PassThruJumboAddressHandle.cs
//    Purpose: Abstracted access to and from various interface control operations.
//             Provides a common interface to regardless of the hardware backend 
//             technology
// *****************************************************************************
using System;
using System.Collections.Generic;
using HwMgr.Addresses;
using System.Runtime.InteropServices;

namespace HwMgr.AddressHandles
{
   /// <summary>
   /// Calls are typed by DataType, the element type of the jumbo address. Each integer overload
   /// passes the caller's data straight through when its width equals Marshal.SizeOf(DataType), and
   /// otherwise goes through a DataType array. Only byte widths are compared, so with DataType
   /// Int32 a UInt32 call takes the direct path.
   /// </summary>
   internal class PassThruJumboAddressHandle <DataType> : AddressHandle
      where DataType : struct
   {
      /// <summary>
      /// Total byte span, fixed at construction as element size times element count; for example,
      /// 4-byte elements times 16 elements gives 64.
      /// </summary>
      int m_Size;
      
      public PassThruJumboAddressHandle(IJumboAddress addr)
       : base(addr)
      {
         m_Size = addr.ElementSize * addr.NumElements;

         // Records DataType as this handle's native type.
         m_NativeType = typeof (DataType);

      }

      /// <summary>
      /// NumBytes returns the value cached by the constructor, while NumElements asks the address
      /// on every call.
      /// </summary>
      public override int NumBytes { get { return m_Size; } }
      public override int NumElements { get { return HdwJumboAddress.NumElements; } }

      /// <summary>
      /// The as cast yields null when m_Addr is not an IJumboAddress, and every read and write
      /// below goes through this property.
      /// </summary>
      protected IJumboAddress HdwJumboAddress { get { return this.m_Addr as IJumboAddress; } }

      /// <summary>
      /// All four scalar reads come from SingleRead, which returns the element widened to UInt64.
      /// The cast keeps only the low bits, so with DataType UInt32 and a stored 0x1234 this byte
      /// read yields 0x34.
      /// </summary>
      public override void read(out Byte value) 
      { 
         value = (byte) SingleRead(); 
      }

      public override void read(out UInt16 value) 
      {
         value = (UInt16) SingleRead(); 
      }

      public override void read(out UInt32 value) 
      { 
         value = (UInt32) SingleRead(); 
      }

      public override void read(out UInt64 value) 
      {
         value = SingleRead(); 
      }

      public override void read(int count, Byte[] buffer, UInt32 startPos)
      {
         // The direct path is taken when DataType is one byte wide, or when count is zero or
         // negative, so the discrete-data helpers are only reached with a positive count.
         if( Marshal.SizeOf(typeof(DataType)) == 1 ||
             count <= 0 )
         {
            HdwJumboAddress.read<Byte>(count, buffer, (int)startPos, false);
         }
         else
         {
            // Otherwise CreateDiscreteData produces a DataType array from count and buffer, the
            // hardware read fills that array, and CopyDiscreteData moves the result back into the
            // caller's buffer. The order matters, because buffer only sees the new values after
            // the copy.
            DataType[] srcData;
            CreateDiscreteData<Byte, DataType>(count, buffer, out srcData);
            HdwJumboAddress.read<DataType>(count, srcData, (int)startPos, false);
            CopyDiscreteData<DataType, Byte>(count, srcData, buffer);
         }
      }

      public override void read(int count, UInt16[] buffer, UInt32 startPos)
      {
         // This overload follows the same rule as the byte overload, with 2 as the direct width.
         // DataType UInt16 or Int16 reads straight into buffer, while DataType UInt32 goes through
         // the DataType array.
         if( Marshal.SizeOf(typeof(DataType)) == 2 ||
             count <= 0 )
         {
            HdwJumboAddress.read<UInt16>(count, buffer, (int)startPos, false);
         }
         else
         {
            DataType[] srcData;
            CreateDiscreteData<UInt16, DataType>(count, buffer, out srcData);
            HdwJumboAddress.read<DataType>(count, srcData, (int)startPos, false);
            CopyDiscreteData<DataType, UInt16>(count, srcData, buffer);
         }
      }

      public override void read(int count, UInt32[] buffer, UInt32 startPos)
      {
         if( Marshal.SizeOf(typeof(DataType)) == 4 ||
             count <= 0 )
         {
            HdwJumboAddress.read<UInt32>(count, buffer, (int)startPos, false);
         }
         else
         {
            DataType[] srcData;
            CreateDiscreteData<UInt32, DataType>(count, buffer, out srcData);
            HdwJumboAddress.read<DataType>(count, srcData, (int)startPos, false);
            CopyDiscreteData<DataType, UInt32>(count, srcData, buffer);
         }
      }

      public override void read(int count, UInt64[] buffer, UInt32 startPos)
      {
         if( Marshal.SizeOf(typeof(DataType)) == 8 ||
             count <= 0 )
         {
            HdwJumboAddress.read<UInt64>(count, buffer, (int)startPos, false);
         }
         else
         {
            DataType[] srcData;
            CreateDiscreteData<UInt64, DataType>(count, buffer, out srcData);
            HdwJumboAddress.read<DataType>(count, srcData, (int)startPos, false);
            CopyDiscreteData<DataType, UInt64>(count, srcData, buffer);
         }
      }


      /// <summary>
      /// Single-value writes always send one element at position 0. When the widths differ,
      /// SafeIntegerTypeConverter converts the value to DataType first, so a Byte written with
      /// DataType UInt32 is sent as one UInt32 element.
      /// </summary>
      public override void write(Byte value) 
      {
         if( Marshal.SizeOf(typeof(DataType)) == 1 )
         {
            Byte[] tmpData = new Byte[] { value };
            HdwJumboAddress.write<Byte>(1, tmpData, 0);
         }
         else
         {
            DataType[] tmpData = new DataType[1];
            tmpData[0] = SafeIntegerTypeConverter.ConvertTo<DataType>(value);
            HdwJumboAddress.write<DataType>(1, tmpData, 0);
         }
      }

      public override void write(UInt16 value) 
      {
         if( Marshal.SizeOf(typeof(DataType)) == 2 )
         {
            UInt16[] tmpData = new UInt16[] { value };
            HdwJumboAddress.write<UInt16>(1, tmpData, 0);
         }
         else
         {
            DataType[] tmpData = new DataType[1];
            tmpData[0] = SafeIntegerTypeConverter.ConvertTo<DataType>(value);
            HdwJumboAddress.write<DataType>(1, tmpData, 0);
         }
      }

      public override void write(UInt32 value) 
      {
         if( Marshal.SizeOf(typeof(DataType)) == 4 )
         {
            UInt32[] tmpData = new UInt32[] { value };
            HdwJumboAddress.write<UInt32>(1, tmpData, 0);
         }
         else
         {
            DataType[] tmpData = new DataType[1];
            tmpData[0] = SafeIntegerTypeConverter.ConvertTo<DataType>(value);
            HdwJumboAddress.write<DataType>(1, tmpData, 0);
         }
      }

      public override void write(UInt64 value) 
      {
         if( Marshal.SizeOf(typeof(DataType)) == 8 )
         {
            UInt64[] tmpData = new UInt64[] { value };
            HdwJumboAddress.write<UInt64>(1, tmpData, 0);
         }
         else
         {
            DataType[] tmpData = new DataType[1];
            tmpData[0] = SafeIntegerTypeConverter.ConvertTo<DataType>(value);
            HdwJumboAddress.write<DataType>(1, tmpData, 0);
         }
      }

      /// <summary>
      /// Array writes mirror the reads but need no copy back: the DataType array from
      /// CreateDiscreteData goes to write&lt;DataType&gt; and is then dropped. A count of zero or
      /// less skips conversion and passes valueArray through unchanged.
      /// </summary>
      public override void write(int count, Byte[] valueArray, UInt32 startPos)
      {
         if( Marshal.SizeOf(typeof(DataType)) == 1 ||
             count <= 0 )
         {
            HdwJumboAddress.write<Byte>(count, valueArray, (int)startPos);
         }
         else
         {
            DataType[] srcData;
            CreateDiscreteData<Byte, DataType>(count, valueArray, out srcData);
            HdwJumboAddress.write<DataType>(count, srcData, (int)startPos);
         }
      }

      public override void write(int count, UInt16[] valueArray, UInt32 startPos)
      {
         if( Marshal.SizeOf(typeof(DataType)) == 2 ||
             count <= 0 )
         {
            HdwJumboAddress.write<UInt16>(count, valueArray, (int)startPos);
         }
         else
         {
            DataType[] srcData;
            CreateDiscreteData<UInt16, DataType>(count, valueArray, out srcData);
            HdwJumboAddress.write<DataType>(count, srcData, (int)startPos);
         }
      }

      public override void write(int count, UInt32[] valueArray, UInt32 startPos)
      {
         if( Marshal.SizeOf(typeof(DataType)) == 4 ||
             count <= 0 )
         {
            HdwJumboAddress.write<UInt32>(count, valueArray, (int)startPos);
         }
         else
         {
            DataType[] srcData;
            CreateDiscreteData<UInt32, DataType>(count, valueArray, out srcData);
            HdwJumboAddress.write<DataType>(count, srcData, (int)startPos);
         }
      }

      public override void write(int count, UInt64[] valueArray, UInt32 startPos)
      {
         if( Marshal.SizeOf(typeof(DataType)) == 8 ||
             count <= 0 )
         {
            HdwJumboAddress.write<UInt64>(count, valueArray, (int)startPos);
         }
         else
         {
            DataType[] srcData;
            CreateDiscreteData<UInt64, DataType>(count, valueArray, out srcData);
            HdwJumboAddress.write<DataType>(count, srcData, (int)startPos);
         }
      }

      // ---------------- Floating point Methods ---------------- //

      public override void ReadFloating(out float rtrn) { throw new System.NotSupportedException(); }
      /// <summary>
      /// Floating-point access is not offered by this handle: both ReadFloating overloads and both
      /// WriteFloating overloads throw NotSupportedException.
      /// </summary>
      public override void ReadFloating(out double rtrn) { throw new System.NotSupportedException(); }

      public override void WriteFloating(float value) { throw new System.NotSupportedException(); }
      public override void WriteFloating(double value) { throw new System.NotSupportedException(); }

      // ---------------- Deferred Write and Address Information Members ---------------- //

      public override int DeferWrite(UInt64 value, int pause, List<DataPacket> stream) 
      { return HdwJumboAddress.echoWrite(value, pause, stream); }

      /// <summary>
      /// AdrsInfo, like DeferWrite above it, returns whatever the address's echo method returns,
      /// and echoInfo sets width.
      /// </summary>
      public override int AdrsInfo(UInt64 value, int pause, out UInt32 width) 
      { return HdwJumboAddress.echoInfo(value, pause, out width); }

      // ---------------- Private Methods ---------------- //
      protected UInt64 SingleRead()
      {
         // The element type is chosen by exact match on DataType: byte, UInt16 and UInt32 each
         // read one element of their own type. Any other DataType, including signed ones such as
         // Int16, falls into the final branch and calls read<UInt64> for one element.
         Type tDataType = typeof(DataType);

         if (tDataType == typeof(byte))
         {
            byte[] scalar = new byte[1];
            HdwJumboAddress.read<byte>(1, scalar, 0, false);
            return scalar[0];
         }
         else if (tDataType == typeof(UInt16))
         {
            UInt16[] scalar = new UInt16[1];
            HdwJumboAddress.read<UInt16>(1, scalar, 0, false);
            return scalar[0];
         }
         else if (tDataType == typeof(UInt32))
         {
            UInt32[] scalar = new UInt32[1];
            HdwJumboAddress.read<UInt32>(1, scalar, 0, false);
            return scalar[0];
         }
         else
         {
            UInt64[] scalar = new UInt64[1];
            HdwJumboAddress.read<UInt64>(1, scalar, 0, false);
            return scalar[0];
         }
      }

   }
}
