/*
 * Exposes a stream address that does no hardware I/O of its own. Block reads are copied from the
 * inherited shadow through getShadow, and block writes are empty in this class. The default access
 * is WriteOnly. Ctrl code 0 returns the configured register number.
 */
using HwMgr.Addresses.Serial;
using HwMgr.Devices;
using System;
using System.Threading;


namespace HwMgr.Addresses
{
    public class DataStreamRamAddress : DataStreamAddress
    {
        private int m_RegAddress;

        public DataStreamRamAddress(HardwareDevice devIn, EventWaitHandle abortHandle) : base(devIn, abortHandle)
        {
            // Sets the inherited m_LocalShadow flag. Reads here are served only by getShadow.
            m_LocalShadow = true;
        }

        public override AccessType DefaultAccess { get { return AccessType.WriteOnly; } }

        [XmlProperty("register")]
        public int RegAddress { get { return m_RegAddress; } set { m_RegAddress = value; } }

        /// <summary>
        /// Code 0 returns the "register" value. Every other code goes to the base class.
        /// </summary>
        public override int Ctrl(int function, ref object data)
        {
            switch (function)
            {
                case 0: return m_RegAddress;
                default: return base.Ctrl(function, ref data);
            }
        }

        /// <summary>
        /// Each typed overload copies count elements from the shadow into the caller's array.
        /// </summary>
        protected override void vread(int count, byte[] data)
        {
            getShadow(data, count);
        }

        protected override void vread(int count, UInt16[] data)
        {
            getShadow(data, count);
        }

        protected override void vread(int count, UInt32[] data)
        {
            getShadow(data, count);
        }

        protected override void vread(int count, UInt64[] data)
        {
            getShadow(data, count);
        }

        protected override void vread<DataType>(int count, DataType[] data)
        {
            getShadow<DataType>(data, count);
        }

        /// <summary>
        /// Block writes perform no hardware access in this class.
        /// </summary>
        protected override void vwrite(int count, byte[] data)
        {
        }

        protected override void vwrite(int count, UInt16[] data)
        {
        }

        protected override void vwrite(int count, UInt32[] data)
        {
        }

        protected override void vwrite(int count, UInt64[] data)
        {
        }

        protected override void vwrite<DataType>(int count, DataType[] data)
        {
        }
    }
}
