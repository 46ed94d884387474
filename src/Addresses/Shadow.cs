/*
 * Stores one 64-bit value and exposes narrower views over its low bits. Setting a narrow view
 * replaces only those bits and keeps the upper ones. The float and double views reinterpret the
 * raw bits through overlay types rather than converting numbers. Address uses this class to
 * remember the last value written to a register.
 */
using System;

namespace HwMgr.Addresses
{
    public class Shadow
    {
        private UInt64 m_Value;

        public UInt64 u64
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public UInt32 u32
        {
            get { return (UInt32)(m_Value & 0xFFFFFFFF); }
            set
            {
                // For example, with 0xAAAABBBBCCCCDDDD stored, setting u32 = 0x12345678 gives
                // 0xAAAABBBB12345678.
                m_Value &= 0xFFFFFFFF00000000;
                m_Value |= value;
            }
        }

        public UInt16 u16
        {
            get { return (UInt16)(m_Value & 0xFFFF); }
            set
            {
                m_Value &= 0xFFFFFFFFFFFF0000;
                m_Value |= value;
            }
        }

        public byte u8
        {
            get { return (byte)(m_Value & 0xFF); }
            set
            {
                m_Value &= 0xFFFFFFFFFFFFFF00;
                m_Value |= value;
            }
        }

        public double RealDouble
        {
            get
            {
                // RealDouble uses all 64 bits. RealFloat uses only the low 32 bits, through u32.
                var overlay = new DoubleUIntOverlay
                {
                    UInt64Field = m_Value
                };
                return overlay.DoubleField;
            }
            set
            {
                var overlay = new DoubleUIntOverlay();
                overlay.DoubleField = value;
                m_Value = overlay.UInt64Field;
            }
        }

        public float RealFloat
        {
            get
            {
                // The bits are reinterpreted, not converted. Under IEEE 754, 1.0f is stored as
                // 0x3F800000.
                var overlay = new FloatAndUInt32Overlay();
                overlay.UInt32Field = u32;
                return overlay.FloatField;
            }
            set
            {
                var overlay = new FloatAndUInt32Overlay();
                overlay.FloatField = value;
                u32 = overlay.UInt32Field;
            }
        }

        public static explicit operator byte(Shadow shadow)
        {
            return shadow.u8;
        }

        public static explicit operator UInt16(Shadow shadow)
        {
            return shadow.u16;
        }

        public static explicit operator UInt32(Shadow shadow)
        {
            return shadow.u32;
        }

        public static explicit operator UInt64(Shadow shadow)
        {
            return shadow.u64;
        }

        /// <summary>
        /// Chooses the view from ValueType. Any type other than byte, ushort or uint, including
        /// signed types, receives the full u64 value through the converter.
        /// </summary>
        public void GetShadow<ValueType>(out ValueType value)
            where ValueType : struct
        {
            var valueType = typeof(ValueType);
            if (valueType == typeof(byte))
            {
                value = SafeIntegerTypeConverter.ConvertTo<ValueType>(u8);
            }
            else if (valueType == typeof(ushort))
            {
                value = SafeIntegerTypeConverter.ConvertTo<ValueType>(u16);
            }
            else if (valueType == typeof(uint))
            {
                value = SafeIntegerTypeConverter.ConvertTo<ValueType>(u32);
            }
            else
            {
                value = SafeIntegerTypeConverter.ConvertTo<ValueType>(u64);
            }
        }
    }
}
