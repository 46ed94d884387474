//-----------------------------------------------------------------------------
// DataOrderTypeConverter.cs
//
//  Converts the direction text of a serial address (MsbFirst or LsbFirst) to a DataOrder.
//
//-----------------------------------------------------------------------------
using System.ComponentModel;

using HwMgr.Addresses.Serial;

namespace HwMgr.TypeConverters
{
    /// <summary>
    /// Reads a SerialAddress.DataOrder from its name, in any letter case.
    /// </summary>
    class DataOrderTypeConverter : EnumConverter
    {
        public DataOrderTypeConverter()
            : base(typeof(SerialAddress.DataOrder))
        {
        }
    }
}
