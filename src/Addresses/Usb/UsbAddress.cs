//! \file UsbAddress.cs


using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{
    /// <summary>
    /// Generic USB address class.  To be used as a base for more detailed sub-class
    /// implementations.
    /// </summary>
    public abstract class UsbAddress : Address
    {
        /// <summary>
        /// Set only by the two-argument constructor; otherwise it stays null.
        /// </summary>
        protected System.Threading.EventWaitHandle m_AbortHandle;

        #region Constructors
        /// <summary>
        /// Constructor for the UsbAddress
        /// </summary>
        /// <param name="devIn">The UsbDevice containing this address or derived from this address.</param>
        public UsbAddress(HardwareDevice devIn) : base(devIn) { return; }

        public UsbAddress(HardwareDevice devIn, System.Threading.EventWaitHandle abortHandle)
            : base(devIn) 
        {
            // Passed on Send and Receive calls in subclasses so a blocked transfer can be
            // cancelled.
            m_AbortHandle = abortHandle;
        }

        #endregion
    }
}
