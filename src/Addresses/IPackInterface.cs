/*
 * Gives a word pack a 16-bit command and a 64-bit data value.
 */
namespace HwMgr.Addresses {
    public interface IPackInterface {
        ushort cmdVal { get; set; }
        ulong dataVal { get; set; }
    }
}
