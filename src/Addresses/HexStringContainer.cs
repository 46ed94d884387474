/*
 * Wraps a ulong in a class that carries a TypeConverter attribute. Component-model conversion of
 * the value therefore goes through HexStringTypeConverter.
 */
using System.ComponentModel;
using HwMgr.TypeConverters;

namespace HwMgr.Addresses
{
    [TypeConverter(typeof(HexStringTypeConverter))]
    public class HexStringContainer
    {
        public ulong Value;

        public HexStringContainer(ulong value)
        {
            Value = value;
        }
    }
}
