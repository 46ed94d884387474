/*
 * Drives a write-only, 4-byte register reached through Spartan-6 control register 10.
 * ConfigureTransport first runs the base setup and records the low two bits of RegAddress. If that
 * left a transport, it is replaced with a 4-byte register transport that is then configured. Each
 * write replaces the low two bits of the value with the recorded address, and reads return zero.
 */
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial.Aif255
{
    [XmlTypeAttribute("AIFS6ADF4360")]
    public class ADF4360Spartan6RegAIFPacketAddress : PSoCAIFPacketAddress
    {
        private const byte Spartan6ADF4360Register = 10;
        private const byte Spartan6ADF4360DataSize = 4;
        private const byte ADF4360AddressMask = 3;
        private const byte ADF4360DataBitWidth = 24;

        /// <summary>
        /// Holds the target address, taken from the low two bits of RegAddress and merged into
        /// every write.
        /// </summary>
        private uint m_TargetAddress;

        public ADF4360Spartan6RegAIFPacketAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
        }

        public override uint Size
        {
            get { return Spartan6ADF4360DataSize; }
            set { }
        }

        protected override void ConfigureTransport()
        {
            // The base setup decides whether a transport exists; the replacement below happens
            // only when it does.
            base.ConfigureTransport();

            // For example, RegAddress 6 gives a target address of 2.
            m_TargetAddress = (uint)(RegAddress & ADF4360AddressMask);

            if (m_Transport != null)
            {
                // This discards the transport created by the base setup, so the common settings
                // are applied again to the new one.
                m_Transport = new ILBAIFPacketRegisterAddress(this.m_SerialDevice, this.m_AbortEvent, 4, 1);
                m_Transport.Control = Spartan6ADF4360Register;

                this.CommonTransportSetup();

                // No Request
                // No Reply
                // Write not readback
                // Write is Register (non-addressed register)
                // Data bit width is 24
                ((ILBAIFPacketRegisterAddress)m_Transport).ConfigureTransport(3, /*RequestCmd*/0, /*ReplyCmd*/0, WriteCmd, ADF4360DataBitWidth, 0, 1);
            }
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        /// <summary>
        /// Reads do not use the transport and always report 0, consistent with the WriteOnly
        /// default access.
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            rtrn = 0;
        }

        protected override void vread(out ushort rtrn)
        {
            rtrn = 0;
        }

        protected override void vread(out uint rtrn)
        {
            rtrn = 0;
        }

        protected override void vread(out ulong rtrn)
        {
            rtrn = 0;
        }

        protected override void vwrite(byte value)
        {
            vwrite((uint)value);
        }

        protected override void vwrite(ushort value)
        {
            vwrite((uint)value);
        }

        protected override void vwrite(uint value)
        {
            // For example, value 0x00ABCDEF with target 2 clears bits 0 and 1 to give 0x00ABCDEC,
            // then sends 0x00ABCDEE.
            m_Transport.write((value & ~(uint)ADF4360AddressMask) | m_TargetAddress);
        }

        protected override void vwrite(ulong value)
        {
            // Only the low 32 bits of the ulong reach the register.
            this.vwrite((uint)value);
        }
    }
}
