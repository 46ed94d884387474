/*
 * Builds Latches/Bad_File.xml and checks that Build collects its harmless mistakes in ErrorList
 * while latches with no mistake are still built.
 */
using System.Collections.Generic;
using HwMgr.Latches;
using Xunit;

namespace HwMgr.Tests
{
    /// <summary>
    /// A device file with harmless mistakes: Build lists each one and builds everything else.
    /// </summary>
    public class BuildErrorTests
    {
        private static HardwareManager Build(string fileName)
        {
            return TestData.Build("Latches/" + fileName);
        }

        [Fact]
        public void ErrorListNamesEachHarmlessMistake()
        {
            HardwareManager manager = Build("Bad_File.xml");
            // Assert.Equal on a list compares position by position, so these messages must appear
            // in this exact order.
            Assert.Equal(new List<string>
                         {
                             "Bad pcimarkers specification for device BadCard",
                             "Bad region specification for device BadCard",
                             "Can't find address class NoSuchType",
                             "Unable to parse setvalue entry (0x10) of latch HEXSET_0",
                             "ERROR: FIELD Illegal latch width: 0",
                         },
                         manager.ErrorList);
            // LOST_0 and FIELD_0 are dropped because of their errors, while GOOD_0 survives.
            Assert.Null(manager.GetLatch("LOST_0"));
            Assert.Null(manager.GetLatch("FIELD_0"));
            Assert.NotNull(manager.GetLatch("GOOD_0"));
        }
    }
}
