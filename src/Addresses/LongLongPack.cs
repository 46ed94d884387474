/*
 * Pairs a 16-bit command word with a 64-bit data word. Size is the marshalled size including
 * alignment padding, which is 16 bytes under default sequential packing.
 */
using System.Runtime.InteropServices;

namespace HwMgr.Addresses
{
    public struct LongLongPack : IPackInterface
    {
        public ushort m_CmdVal;
        private ulong m_DataVal;
        public ushort cmdVal { get { return m_CmdVal; } set { m_CmdVal = value; } }
        public ulong dataVal { get { return m_DataVal; } set { m_DataVal = value; } }
        public static int Size { get { return Marshal.SizeOf(typeof(LongLongPack)); } }
    }
}
