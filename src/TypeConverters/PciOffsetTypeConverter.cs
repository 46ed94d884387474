//-----------------------------------------------------------------------------
// PciOffsetTypeConverter.cs
//  
//  This is a type converter allows access to Pci through an offset.
//  
//-----------------------------------------------------------------------------
using System.ComponentModel;
using System.Globalization;
using System;
using System.Xml.Linq;

using HwMgr.Addresses.Pci;


namespace HwMgr.TypeConverters
{
    /// <summary>
    /// Builds a PciOffset from an XML element holding a hexadecimal offset and an optional region.
    /// </summary>
    class PciOffsetTypeConverter : TypeConverter
    {

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
           // Only XElement sources are accepted here; every other source type, strings included,
           // is left to the base converter.
           if (sourceType == typeof(XElement))
           {
              return true;
           }
           return base.CanConvertFrom(context, sourceType);
        }

        public override object
           ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
           if (value is XElement )
           {
              XElement valueElement = value as XElement;

              // The region attribute is optional and read as decimal, defaulting to 0, while the
              // element text is read as hex. Element text 1F00 with region 2 therefore gives
              // offset 7936 in region 2.
              uint tmpRegion = 0;
              if (valueElement.Attribute("region") != null)
              {
                 tmpRegion = Convert.ToUInt32(valueElement.Attribute("region").Value.ToString());
              }
              return new PciOffset(Convert.ToUInt32(valueElement.Value, 16), tmpRegion);
           }
           return base.ConvertFrom(context, culture, value);
        }
        
    }
}
