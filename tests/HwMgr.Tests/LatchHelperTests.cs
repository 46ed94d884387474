using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using HwMgr.Addresses;
using HwMgr.Addresses.Pci;
using HwMgr.Latches;
using Xunit;

namespace HwMgr.Tests
{
    /// <summary>
    /// The latch list helpers: the sorter callers use on latch lists, the converters the XML
    /// property parser looks up through TypeDescriptor, and the integer converter the handles use
    /// between element widths.
    /// </summary>
    public class LatchHelperTests
    {
        private static HardwareManager Build()
        {
            return TestData.Build("Latches/Device_File.xml");
        }

        [Fact]
        public void LatchSorterOrdersLatchesAsTheManagerListsThem()
        {
            HardwareManager manager = Build();
            List<string> expected = manager.Latches.Select(latch => latch.Name).ToList();
            Assert.True(expected.Count > 2);

            List<LatchBase> latches = new List<LatchBase>(manager.Latches);
            latches.Reverse();
            latches.Sort(new LatchSorter());
            Assert.Equal(expected, latches.Select(latch => latch.Name));
        }

        [Fact]
        public void PciOffsetIsReadFromTheElementAsHexWithItsRegion()
        {
            // The offset 1C of REG reaches the simulated address as 28, which Ctrl 0 returns.
            Assert.Equal(0x1C, Build().GetLatch("REG_0").Ctrl());

            // The parser asks for a string converter first; this one takes only the element.
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(PciOffset));
            Assert.False(converter.CanConvertFrom(typeof(string)));
            Assert.True(converter.CanConvertFrom(typeof(XElement)));
            PciOffset offset = (PciOffset)converter.ConvertFrom(XElement.Parse("<offset region=\"12\">1F</offset>"));
            Assert.Equal(0x1Fu, offset.Value);
            Assert.Equal(12u, offset.Region);
        }

        [Fact]
        public void LatchListIsReadFromItemsAndRejectedWhole()
        {
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(InternalLatchList));
            Assert.True(converter.CanConvertFrom(typeof(string)));

            // An item without a value is skipped; values are decimal.
            InternalLatchList list = (InternalLatchList)converter.ConvertFrom(
                "<setuplist><item><name>GATE</name><value>10</value></item>" +
                "<item><name>NOVALUE</name></item>" +
                "<item><name>LOAD</name><value>3</value></item></setuplist>");
            Assert.Equal(new Dictionary<string, ulong> { { "GATE", 10 }, { "LOAD", 3 } }, list.List);

            // A repeated name or a value that is not decimal rejects the whole list.
            Assert.Null(converter.ConvertFrom(
                "<l><item><name>A</name><value>1</value></item><item><name>A</name><value>2</value></item></l>"));
            Assert.Null(converter.ConvertFrom("<l><item><name>A</name><value>0x1</value></item></l>"));
        }

        [Fact]
        public void SafeIntegerConversionWidensBlockElementsAndCutsValues()
        {
            // Bytes written to a block of 4-byte elements are widened one element each.
            Latch block = Build().GetLatch("BLOCK_0");
            Assert.True(block.Set(4, new byte[] { 0x01, 0x02, 0x80, 0xFF }));
            uint[] readBack = new uint[4];
            Assert.True(block.Get(readBack));
            Assert.Equal(new uint[] { 0x01, 0x02, 0x80, 0xFF }, readBack);

            // Signed values sign-extend before the cut; unsigned ones are only cut.
            Assert.Equal(0xFFFFFFFEu, SafeIntegerTypeConverter.ConvertTo<uint>((short)-2));
            Assert.Equal((byte)0x34, SafeIntegerTypeConverter.ConvertTo<byte>(0x1234u));
            Assert.Equal((ushort)0x2345, SafeIntegerTypeConverter.ConvertTo<ushort>(0x12345L));

            // Signed targets take the bits as they are, and a signed byte sign-extends too.
            Assert.Equal(-2, SafeIntegerTypeConverter.ConvertTo<int>((short)-2));
            Assert.Equal((sbyte)-1, SafeIntegerTypeConverter.ConvertTo<sbyte>((byte)0xFF));
            Assert.Equal(0xFFFFFFFEu, SafeIntegerTypeConverter.ConvertTo<uint>((sbyte)-2));
        }
    }
}
