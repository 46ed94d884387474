/*
 * Each test builds the shared HardwareManager.Instance from a device file, looks up latches by
 * name and checks their values through Value, Set and Get. The register, mask and field latches
 * all map onto the REG register, so a write through one is read back through the others. Names
 * ending in _0 and _1 pick the latch of the first or second device instance.
 */
using HwMgr.Devices;
using HwMgr.Latches;
using Xunit;

namespace HwMgr.Tests
{
    /// <summary>
    /// Latches of every form built by a simulated Build from Latches/Device_File.xml: a PCI card
    /// with register, region and setvalue latches, and a serial board with a data stream.
    /// </summary>
    public class LatchTests
    {
        private static HardwareManager Build(string fileName)
        {
            return TestData.Build("Latches/" + fileName);
        }

        [Fact]
        public void PassThroughMaskAndFieldLatchesShareOneRegister()
        {
            HardwareManager manager = Build("Device_File.xml");
            Assert.Empty(manager.ErrorList);
            Latch reg = manager.GetLatch("REG_0");
            Latch low = manager.GetLatch("REG_LOW_0");
            Latch field = manager.GetLatch("REG_CTL_0");

            reg.Value = 0x12345678;
            Assert.Equal(0x12345678UL, reg.Value);

            // A masked write keeps every bit outside its mask or field.
            Assert.True(low.Set(0xABu));
            // The low latch's mask covers the low byte, so 0x12345678 with 0xAB written becomes
            // 0x123456AB.
            Assert.Equal(0x123456ABUL, reg.Value);
            // Bits above the field width are dropped before the shift.
            Assert.True(field.Set(0x2Fu));
            Assert.Equal(0x12345FABUL, reg.Value);

            uint value = 0;
            // Get shifts the field back down, giving 0xF rather than 0xF00.
            Assert.True(field.Get(ref value));
            Assert.Equal(0xFu, value);
            Assert.Equal(0xABUL, low.Value);
        }

        [Fact]
        public void ControlTypeGivesControlLatchAndOnlyHdwLatchHonoursLock()
        {
            HardwareManager manager = Build("Device_File.xml");
            Latch reg = manager.GetLatch("REG_0");
            Latch field = manager.GetLatch("REG_CTL_0");
            Assert.IsType<HdwLatch>(reg);
            Assert.IsType<ControlLatch>(field);

            reg.Value = 0x100;
            reg.Lock = true;
            // The locked Set still reports success, but the register keeps 0x100.
            Assert.True(reg.Set(0x200u));
            Assert.Equal(0x100UL, reg.Value);

            // A control latch has no lock of its own, so its write still lands.
            Assert.True(field.Set(0x3u));
            Assert.Equal(0x300UL, reg.Value);

            reg.Lock = false;
            Assert.True(reg.Set(0x200u));
            Assert.Equal(0x200UL, reg.Value);
        }

        [Fact]
        public void SetvalueIsWrittenAtBuild()
        {
            ushort value = 0;
            // The value comes from the file's setvalue, and no Set runs before this read.
            Assert.True(Build("Device_File.xml").GetLatch("INIT_0").Get(ref value));
            Assert.Equal(4660, value);
        }

        [Fact]
        public void RegionBlockLatchWritesAndReadsArrays()
        {
            Latch block = Build("Device_File.xml").GetLatch("BLOCK_0");
            Assert.Equal(4, block.NumElements);
            // Four 4-byte elements give 16 bytes.
            Assert.Equal(16, block.NumBytes);

            Assert.True(block.Set(4, new uint[] { 1, 2, 3, 4 }));
            // A start position writes from that element on and leaves the ones before it.
            Assert.True(block.Set(2, new uint[] { 7, 8 }, 2));
            uint[] readBack = new uint[4];
            Assert.True(block.Get(readBack));
            Assert.Equal(new uint[] { 1, 2, 7, 8 }, readBack);

            uint[] tail = new uint[2];
            // The start position 2 reads elements 2 and 3 into tail.
            Assert.True(block.Get(2, tail, 2));
            Assert.Equal(new uint[] { 7, 8 }, tail);
        }

        [Fact]
        public void DataStreamLatchWritesAndReadsArrays()
        {
            Latch stream = Build("Device_File.xml").GetLatch("STREAM_0");
            Assert.True(stream.ContinuousDataStream);
            // Four ushort elements of 2 bytes each give 8 bytes.
            Assert.Equal(8, stream.NumBytes);

            ushort[] data = { 0x1111, 0x2222, 0x3333, 0x4444 };
            Assert.True(stream.Set(data.Length, data));
            ushort[] readBack = new ushort[4];
            Assert.True(stream.Get(readBack));
            Assert.Equal(data, readBack);
        }

        [Fact]
        public void SecondDescriptionOfSamePciCardGetsItsOwnInstance()
        {
            HardwareManager manager = Build("Twin_File.xml");
            Assert.Empty(manager.ErrorList);
            // The two descriptions share a part number and differ only in instance, so each one
            // gets its own REG latch.
            Assert.Equal(0u, manager.GetPciDevice("E1000-61001", "0").Instance);
            Assert.Equal(1u, manager.GetPciDevice("E1000-61001", "1").Instance);

            Latch first = manager.GetLatch("REG_0");
            Latch second = manager.GetLatch("REG_1");
            first.Value = 1;
            second.Value = 2;
            Assert.Equal(1UL, first.Value);
            Assert.Equal(2UL, second.Value);
        }
    }
}
