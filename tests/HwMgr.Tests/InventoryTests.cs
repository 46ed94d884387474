using HwMgr.Devices;
using Xunit;

namespace HwMgr.Tests
{
    /// <summary>
    /// The device inventory of a simulated build: two copies of a PCI card, a board on a serial
    /// bus and an IVI instrument.
    /// </summary>
    public class InventoryTests
    {
        private static HardwareManager Build()
        {
            return TestData.Build("Inventory/Device_File.xml");
        }

        [Fact]
        public void InventoryNamesThePciCardTheSerialBoardAndTheIviInstrument()
        {
            HardwareManager manager = Build();
            Assert.Empty(manager.ErrorList);

            // Registry order; the IVI description is registered once, as instance 0.
            Assert.Equal(new[] { "E3000-60001_0", "E3000-60001_1", "E3000-60010_0030", "E3000-60002_0",
                                 "E3000-60030_0", "VISA_INTERFACE_1" },
                         manager.GetAssemblyIDs());

            Assert.Equal(0u, manager.GetPciDevice("E3000-60001", "0").Instance);
            Assert.Equal(@"\\.\InvPci:0", manager.GetFullDeviceFileName("E3000-60001", "0"));
            Assert.Null(manager.GetPciDeviceExtension("E3000-60001", "0"));
            // Only a bridge extension has a path name.
            Assert.Null(manager.GetDevicePathName("E3000-60001", "0"));

            // A serial board answers with the bus it hangs off.
            Assert.IsType<SerialBusDevice>(manager.GetPciDevice("E3000-60010", "0030"));
            Assert.Equal(@"\\.\InvSpie:0", manager.GetFullDeviceFileName("E3000-60010", "0030"));

            // The IVI instrument is no PCI device; its hexadecimal device id is its hardware id.
            Assert.Equal(0x1F, manager.GetIviDevice("E3000-60030", "0").HardwareId);
            Assert.Null(manager.GetPciDevice("E3000-60030", "0"));
            Assert.Null(manager.GetFullDeviceFileName("E3000-60030", "0"));
        }

        [Fact]
        public void SuffixPicksAmongCardsOfOneAssemblyId()
        {
            HardwareManager manager = Build();
            Assert.Equal(@"\\.\InvPci:1", manager.GetFullDeviceFileName("E3000-60001", "1"));
            // A suffix that matches no later card leaves the first one.
            Assert.Equal(0u, manager.GetPciDevice("E3000-60001", "7").Instance);
        }
    }
}
