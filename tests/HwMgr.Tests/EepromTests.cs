using System;
using System.Collections.Generic;
using System.Linq;
using HwMgr.Devices;
using HwMgr.Latches;
using Xunit;

namespace HwMgr.Tests
{
    /// <summary>
    /// EEPROM bytes and board headers of the example's device file: a synthesizer found on the
    /// serial bus through its hardware id word and a filter board found through its EEPROM header;
    /// and Eeprom/Device_File.xml: a board with a shadowed EEPROM latch, and an IVI instrument.
    /// </summary>
    public class EepromTests
    {
        private const string FilterHeader = "20,1,E2000-60020,US00001234,A0001,B,Filter,5,7";
        private const string TopologyHeader = "20,1,E2000-60020,US00001234,A0001,A,Filter,0,0";

        /// <summary>
        /// Builds the example's device file, which the test project copies to Data/Example.
        /// </summary>
        private static HardwareManager Build(string fileName = "Example/Device_File.xml")
        {
            return TestData.Build(fileName);
        }

        [Fact]
        public void EepromLatchBytesReadBackAtTheirOwnOffsetOfTheChip()
        {
            HardwareManager manager = Build();
            Assert.True(manager.EeHeaderWrite("EEHEAD_0050", FilterHeader));

            // The calibration latch starts after the header in the same EEPROM.
            EepromLatch cal = manager.GetEepromLatch("EECAL_0050");
            byte[] data = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
            Assert.True(cal.Set(data.Length, data, 0));
            byte[] readBack = new byte[data.Length];
            Assert.True(cal.Get(readBack.Length, readBack, 0));
            Assert.Equal(data, readBack);

            string header;
            Assert.True(manager.EeHeaderRead("EEHEAD_0050", out header));
            Assert.Equal(FilterHeader, header);
        }

        [Fact]
        public void BoardHeaderIsWrittenAndReadBySlot()
        {
            HardwareManager manager = Build();
            string header;
            string revised = "20,2,E2000-60020,US00005678,A0002,C,Filter,0,1";
            Assert.True(manager.EeHeaderWrite(5, 0, revised));
            Assert.True(manager.EeHeaderRead(5, 0, out header));
            Assert.Equal(revised, header);

            // A name with a comma gives ten fields: the write is refused and the header stays.
            Assert.False(manager.EeHeaderWrite(5, 0, "20,2,E2000-60020,US00005678,A0002,C,Filter, Low,0,1"));
            Assert.True(manager.EeHeaderRead(5, 0, out header));
            Assert.Equal(revised, header);

            EeHeaderAccessInfo info = HardwareManager.ParseEeHeader(manager.GetEepromLatch("EEHEAD_0050"));
            Assert.Equal(new object[] { "Serial", 0, 5, 0, "0020.02", "E2000-60020", revised },
                         new object[] { info.BusType, info.Bus, info.Slot, info.Subaddress, info.HardwareIdRev,
                                        info.AssemblyName, info.HeaderData });
        }

        [Fact]
        public void HeaderListsShowTheBoardsOfTheBus()
        {
            HardwareManager manager = Build();

            List<EeHeaderAccessInfo> info = new List<EeHeaderAccessInfo>();
            Assert.True(manager.GetEeHeaderAccessInfo(info));
            Assert.Equal(new[] { "EEHEAD_0050" }, info.Select(i => i.LatchName));

            ManagedEepromHeader header = Assert.Single(manager.GetEepromHeaders());
            Assert.Equal(new object[] { "EEHEAD_0050", "E2000-60020", "0020.01", TopologyHeader },
                         new object[] { header.LatchName, header.AssemblyName, header.HardwareIdString, header.HeaderString });

            // The filter board is listed through its header latch, the synthesizer (no header)
            // through the hardware id found by probing; each bus position once.
            Assert.Equal(new[] { "EEHEAD_0050 E2000-60020 0.5.0 0020.01", " E2000-60010 0.3.0 0012.03" },
                         manager.GetLocalBusAssemblies().Select(h => String.Format("{0} {1} {2}.{3}.{4} {5}",
                             h.LatchName, h.AssemblyName, h.Bus, h.Slot, h.SubAddress, h.HardwareIdString)));
        }

        [Fact]
        public void HeaderChangedBehindItsChecksumIsRefused()
        {
            HardwareManager manager = Build();
            Assert.True(manager.EeHeaderWrite("EEHEAD_0050", FilterHeader));

            // One byte of the serial number changes; the stored checksum does not.
            Assert.True(manager.GetEepromLatch("EEHEAD_0050").Set(1, new byte[] { (byte)'X' }, 14));
            string header;
            Assert.False(manager.EeHeaderRead("EEHEAD_0050", out header));
            Assert.Equal(string.Empty, header);
        }

        [Fact]
        public void IviInstrumentIsListedAfterTheBoardHeaders()
        {
            List<ManagedEepromHeader> headers = Build("Eeprom/Device_File.xml").GetEepromHeaders();
            Assert.Equal(new[] { "EEHEAD_0061 E4000-60020", " E4000-60030" },
                         headers.Select(h => h.LatchName + " " + h.AssemblyName));
        }

        [Fact]
        public void ShadowEepromLatchCopiesItsWritesToItsShadow()
        {
            HardwareManager manager = Build("Eeprom/Device_File.xml");
            byte[] data = { 0xC0, 0xFF, 0xEE };
            Assert.True(manager.GetEepromLatch("AMP_LIVE_0061").Set(data.Length, data, 0));
            byte[] copy = new byte[data.Length];
            Assert.True(manager.GetEepromLatch("AMP_COPY_0061").Get(copy.Length, copy, 0));
            Assert.Equal(data, copy);
        }

        [Fact]
        public void HeaderGivenInTheTopologyIsReadFromTheBoardItFound()
        {
            HardwareManager manager = Build();
            Assert.Empty(manager.ErrorList);

            // The probe read the header and matched the filter description, so the board has its
            // own latches (not the probe latches of an unknown board) and its header EEPROM holds
            // the header.
            Assert.NotNull(manager.GetLatch("FILTER_BW_0050"));
            Assert.Null(manager.GetLatch("MEMID_0050"));
            string header;
            Assert.True(manager.EeHeaderRead("EEHEAD_0050", out header));
            Assert.Equal(TopologyHeader, header);
        }

        [Fact]
        public void NonHeaderLatchIsNotTreatedAsAHeader()
        {
            HardwareManager manager = Build();
            string header;
            Assert.False(manager.EeHeaderWrite("EECAL_0050", FilterHeader));
            Assert.False(manager.EeHeaderRead("EECAL_0050", out header));
            Assert.Equal(string.Empty, header);
            Assert.Null(HardwareManager.ParseEeHeader(manager.GetEepromLatch("EECAL_0050")));
        }

        [Fact]
        public void HeaderWriteByAssemblyReachesOnlyPciAndUsbHeaders()
        {
            HardwareManager manager = Build();
            Assert.True(manager.EeHeaderWrite("EEHEAD_0050", FilterHeader));

            // Assembly and instance (50, from the "_0050" suffix) match, but the header sits on the
            // serial bus.
            Assert.False(manager.EeHeaderWrite("E2000-60020", "20,2,E2000-60020,US00005678,A0002,C,Filter,0,1", 50));
            string header;
            Assert.True(manager.EeHeaderRead("EEHEAD_0050", out header));
            Assert.Equal(FilterHeader, header);
        }

        [Fact]
        public void HeaderListsAreEmptyWithoutHeaderLatches()
        {
            HardwareManager manager = TestData.Build("Inventory/Device_File.xml");

            // Not even the serial board or the IVI instrument is listed then.
            Assert.Null(manager.GetEepromHeaders());
            Assert.Empty(manager.GetLocalBusAssemblies());
        }
    }
}
