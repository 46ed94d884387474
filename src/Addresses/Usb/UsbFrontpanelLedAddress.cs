/*
 * Drives front-panel LEDs on a HID USB device by passing each written value to WriteLED. It keeps
 * the low byte of the last write, so reads, which never reach the hardware, return that cached
 * byte.
 */
using System.Threading;

using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{
    [XmlType("UsbFrontpanelLedAddress")]
    public class UsbFrontpanelLedAddress : UsbAddress
    {
        private HidUsbDevice m_UsbDevice;

        private byte m_CachedValue;

        public UsbFrontpanelLedAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            // This is null when the device is not a HidUsbDevice, and any write then throws at the
            // WriteLED call.
            this.m_UsbDevice = devIn as HidUsbDevice;
            this.Size = 8;

            this.m_CachedValue = 0;
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        protected override void vread(out byte rtrn)
        {
            rtrn = this.m_CachedValue;
        }

        protected override void vread(out ushort rtrn)
        {
            rtrn = this.m_CachedValue;
        }

        protected override void vread(out uint rtrn)
        {
            rtrn = this.m_CachedValue;
        }

        protected override void vread(out ulong rtrn)
        {
            rtrn = this.m_CachedValue;
        }

        protected override void vwrite(byte value)
        {
            this.doWrite(value);
        }

        protected override void vwrite(ushort value)
        {
            this.doWrite(value);
        }

        protected override void vwrite(uint value)
        {
            this.doWrite(value);
        }

        protected override void vwrite(ulong value)
        {
            // 64-bit writes keep only the low 32 bits before reaching doWrite.
            this.doWrite((uint)value);
        }

        protected void doWrite(uint value)
        {
            // The value is cached before the device call, so a failing WriteLED still changes what
            // reads report. Only the low 8 bits are kept; for example, 0x1A5 reads back as 0xA5.
            this.m_CachedValue = (byte)value;
            this.m_UsbDevice.WriteLED(value);
        }
    }
}
