/*
 * Lets a hot-plug device report its latch file names and its extension string.
 */
namespace HwMgr.Devices
{
    internal interface IHotplugDevice
    {
        string[] LatchFiles { get; }
        string ExtensionString { get; }
    }

}
