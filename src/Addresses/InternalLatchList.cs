/*
 * Holds named 64-bit latch values in a public dictionary. Component-model conversion goes through
 * LatchListTypeConverter. The constructor creates an empty dictionary, so List is non-null until
 * someone reassigns it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using HwMgr.TypeConverters;

namespace HwMgr.Addresses
{
    [TypeConverter(typeof(LatchListTypeConverter))]
    public class InternalLatchList
    {
        public Dictionary<string, UInt64> List;
        public InternalLatchList()
        {
            List = new Dictionary<string, UInt64>();
        }
    }
}
