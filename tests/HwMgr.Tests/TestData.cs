using System;
using System.IO;

namespace HwMgr.Tests
{
    /// <summary>
    /// Paths of the device files the tests build.
    /// </summary>
    internal static class TestData
    {
        public static string Path(string fileName)
        {
            return System.IO.Path.Combine(AppContext.BaseDirectory, "Data", fileName);
        }
    }
}
