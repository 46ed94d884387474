using System;
using System.IO;

namespace HwMgr.Tests
{
    /// <summary>
    /// Paths of the device files the tests build, and the simulated Build of one.
    /// </summary>
    internal static class TestData
    {
        public static string Path(string fileName)
        {
            return System.IO.Path.Combine(AppContext.BaseDirectory, "Data", fileName);
        }

        public static HardwareManager Build(string fileName)
        {
            HardwareManager manager = HardwareManager.Instance;
            manager.Build(Path(fileName), new string[0], true, null, 0);
            return manager;
        }
    }
}
