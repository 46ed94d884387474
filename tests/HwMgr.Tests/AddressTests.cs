/*
 * Builds Device_File.xml through the shared helper and checks address classes by writing a value
 * through a latch and reading it back unchanged, one test per address kind. The last test also
 * checks that the bridge extension has the expected type and that a second latch reads what the
 * first one wrote.
 */
using HwMgr.Devices;
using HwMgr.Latches;
using Xunit;

namespace HwMgr.Tests
{
    /// <summary>
    /// Address classes built from latch files by a simulated Build, read back through their
    /// latches.
    /// </summary>
    public class AddressTests
    {
        private static HardwareManager Build()
        {
            return TestData.Build("Device_File.xml");
        }

        [Fact]
        public void Ad7417TemperatureLatchReadsBackWhatWasWritten()
        {
            Latch temp = Build().GetLatch("BOARD_TEMP_0");
            // The cast picks the 16-bit overloads of Set and Get, matching the ushort variable
            // that Get fills.
            Assert.True(temp.Set((ushort)0x1900));
            ushort value = 0;
            Assert.True(temp.Get(ref value));
            Assert.Equal(0x1900, value);
        }

        [Fact]
        public void XilinxConfigurationEepromLatchReadsBackWhatWasWritten()
        {
            EepromLatch fpga = Build().GetEepromLatch("SYNTH_FPGA_0030");
            byte[] image = { 1, 2, 3, 4, 5, 6 };
            // Set and Get take a byte count, the buffer and a third argument, 100 for both here.
            // The read buffer matches the image length, so Assert.Equal compares all six bytes.
            Assert.True(fpga.Set(image.Length, image, 100));
            byte[] readBack = new byte[image.Length];
            Assert.True(fpga.Get(readBack.Length, readBack, 100));
            Assert.Equal(image, readBack);
        }

        [Fact]
        public void Aif255RegisterLatchReadsBackWhatWasWritten()
        {
            Latch pll = Build().GetLatch("SYNTH_PLL_0030");
            // The u suffix makes the value a uint, so the 32-bit overloads are used.
            Assert.True(pll.Set(0x00580005u));
            uint value = 0;
            Assert.True(pll.Get(ref value));
            Assert.Equal(0x00580005u, value);
        }

        [Fact]
        public void CrfsBridgeLatchWritesThroughTheBridgeExtension()
        {
            HardwareManager manager = Build();
            // The latch write is only meaningful if assembly E1000-60003, suffix 0, resolves to
            // this extension type.
            Assert.IsType<CrfsSerialDevice>(manager.GetPciDeviceExtension("E1000-60003", "0"));
            Assert.True(manager.GetLatch("ILB_GAIN_0").Set((byte)0x5A));
            // A second address at the same ILB address reads the register, not its own shadow.
            byte value = 0;
            Assert.True(manager.GetLatch("ILB_GAIN_READ_0").Get(ref value));
            Assert.Equal(0x5A, value);
        }
    }
}
