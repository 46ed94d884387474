//-----------------------------------------------------------------------------
// SerialBusSpeedTypeConverter.cs
//
//  Converts the speed text of an address, in bits per second, to a SerialBusSpeed.
//
//-----------------------------------------------------------------------------
using System;
using System.ComponentModel;
using System.Globalization;

using HwMgr.Addresses.Serial;

namespace HwMgr.TypeConverters
{
    /// <summary>
    /// Builds a SerialBusSpeed from decimal text, for example "1000000".
    /// </summary>
    class SerialBusSpeedTypeConverter : TypeConverter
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
                return new SerialBusSpeed(UInt32.Parse(((string)value).Trim(), CultureInfo.InvariantCulture));
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
