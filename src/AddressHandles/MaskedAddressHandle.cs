/*
 * Exposes one bit field inside a native integer register, reached through an IAddress, as a plain
 * integer value. The field is given either by a start bit and width or by a bit mask of the
 * generic type T. Both constructors reduce it to a shift, a set mask applied to the unshifted
 * value, and a clear mask that zeroes the field in place. Reads fetch the whole register, shift it
 * down and mask it. Writes read the register, clear the field, OR in the shifted new value and
 * write the result back. When the caller's integer width differs from T, the private mismatched
 * helpers access the register at T's width through a ulong.
 */
using System;
using System.Runtime.InteropServices;
using HwMgr.Addresses;
using System.Collections.Generic;

namespace HwMgr.AddressHandles
{
    /// <summary>
    /// Address Handle for masked data
    /// </summary>
    internal class MaskedAddressHandle<T> : AddressHandle where T : struct
    {
        
        private uint m_Shift;   //Number of bits to shift
        private uint m_Width;   //Number of bits used
        /// <summary>
        /// Holds the field mask before shifting, so it is applied after the register is shifted
        /// down on read and before the value is shifted up on write.
        /// </summary>
        private ulong m_SetMask; //Mask to Set bits
        /// <summary>
        /// Has zeros over the field and ones elsewhere, so ANDing the register with it erases the
        /// old field value and keeps the neighbouring bits.
        /// </summary>
        private ulong m_ClearMask;  // Mask to clear non used bits.

        /// <summary>
        /// Constructs a masked AddressHandle with a shift and width.
        /// </summary>
        /// <param name="addrIn">Native address for the masked value</param>
        /// <param name="startIn">Bit to shift teh value into.</param>
        /// <param name="widthIn">Number of bits in this value.</param>
        public MaskedAddressHandle(IAddress addrIn, uint startIn, uint widthIn)
            : base(addrIn)
        {
            // Builds a run of m_Width one bits by shifting them in one at a time. For start 4 and
            // width 3 the loop gives 0b111 = 7, so the set mask is 7 and the clear mask is ~0x70,
            // whose low byte is 0x8F. A width of 0 leaves the set mask at 0 and the clear mask all
            // ones, so reads return 0 and writes change nothing. Widths of 64 or more give all 64
            // bits set.
            ulong width_mask = 0;

            m_Shift = startIn;//start bit location in the parameter
            m_Width = widthIn;//Width (number of bits) of the parameter

            // create the width mask
            for (int i = 1; i <= m_Width; i++)
            {
                width_mask = (width_mask << 1) | 1;
            }

            m_SetMask = width_mask;
            m_ClearMask = ~(width_mask << (int)m_Shift);
        }

        /// <summary>
        /// Constructs a masked AddressHandle with a bit mask.
        /// </summary>
        /// <param name="addrIn">Native address for the masked value</param>
        /// <param name="mask">Bitmask to define masked areas</param>
        public MaskedAddressHandle(IAddress addrIn, T mask)
            : base(addrIn)
        {
            // No shift is applied, so the field keeps its register position. A byte mask 0x0F
            // reads back as register & 0x0F, and a write merges value & 0x0F into those same bits.
            m_Shift = 0;//start bit location in the parameter
            m_SetMask = SafeIntegerTypeConverter.ConvertTo<ulong>(mask);

            // The clear mask is inverted at T's own width, so for a byte mask 0x0F it is 0xF0. Any
            // T other than the four unsigned integer types throws here.
            Type gT = typeof(T);
            if (gT == typeof(byte))
                m_ClearMask = (byte)(~(byte)m_SetMask);
            else if (gT == typeof(ushort))
                m_ClearMask = (ushort)(~(ushort)m_SetMask);
            else if (gT == typeof(uint))
                m_ClearMask = ~(uint)m_SetMask;
            else if (gT == typeof(ulong))
                m_ClearMask = ~m_SetMask;
            else throw new Exception("MaskedAddressHandle - Invalid type: " + gT.ToString());
        }

        public override void read(out byte rtrn)
        {
            // rtrn is T is true only when T is byte. In that case the register is read directly at
            // its native width; otherwise MismatchedSizeRead reads it as T and widens it to ulong.
            rtrn = 0;
            ulong value;
            if (rtrn is T)
            {
                m_Addr.read(out rtrn);
                value = rtrn;
            }
            else
                value = MismatchedSizeRead();
            // Shifting down by m_Shift and then ANDing with the set mask isolates the field. With
            // shift 4, width 3 and register 0xDB this gives (0xDB >> 4) & 7 = 5. The cast to byte
            // drops any field bits above bit 7.
            rtrn = (byte)(((value) >> ((int)m_Shift)) & m_SetMask);
        }

        public override void read(out ushort rtrn)
        {
            rtrn = 0;
            ulong value;
            // Same pattern as the byte read, with the direct path taken only when T is ushort.
            if (rtrn is T)
            {
                m_Addr.read(out rtrn);
                value = rtrn;
            }
            else
                value = MismatchedSizeRead();

            rtrn = (ushort)(((value) >> ((int)m_Shift)) & m_SetMask);
        }

        public override void read(out uint rtrn)
        {
            rtrn = 0;
            ulong value;
            // The direct path is taken only when T is uint; the cast drops field bits above bit
            // 31.
            if (rtrn is T)
            {
                m_Addr.read(out rtrn);
                value = rtrn;
            }
            else
                value = MismatchedSizeRead();
            rtrn = (uint)(((value) >> ((int)m_Shift)) & m_SetMask);
        }

        public override void read(out ulong rtrn)
        {
            rtrn = 0;
            ulong value;
            if (rtrn is T)
            {
                m_Addr.read(out rtrn);
                value = rtrn;
            }
            else
                value = MismatchedSizeRead();
            // No cast is applied here, so a field up to 64 bits wide is returned whole.
            rtrn = (((value) >> ((int)m_Shift)) & m_SetMask);
        }

        /// <summary>
        /// Floating-point access is refused on masked fields; both floating reads and both floating
        /// writes throw HardwareManagerException.
        /// </summary>
        public override void ReadFloating(out double rtrn)
        {
            throw new HardwareManagerException("MaskedAddressHandle.WriteReal: Not supported");
        }

        public override void ReadFloating(out float rtrn)
        {
            throw new HardwareManagerException("MaskedAddressHandle.WriteReal: Not supported");
        }


        /// <summary>
        /// Array reads and writes are not available on this handle and throw
        /// NotImplementedException.
        /// </summary>
        public override void read(int count, byte[] buffer, uint startPos)
        {
            throw new System.NotImplementedException();
        }

        public override void read(int count, ushort[] buffer, uint startPos)
        {
            throw new System.NotImplementedException();
        }

        public override void read(int count, uint[] buffer, uint startPos)
        {
            throw new System.NotImplementedException();
        }

        public override void read(int count, ulong[] buffer, uint startPos)
        {
            throw new System.NotImplementedException();
        }

        public override void write(byte value)
        {
            // This is a read-modify-write. The register is read with the flag set to true (the
            // flag MismatchedSizeRead names maskedWrite), the field is cleared, the new value is
            // masked and shifted in, and the result is written back. With register 0xAB, shift 4,
            // width 3 and value 5: 0xAB & 0x8F = 0x8B, then 0x8B | 0x50 = 0xDB.
            if (value is T)
            {
                byte temp;
                m_Addr.read(out temp, true);
                temp &= (byte)m_ClearMask;
                temp |= (byte)(((value & m_SetMask) << ((int)m_Shift)));
                m_Addr.write(temp);
            }
            else
            {
                // When T is not byte, the merge is done in a ulong at T's width and
                // MismatchedSizeWrite truncates the result back to T. Bits of value beyond the set
                // mask never reach the register.
                ulong temp = MismatchedSizeRead(true);
                temp &= m_ClearMask;
                temp |= ((value & m_SetMask) << ((int)m_Shift));
                MismatchedSizeWrite(temp);
            }
        }

        public override void write(ushort value)
        {
            // Same read-modify-write as the byte overload, direct only when T is ushort.
            if (value is T)
            {
                ushort temp;
                m_Addr.read(out temp, true);
                temp &= (ushort)m_ClearMask;
                temp |= (ushort)(((value & m_SetMask) << ((int)m_Shift)));
                m_Addr.write(temp);
            }
            else
            {
                ulong temp = MismatchedSizeRead(true);
                temp &= m_ClearMask;
                temp |= ((value & m_SetMask) << ((int)m_Shift));
                MismatchedSizeWrite(temp);
            }
        }

        public override void write(uint value)
        {
            // Same read-modify-write as the byte overload, direct only when T is uint.
            if (value is T)
            {
                uint temp;
                m_Addr.read(out temp, true);
                temp &= (uint)m_ClearMask;
                temp |= (uint)(((value & m_SetMask) << ((int)m_Shift)));
                m_Addr.write(temp);
            }
            else
            {
                ulong temp = MismatchedSizeRead(true);
                temp &= m_ClearMask;
                temp |= ((value & m_SetMask) << ((int)m_Shift));
                MismatchedSizeWrite(temp);
            }
        }

        public override void write(ulong value)
        {
            ulong temp;

            // Here temp is already a ulong, so both branches merge at full width and differ only
            // in how the register is accessed.
            if (value is T)
            {
                m_Addr.read(out temp, true);
                temp &= m_ClearMask;
                temp |= (((value & m_SetMask) << ((int)m_Shift)));
                m_Addr.write(temp);
            }
            else
            {
                temp = MismatchedSizeRead(true);
                temp &= m_ClearMask;
                temp |= ((value & m_SetMask) << ((int)m_Shift));
                MismatchedSizeWrite(temp);
            }
        }

        public override void WriteFloating(double value)
        {
            throw new HardwareManagerException("MaskedAddressHandle.WriteReal: Not supported");
        }

        public override void WriteFloating(float value)
        {
            throw new HardwareManagerException("MaskedAddressHandle.WriteReal: Not supported");
        }

        public override void write(int count, byte[] valueArray, uint startPos)
        {
            throw new System.NotImplementedException();
        }

        public override void write(int count, ushort[] valueArray, uint startPos)
        {
            throw new System.NotImplementedException();
        }

        public override void write(int count, uint[] valueArray, uint startPos)
        {
            throw new System.NotImplementedException();
        }

        public override void write(int count, ulong[] valueArray, uint startPos)
        {
            throw new System.NotImplementedException();
        }

        #region Private Methods
        /// <summary>
        /// Method is used only in cases where the underlying PassThrough is
        /// attached to a different sized backing than T.  Example:
        /// m_maskHandle = new MaskedAddressHandle&lt;UInt16&gt;(m_hdwHandle);
        ///  where m_hdwHandle is a byte BACKING.
        ///  This method reads a variable number of bytes as the source HdwHandle backing
        ///  is cast as T and read as T.
        /// </summary>
        /// <returns></returns>
        private ulong MismatchedSizeRead(bool maskedWrite = false)
        {
            // The struct constraint on T makes IsValueType true, so the type switch always runs.
            // Only byte, UInt16, UInt32 and UInt64 are handled, and any other T throws
            // NotImplementedException. maskedWrite is passed straight to the address read: it is
            // true from the write paths and false from the read paths.
            ulong data = 0;
            Type thisType = typeof(T);

            if (thisType.IsValueType)
            {
                if (thisType.Equals(typeof(byte)))
                {
                    byte byte64;
                    m_Addr.read(out byte64, maskedWrite);
                    data = byte64;
                }
                else if (thisType.Equals(typeof(UInt16)))
                {
                    UInt16 uint32;
                    m_Addr.read(out uint32, maskedWrite);
                    data = uint32;
                }
                else if (thisType.Equals(typeof(UInt32)))
                {
                    UInt32 uint16;
                    m_Addr.read(out uint16, maskedWrite);
                    data = uint16;
                }
                else if (thisType.Equals(typeof(UInt64)))
                {
                    UInt64 uint8;
                    m_Addr.read(out uint8, maskedWrite);
                    data = uint8;
                }
                else throw new NotImplementedException();
            }
            return data;
        }

        private void MismatchedSizeWrite(ulong value)
        {
            // Narrows the merged ulong to T before writing, so bits above T's width are dropped;
            // for example, a merged 0x1DB with T byte is written as 0xDB.
            Type thisType = typeof(T);
            if (thisType.IsValueType)
            {
                if (thisType.Equals(typeof(byte)))
                {
                    byte data = (byte)value;
                    m_Addr.write(data);
                }
                else if (thisType.Equals(typeof(UInt16)))
                {
                    UInt16 data = (ushort)value;
                    m_Addr.write(data);
                }
                else if (thisType.Equals(typeof(UInt32)))
                {
                    UInt32 data = (uint)value;
                    m_Addr.write(data);
                }
                else if (thisType.Equals(typeof(UInt64)))
                {
                    UInt64 data = value;
                    m_Addr.write(data);
                }
                else throw new NotImplementedException();
            }
        }
        #endregion

        public override int NumBytes
        {
            // Reports the size of T, not of the type a caller reads or writes through; for T
            // ushort this is 2.
            get { return Marshal.SizeOf(typeof(T)); }
        }

        /// <summary>
        /// Defer the write of a masked register using echo writes.
        /// </summary>
        /// <param name="value">Value to write into the</param>
        /// <param name="pause">Pause in nano seconds after the write</param>
        /// <param name="stream">Data stream to write to</param>
        ///  /// <returns>Pause after wriete in nanoseconds.</returns>
        public override int DeferWrite(ulong value, int pause, List<DataPacket> stream)
        {
            // Merges value into the current register contents the same way write does, then hands
            // the full register value to echoWrite. The deferred packet therefore carries every
            // bit of the register, not just the field. The current value is read as a ulong and
            // without the flag the write paths pass.
            ulong temp;
            m_Addr.read(out temp);
            temp &= m_ClearMask;
            temp |= (((value & m_SetMask) << ((int)m_Shift)));
            value = temp;

            return m_Addr.echoWrite(value, pause, stream);
        }

        /// <summary>
        /// Return info for deferred writes using masked values.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="pause"></param>
        /// <param name="width"></param>
        /// <returns></returns>
        public override int AdrsInfo(ulong value, int pause, out uint width)
        {
            // Computes the same merged register value as DeferWrite and returns what echoInfo
            // reports for it, which also fills width.
            ulong temp;
            m_Addr.read(out temp);
            temp &= m_ClearMask;
            temp |= (((value & m_SetMask) << ((int)m_Shift)));
            value = temp;

            return m_Addr.echoInfo(value, pause, out width);
        }

    }
}
