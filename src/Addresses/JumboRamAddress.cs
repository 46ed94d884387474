/*
 * Exposes a jumbo serial address that does no I/O of its own. Block reads copy from the inherited
 * shadow through getShadow, starting at startPos in the caller's buffer, and block writes are
 * empty in this class. The "register" and "offset" configuration values both store into
 * m_RegAddress, and Ctrl code 0 returns it.
 */
using System.Threading;
using HwMgr.Addresses.Pci;
using HwMgr.Addresses.Serial;
using HwMgr.Devices;


namespace HwMgr.Addresses
{
    public class JumboRamAddress : JumboSerialAddress
    {
        private int m_RegAddress;

        public JumboRamAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle,true)
        {
        }

        public override AccessType DefaultAccess { get { return AccessType.WriteOnly; } }

        [XmlProperty("register")]
        public int RegAddress { get { return m_RegAddress; } set { m_RegAddress = value; } }

        /// <summary>
        /// This property can only be set. The offset is cast to int, and whichever of "register"
        /// and "offset" is assigned last wins.
        /// </summary>
        [XmlProperty("offset")]
        public PciOffset Offset { set { m_RegAddress = (int)value.Value; } }

        public override int Ctrl(int function, ref object data)
        {
            switch (function)
            {
                case 0: return m_RegAddress;
                default: return base.Ctrl(function, ref data);
            }
        }

        /// <summary>
        /// Copies count elements into buffer starting at startPos, which defaults to 0.
        /// </summary>
        protected override void vread(int count, byte[] buffer, int startPos = 0)
        {
            getShadow(buffer, count, startPos);
        }

        protected override void vread(int count, ushort[] buffer, int startPos = 0)
        {
            getShadow(buffer, count, startPos);
        }

        protected override void vread(int count, uint[] buffer, int startPos = 0)
        {
            getShadow(buffer, count, startPos);
        }

        protected override void vread(int count, ulong[] buffer, int startPos = 0)
        {
            getShadow(buffer, count, startPos);
        }

        /// <summary>
        /// Block writes perform no hardware access in this class.
        /// </summary>
        protected override void vwrite(int count, byte[] valueArray, int startPos = 0)
        {
        }

        protected override void vwrite(int count, ushort[] valueArray, int startPos = 0)
        {
        }

        protected override void vwrite(int count, uint[] valueArray, int startPos = 0)
        {
        }

        protected override void vwrite(int count, ulong[] valueArray, int startPos = 0)
        {
        }
    }
}
