using System;
using System.Runtime.InteropServices;

namespace HwMgr
{
    /// <summary>
    /// Converts an integer value to the width of DataType by truncating or extending its bits.
    /// </summary>
    public static class SafeIntegerTypeConverter
    {
        public static DataType ConvertTo<DataType>(object value)
        {
            // get the bitwidth for this datatype
            int bitwidth = Marshal.SizeOf(typeof(DataType));

            // Pull the value out in it's simplest form from the type of the provided value
            object valueObj;
            // The value must implement IConvertible. Otherwise the cast throws
            // InvalidCastException, and a null value throws NullReferenceException.
            switch(((IConvertible)value).GetTypeCode())
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    {
                        // Signed sources go through Int64 so negatives sign-extend. For example -1
                        // becomes 0xFF as a byte or 0xFFFF as a ushort, and 0x1234 truncates to
                        // 0x34 as a byte.
                        ulong tmpValue = (ulong)Convert.ToInt64(value);

                        switch (bitwidth)
                        {
                            case 1:     // SizeOf(byte) = 1
                                valueObj = (byte)(tmpValue);
                                break;
                            case 2:     // SizeOf(ushort) = 2
                                valueObj = (ushort)(tmpValue);
                                break;
                            case 4:     // SizeOf(uint) = 4, and sizeOf(float) = 4
                                valueObj = (uint)(tmpValue);
                                break;
                            case 8:     // SizeOf(ulong) = 8, and sizeOf(double) = 8
                                valueObj = tmpValue;
                                break;
                            default:
                                throw new ArgumentException("Invalid DataType");
                        }
                    }
                    break;

                default:
                    {
                        // Other sources go through ToUInt64, which throws OverflowException for a
                        // negative floating value.
                        ulong tmpValue = Convert.ToUInt64(value);

                        switch (bitwidth)
                        {
                            case 1:     // SizeOf(byte) = 1
                                valueObj = (byte)(tmpValue);
                                break;
                            case 2:     // SizeOf(ushort) = 2
                                valueObj = (ushort)(tmpValue);
                                break;
                            case 4:     // SizeOf(uint) = 4, and sizeOf(float) = 4
                                valueObj = (uint)(tmpValue);
                                break;
                            case 8:     // SizeOf(ulong) = 8, and sizeOf(double) = 8
                                valueObj = tmpValue;
                                break;
                            default:
                                throw new ArgumentException("Invalid DataType");
                        }
                    }
                    break;
            }

            // Signed integer targets take the bits as they are, so 0xFF becomes -1 as an sbyte.
            switch (Type.GetTypeCode(typeof(DataType)))
            {
                case TypeCode.SByte:
                    valueObj = unchecked((sbyte)(byte)valueObj);
                    break;
                case TypeCode.Int16:
                    valueObj = unchecked((short)(ushort)valueObj);
                    break;
                case TypeCode.Int32:
                    valueObj = unchecked((int)(uint)valueObj);
                    break;
                case TypeCode.Int64:
                    valueObj = unchecked((long)(ulong)valueObj);
                    break;
            }

            // ChangeType converts numerically, not bitwise. uint 5 becomes 5.0f.
            return (DataType)Convert.ChangeType(valueObj, typeof(DataType));
        }
    }
}
