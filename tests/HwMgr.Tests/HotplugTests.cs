/*
 * Builds Hotplug/Device_File.xml and passes device strings to AddDynamicDevice and
 * RemoveDynamicDevice, checking the error arrays they return and the bridge's HotPlugActive flag.
 * The tests cover a remove-and-add cycle on an active bridge and a bridge string that no
 * description maps. They also cover the same bridge added to a build that has no hotplug bridge,
 * and USB and plain PCI strings.
 */
using HwMgr.Devices;
using Xunit;

namespace HwMgr.Tests
{
    /// <summary>
    /// Adding and removing hot-plug bridges and USB devices after a simulated Build.
    /// </summary>
    public class HotplugTests
    {
        private const string HotBridge = "PCI_NTB\\10B5:8749:10B5:8749:103C:1234:103C:1234:3:0:0:2";

        private static HardwareManager Build()
        {
            return TestData.Build("Hotplug/Device_File.xml");
        }

        [Fact]
        public void HotplugBridgeIsRemovedAndBoundAgain()
        {
            HardwareManager manager = Build();
            Assert.Empty(manager.ErrorList);
            Assert.NotNull(manager.GetLatch("NTB_STATUS_0"));
            Assert.NotNull(manager.GetLatch("NTB_BLOCK_0"));
            NonTransparentBridgeDevice bridge = (NonTransparentBridgeDevice)manager.GetPciDeviceExtension("FeldsparWBDIF", "0");
            Assert.True(bridge.HotPlugActive);

            // The first add of an active bridge maps its device string without binding it again.
            Assert.Empty(manager.AddDynamicDevice(HotBridge));
            // The first add only maps the string to this bridge. Remove then clears HotPlugActive,
            // and the next add sets it again.
            Assert.Empty(manager.RemoveDynamicDevice(HotBridge));
            Assert.False(bridge.HotPlugActive);
            Assert.Empty(manager.AddDynamicDevice(HotBridge));
            Assert.True(bridge.HotPlugActive);
        }

        [Fact]
        public void RemovingABridgeThatNoDescriptionMapsIsNotFound()
        {
            HardwareManager manager = Build();
            // This string differs from HotBridge in the subsystem ids (9999 instead of 1234) and
            // the last id, so no description maps it. The message ends with nothing after the
            // colon.
            string[] errors = manager.RemoveDynamicDevice("PCI_NTB\\10B5:8749:10B5:8749:103C:9999:103C:9999:4:0:0:3");
            Assert.Equal(new[] { "Device not found in active list: " }, errors);
        }

        [Fact]
        public void AddingABridgeThatNoHotplugBridgeClaimsIsReported()
        {
            HardwareManager manager = TestData.Build("Device_File.xml");
            // Device_File.xml has no hotplug bridge, so the add returns one error that quotes the
            // whole string.
            Assert.Equal(new[] { "Unable to map Pci-Ntb Device: " + HotBridge }, manager.AddDynamicDevice(HotBridge));
        }

        [Fact]
        public void UsbDescriptionsRegisterAndConnectRunToTheirEnd()
        {
            HardwareManager manager = Build();
            foreach (string id in new[] { "Vid_0403&Pid_6011", "Vid_0957&Pid_0acd", "Vid_0957&Pid_1001", "Vid_0957&Pid_1a07" })
            {
                // Passing id as the message names the missing key if the check fails.
                Assert.True(UsbScanner.Instance.Devices.ContainsKey(id), id);
            }

            // No FTDI device answers here, so the add ends with no latches.
            Assert.Empty(manager.AddDynamicDevice("USB\\Vid_0403&Pid_6011\\FT1234"));
            Assert.Null(manager.GetLatch("USB_ID_0"));
            // The remove error names only the part after the last backslash, because the device
            // never entered the active list.
            Assert.Equal(new[] { "Device not found in active list: FT1234" },
                         manager.RemoveDynamicDevice("USB\\Vid_0403&Pid_6011\\FT1234"));
            // A plain PCI string is refused, and the message carries both the bus type and the
            // full string.
            Assert.Equal(new[] { "Unsupported bus type: PCI - PCI\\VEN_10B5&DEV_8749" },
                         manager.AddDynamicDevice("PCI\\VEN_10B5&DEV_8749"));
        }
    }
}
