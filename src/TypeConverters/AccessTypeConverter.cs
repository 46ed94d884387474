//-----------------------------------------------------------------------------
// AccessTypeConverter.cs
//
//  Converts the access text of an address (for example ReadWrite) to an AccessType.
//
//-----------------------------------------------------------------------------
using System.ComponentModel;

using HwMgr.Addresses;

namespace HwMgr.TypeConverters
{
    /// <summary>
    /// Reads an AccessType from its name, in any letter case.
    /// </summary>
    class AccessTypeConverter : EnumConverter
    {
        public AccessTypeConverter()
            : base(typeof(AccessType))
        {
        }
    }
}
