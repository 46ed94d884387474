// *****************************************************************************
//  ResizeAddressHandle.cs
//    Purpose: Abstracted access to and from various interface control operations.
//             Provides a common interface to regardless of the hardware backend 
//             technology
// *****************************************************************************
using System;
using System.Collections.Generic;
using HwMgr.Addresses;
using HwMgr.Addresses.Serial;


namespace HwMgr.AddressHandles
{
   /// <summary>
   /// Maps fixed-width integer calls onto a data stream address whose byte size, ByteSize, need not
   /// match the caller's type. When the request's byte length equals ByteSize, the stream is used
   /// directly. Otherwise the data is repacked through a byte buffer of exactly ByteSize bytes.
   /// </summary>
   internal class ResizeDataStreamAddressHandle : AddressHandle
   {
      public ResizeDataStreamAddressHandle(IDataStreamAddress addr)
       : base(addr)
      {
      }

      /// <summary>
      /// Both sizes are taken from the address on each call rather than cached.
      /// </summary>
      public override int NumBytes { get { return HdwDataStreamAddress.ByteSize; } }
      public override int NumElements { get { return HdwDataStreamAddress.NumElements; } }
      /// <summary>
      /// This handle always reports a continuous data stream.
      /// </summary>
      public override bool ContinuousDataStream { get { return true; } }

      /// <summary>
      /// The as cast makes this null unless m_Addr is a DataStreamAddress instance, not merely some
      /// IDataStreamAddress; every member below depends on it.
      /// </summary>
      protected DataStreamAddress HdwDataStreamAddress { get { return this.m_Addr as DataStreamAddress; } }

      public override void read(out Byte value)
      {
         // A byte read works only when ByteSize is 1. There is no resize path for a single byte,
         // so any other size throws.
         if( 1 == HdwDataStreamAddress.ByteSize )
         {
            Byte[] buffer;
            buffer = new Byte[1];
            HdwDataStreamAddress.read(1, buffer, false);
            value = buffer[0];
         }
         else
         {
            // This shouldn't really happen, an explicit copy is not possible with the Read method
            // so a doubt remains whether it ends up exceeding the stream buffers
            throw new Exception("ResizeDataStreamAddressHandle::read(byte&), Inadequate return data allocation");
         }
      }

      public override void read(out UInt16 value) 
      {
         // There are three cases by ByteSize: a size of exactly 2 reads directly, a smaller size
         // goes through ResizeRead, and a larger one throws. The UInt32 and UInt64 overloads
         // follow the same rule with 4 and 8, so a UInt32 read from a 3-byte stream is resized,
         // while one from a 6-byte stream throws.
         if( 2 == HdwDataStreamAddress.ByteSize )
         {
            UInt16[] buffer;
            buffer = new UInt16[1];
            HdwDataStreamAddress.read(1, buffer, false);
            value = buffer[0];
         }
         else if( 2 > HdwDataStreamAddress.ByteSize )
         {
            this.ResizeRead<UInt16>(out value);
         }
         else
         {
            // This shouldn't really happen, an explicit copy is not possible with the Read method
            // so a doubt remains whether it ends up exceeding the stream buffers
            throw new Exception("ResizeDataStreamAddressHandle::read(UInt16&), Inadequate return data allocation");
         }
      }

      public override void read(out UInt32 value) 
      {
         if( 4 == HdwDataStreamAddress.ByteSize )
         {
            UInt32[] buffer;
            buffer = new UInt32[1];
            HdwDataStreamAddress.read(1, buffer, false);
            value = buffer[0];
         }
         else if( 4 > HdwDataStreamAddress.ByteSize )
         {
            this.ResizeRead<UInt32>(out value);
         }
         else
         {
            // This shouldn't really happen, an explicit copy is not possible with the Read method
            // so a doubt remains whether it ends up exceeding the stream buffers
            throw new Exception("ResizeDataStreamAddressHandle::read(UInt32&), Inadequate return data allocation");
         }
      }

      public override void read(out UInt64 value) 
      {
         if( 8 == HdwDataStreamAddress.ByteSize )
         {
            UInt64[] buffer;
            buffer = new UInt64[1];
            HdwDataStreamAddress.read(1, buffer, false);
            value = buffer[0];
         }
         else if( 8 > HdwDataStreamAddress.ByteSize )
         {
            this.ResizeRead<UInt64>(out value);
         }
         else
         { 
            // This shouldn't really happen, an explicit copy is not possible with the Read method
            // so a doubt remains whether it ends up exceeding the stream buffers
            throw new Exception("ResizeDataStreamAddressHandle::read(UInt64&), Inadequate return data allocation");
         }
      }
      
      public override void read(int count, Byte[] buffer, UInt32 startPos)
      {
         // Array reads compare the caller's total bytes with ByteSize: equal reads directly,
         // larger resizes and smaller throws. In this overload count itself is the byte length.
         if( count == HdwDataStreamAddress.ByteSize )
         {
            HdwDataStreamAddress.read(count, buffer, false);
         }
         else if( count > HdwDataStreamAddress.ByteSize )
         {
            this.ResizeRead<Byte>(count, buffer);
         }
         else
         {
            throw new Exception("ResizeDataStreamAddressHandle::read(uint, byte*), Inadequate return data allocation");
         }
      }

      public override void read(int count, UInt16[] buffer, UInt32 startPos)
      {
         // For example, count 3 gives 6 bytes: a ByteSize of 6 reads directly, 4 resizes and 8
         // throws.
         if( (count * 2) == HdwDataStreamAddress.ByteSize )
         {
            HdwDataStreamAddress.read(count, buffer, false);
         }
         else if( (count * 2) > HdwDataStreamAddress.ByteSize )
         {
            this.ResizeRead<UInt16>(count, buffer);
         }
         else
         {
            throw new Exception("ResizeDataStreamAddressHandle::read(uint, UInt16*), Inadequate return data allocation");
         }
      }
      
      public override void read(int count, UInt32[] buffer, UInt32 startPos)
      {
         if( (count * 4) == HdwDataStreamAddress.ByteSize )
         {
            HdwDataStreamAddress.read(count, buffer, false);
         }
         else if( (count * 4) > HdwDataStreamAddress.ByteSize )
         {
            this.ResizeRead<UInt32>(count, buffer);
         }
         else
         {
            throw new Exception("ResizeDataStreamAddressHandle::read(uint, UInt32*), Inadequate return data allocation");
         }
      }

      public override void read(int count, UInt64[] buffer, UInt32 startPos)
      {
         if( (count * 8) == HdwDataStreamAddress.ByteSize )
         {
            HdwDataStreamAddress.read(count, buffer, false);
         }
         else if( (count * 8) > HdwDataStreamAddress.ByteSize )
         {
            this.ResizeRead<UInt64>(count, buffer);
         }
         else
         {
            throw new Exception("ResizeDataStreamAddressHandle::read(uint, UInt64*), Inadequate return data allocation");
         }
      }

      
      public override void write(Byte value) 
      {
         // Unlike reads, writes never throw on a size mismatch. Any ByteSize other than the type's
         // width, whether smaller or larger, goes through ResizeWrite.
         if( 1 == HdwDataStreamAddress.ByteSize )
         {
            Byte[] buffer;
            buffer = new Byte[] { value };
            HdwDataStreamAddress.write(1, buffer);
         }
         else
         {
            this.ResizeWrite<Byte>(value);
         }
      }

      public override void write(UInt16 value) 
      {
         if( 2 == HdwDataStreamAddress.ByteSize )
         {
            UInt16[] buffer;
            buffer = new UInt16[] { value };
            HdwDataStreamAddress.write(1, buffer);
         }
         else
         {
            this.ResizeWrite<UInt16>(value);
         }
      }

      public override void write(UInt32 value) 
      {
         if( 4 == HdwDataStreamAddress.ByteSize )
         {
            UInt32[] buffer;
            buffer = new UInt32[] { value };
            HdwDataStreamAddress.write(1, buffer);
         }
         else
         {
            this.ResizeWrite<UInt32>(value);
         }
      }

      public override void write(UInt64 value) 
      {
         if( 8 == HdwDataStreamAddress.ByteSize )
         {
            UInt64[] buffer;
            buffer = new UInt64[] { value };
            HdwDataStreamAddress.write(1, buffer);
         }
         else
         {
            this.ResizeWrite<UInt64>(value);
         }
      }

      public override void write(int count, Byte[] valueArray, UInt32 startPos)
      {
         // Here count is the byte length; anything other than exactly ByteSize is resized.
         if( count == HdwDataStreamAddress.ByteSize )
         {
            HdwDataStreamAddress.write(count, valueArray);
         }
         else
         {
            this.ResizeWrite<Byte>(count, valueArray);
         }
      }

      public override void write(int count, UInt16[] valueArray, UInt32 startPos)
      {
         if( (count * 2) == HdwDataStreamAddress.ByteSize )
         {
            HdwDataStreamAddress.write(count, valueArray);
         }
         else
         {
            this.ResizeWrite<UInt16>(count, valueArray);
         }
      }

      public override void write(int count, UInt32[] valueArray, UInt32 startPos)
      {
         // For example, two UInt32 values (8 bytes) written to a 6-byte stream do not match, so
         // they go out through ResizeWrite as one 6-byte buffer.
         if( (count * 4) == HdwDataStreamAddress.ByteSize )
         {
            HdwDataStreamAddress.write(count, valueArray);
         }
         else
         {
            this.ResizeWrite<UInt32>(count, valueArray);
         }
      }

      public override void write(int count, UInt64[] valueArray, UInt32 startPos)
      {
         if( (count * 8) == HdwDataStreamAddress.ByteSize )
         {
            HdwDataStreamAddress.write(count, valueArray);
         }
         else
         {
            this.ResizeWrite<UInt64>(count, valueArray);
         }
      }

      // ---------------- Floating point Methods ---------------- //

      public override void ReadFloating(out float rtrn) { throw new System.NotSupportedException(); }
      /// <summary>
      /// No floating-point path exists here either: both ReadFloating overloads and both
      /// WriteFloating overloads throw NotSupportedException.
      /// </summary>
      public override void ReadFloating(out double rtrn) { throw new System.NotSupportedException(); }

      public override void WriteFloating(float value) { throw new System.NotSupportedException(); }
      public override void WriteFloating(double value) { throw new System.NotSupportedException(); }

      // ---------------- Deferred Write and Address Information Members ---------------- //

      public override int DeferWrite(UInt64 value, int pause, List<DataPacket> stream) 
      { return HdwDataStreamAddress.echoWrite(value, pause, stream); }

      /// <summary>
      /// AdrsInfo, like DeferWrite above it, returns the data stream address's echo result
      /// unchanged, and echoInfo sets width.
      /// </summary>
      public override int AdrsInfo(UInt64 value, int pause, out UInt32 width) 
      { return HdwDataStreamAddress.echoInfo(value, pause, out width); }


      // ---------------- Private Methods ---------------- //

      private void ResizeWrite<DataType>(DataType srcData)
      {
         // Wraps the single value in a one-element array so that scalar and array writes share one
         // resize path.
         var srcCount = 1;
         DataType[] srcBuffer = new DataType[1];
         srcBuffer[0] = srcData;
         this.ResizeWrite<DataType>(srcCount, srcBuffer);
      }

      /// <summary>
      /// The stream always receives exactly ByteSize bytes: CopyContinuousData copies the caller's
      /// srcCount elements into a fresh buffer of that size, which is then written in full.
      /// </summary>
      private void ResizeWrite<DataType>(int srcCount, DataType[] srcData)
      {
         byte[] outBuffer;
         int outSize = HdwDataStreamAddress.ByteSize;
         outBuffer = new byte[outSize];
         CopyContinuousData<DataType, byte>(srcCount, srcData, outSize, outBuffer);
         HdwDataStreamAddress.write(outSize, outBuffer);
      }

      /// <summary>
      /// The one-element buffer starts at zero for the integer types used here, and that zero is
      /// what seeds the byte buffer in the array overload.
      /// </summary>
      private void ResizeRead<DataType>(out DataType rtrnData)
      {
         var rtrnCount = 1;
         DataType[] rtrnBuffer = new DataType[1];
         this.ResizeRead(rtrnCount, rtrnBuffer);
         rtrnData = rtrnBuffer[0];
      }
      
      /// <summary>
      /// Three steps run in order: seed a ByteSize byte buffer from rtrnData, read ByteSize bytes
      /// from the stream into it, then copy the bytes back into rtrnData. Because of the seeding,
      /// the buffer holds the caller's current values rather than zeros when read is called.
      /// </summary>
      private void ResizeRead<DataType>(int rtrnCount, DataType[] rtrnData)
      {
         byte[] rtrnBuffer;
         int rtrnSize = HdwDataStreamAddress.ByteSize;
         rtrnBuffer = new byte[rtrnSize];
         CopyContinuousData<DataType, byte>(rtrnCount, rtrnData, rtrnSize, rtrnBuffer);
         HdwDataStreamAddress.read(rtrnSize, rtrnBuffer, false);
         CopyContinuousData<byte, DataType>(rtrnSize, rtrnBuffer, rtrnCount, rtrnData);
      }
   }
}
