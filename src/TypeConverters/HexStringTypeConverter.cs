//-----------------------------------------------------------------------------
// HexStringTypeConverter.cs
//
//  Converts hexadecimal text, with or without a 0x prefix, to a HexStringContainer.
//
//-----------------------------------------------------------------------------
using System;
using System.ComponentModel;
using System.Globalization;

using HwMgr.Addresses;

namespace HwMgr.TypeConverters
{
    /// <summary>
    /// Reads a HexStringContainer from hex text such as "0F" or "0x0F".
    /// </summary>
    class HexStringTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                // Convert.ToUInt64 with base 16 accepts an optional 0x prefix.
                return new HexStringContainer(Convert.ToUInt64(((string)value).Trim(), 16));
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
