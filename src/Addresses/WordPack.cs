using System.Runtime.InteropServices;

namespace HwMgr.Addresses
{
    /// <summary>
    /// A 16-bit command and a 16-bit data word; setting dataVal keeps only the low 16 bits.
    /// </summary>
    public struct WordPack : IPackInterface
    {
        public ushort m_CmdVal;
        public ushort m_DataVal;
        public ushort cmdVal { get { return m_CmdVal; } set { m_CmdVal = value; } }
        public ulong dataVal { get { return m_DataVal; } set { m_DataVal = (ushort)value; } }
        public static int Size { get { return Marshal.SizeOf(typeof(WordPack)); } }
    }
}
