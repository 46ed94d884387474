/*
 * A Latch whose Lock is a stored flag, false at construction; setting it true makes the inherited
 * Set calls skip writing yet still return true.
 */
using System;
using HwMgr.AddressHandles;

namespace HwMgr.Latches
{
    public class HdwLatch : Latch
    {
        private bool m_Locked;

        public HdwLatch(String nameIn, AddressHandle addrHandleIn, object lockIn, bool repErrorsIn)
            : base(nameIn, addrHandleIn, lockIn, repErrorsIn)
        {
            m_Locked = false;
        }

        public override bool Lock
        {
            set
            {
                m_Locked = value;
            }
            get
            {
                return m_Locked;
            }
        }

    }
}
