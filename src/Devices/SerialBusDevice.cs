using HwMgr.Addresses;
using HwMgr.Addresses.Serial;

namespace HwMgr.Devices
{
    /// <summary>
    /// The PCI host adapter of a serial bus. The serial devices on the bus send their transfers
    /// through its buffer manager and driver controls.
    /// </summary>
    public class SerialBusDevice : PciDevice
    {
        private readonly SerialAddressBufferMgr m_BufferManager;

        /// <summary>
        /// busBufferFactor sizes the deferred-write buffer; with no board found nothing is
        /// buffered.
        /// </summary>
        public SerialBusDevice(string nameIn, string driverIn, uint instanceIn, string assemblyIdIn, int revisionIn,
                               int busBufferFactor, PciDeviceAddressHelper addrHelper)
            : base(nameIn, driverIn, instanceIn, assemblyIdIn, revisionIn, addrHelper)
        {
            m_BufferManager = new SerialAddressBufferMgr(this, busBufferFactor);
        }

        public SerialAddressBufferMgr SerialBufferManager
        {
            get { return m_BufferManager; }
        }

        /// <summary>
        /// Sets the bus speed; every transfer header carries it to the bus.
        /// </summary>
        public void SetBaudRate(uint baudRate)
        {
            SerialAddress.BusBaudRate = baudRate;
        }
    }
}
