/*
 * Builds device files and checks latch round trips on a PCI card, on a serial board found by
 * probing, and on swap-endian addresses. One swap-endian test also reads the PCI region directly
 * to see the stored byte order. The other uses a file whose simulated card has no region.
 */
using HwMgr.Latches;
using Xunit;

namespace HwMgr.Tests
{
    public class BuildTests
    {
        [Fact]
        public void SimulatedBuildGivesLatchesOfPciCardAndProbedSerialBoard()
        {
            HardwareManager manager = TestData.Build("Device_File.xml");

            // An empty error list shows the file built cleanly before any latch is used.
            Assert.Empty(manager.ErrorList);

            // PCI card, instance 0.
            Latch ctrl = manager.GetLatch("CTRL_0");
            Assert.True(ctrl.Set(0x12345678u));
            uint value = 0;
            Assert.True(ctrl.Get(ref value));
            Assert.Equal(0x12345678u, value);

            // The board found at slot 3, subaddress 0 of bus 0 through its hardware id.
            Latch freq = manager.GetLatch("SYNTH_FREQ_0030");
            Assert.True(freq.Set((ushort)0xBEEF));
            ushort freqValue = 0;
            Assert.True(freq.Get(ref freqValue));
            Assert.Equal(0xBEEF, freqValue);
        }

        [Fact]
        public void SwapEndianAddressReachesTheSimulatedPciRegion()
        {
            HardwareManager manager = TestData.Build("Device_File.xml");

            // <setvalue> 0x11223344 was written through the region during Build, bytes swapped.
            uint value = 0;
            Assert.True(manager.GetLatch("SWAPPED_0").Get(ref value));
            Assert.Equal(0x11223344u, value);
            // The latch returns 0x11223344, but the raw region read at offset 0x20 returns
            // 0x44332211, the same four bytes reversed. The swap therefore happens in the address,
            // not in the region.
            Assert.Equal(0x44332211, manager.GetPciDevice("E1000-60001", "0").MemReadInt(0x20));
        }

        [Fact]
        public void SwapEndianAddressKeepsItsValueOnASimulatedCardWithoutRegion()
        {
            HardwareManager manager = TestData.Build("Inventory/Device_File.xml");

            Latch swapped = manager.GetLatch("SWAPPED_1");
            // Every byte of 0xA1B2C3D4 differs, so any reordering would show up in the read-back.
            Assert.True(swapped.Set(0xA1B2C3D4u));
            uint value = 0;
            Assert.True(swapped.Get(ref value));
            Assert.Equal(0xA1B2C3D4u, value);
        }
    }
}
