//-----------------------------------------------------------------------------
// LatchListConverter.cs
//  
//  TypeConverters used to deserialize the Hardware xml file
//  
//-----------------------------------------------------------------------------
using System.ComponentModel;
using System.Globalization;
using System;
using System.Xml.Linq;
using System.Linq;

using HwMgr.Addresses;

using Agilent.Physics.Logging;
using System.Diagnostics;

namespace HwMgr.TypeConverters
{
    /// <summary>
    /// Turns an XML string into an InternalLatchList of name and UInt64 value pairs; only string
    /// sources are handled here.
    /// </summary>
    public class LatchListTypeConverter : TypeConverter
    {

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        public override object
           ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                InternalLatchList rtrn = new InternalLatchList();
                try
                {


                    // Each item element, at any depth, must contain exactly one name and exactly
                    // one value descendant; an item with name A and value 5 adds A with 5. The
                    // value goes through Convert.ToUInt64, so it must be a plain decimal number.
                    foreach (XElement item in XElement.Parse(value as string).Descendants("item"))
                    {
                        if (item.Descendants("name").Count() == 1 &&
                            item.Descendants("value").Count() == 1)
                        {
                            string tmpName = item.Descendants("name").First().Value;
                            UInt64 tmpValue = Convert.ToUInt64(item.Descendants("value").First().Value);
                            rtrn.List.Add(tmpName, tmpValue);
                        }
                        else
                        {
                            // An item that lacks either part, or has more than one of either, is
                            // traced as an error together with the whole input string and skipped,
                            // and parsing continues.
                            PhysicsTrace.Trace(TraceEventType.Error,
                                              "Item definition error: " + value);
                        }
                    }
                }
                catch
                {
                    // Any exception, whether from malformed XML, a value that is not a UInt64, or
                    // the Add call, returns null and discards the items already added.
                    return null;
                }

                return rtrn;
            }
            return base.ConvertFrom(context, culture, value);
        }


    }
}
