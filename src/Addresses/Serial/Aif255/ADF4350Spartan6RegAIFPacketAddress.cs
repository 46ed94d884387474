/*
 * Drives a write-only, 4-byte register reached through Spartan-6 control register 9.
 * ConfigureTransport builds a fresh register transport, applies the common settings and records
 * the low three bits of RegAddress. Each write replaces the low three bits of the value with that
 * recorded address. Reads return zero without touching the transport.
 */
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial.Aif255
{
    [XmlTypeAttribute("AIFS6ADF4350")]
    public class ADF4350Spartan6RegAIFPacketAddress : PSoCAIFPacketAddress
    {
        private const byte Spartan6ADF4350Register = 9;
        private const byte Spartan6ADF4350DataSize = 4;
        private const byte ADF4350AddressMask = 0x07;

        /// <summary>
        /// Holds the target address, taken from the low three bits of RegAddress; it is set in
        /// ConfigureTransport and merged into every write.
        /// </summary>
        private uint m_TargetAddress;

        public ADF4350Spartan6RegAIFPacketAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
        }

        public override uint Size
        {
            get { return Spartan6ADF4350DataSize; }
            set { }
        }

        protected override void ConfigureTransport()
        {
            // A new transport is created on each call, so any earlier transport and its settings
            // are replaced.
            m_Transport = new ILBAIFPacketRegisterAddress(this.m_SerialDevice, this.m_AbortEvent, Spartan6ADF4350DataSize, 1);

            this.CommonTransportSetup();

            // For example, RegAddress 0x0D gives a target address of 5.
            m_TargetAddress = (uint)(RegAddress & ADF4350AddressMask);

            if (m_Transport != null)
            {
                m_Transport.Control = Spartan6ADF4350Register;

                // No Request
                // No Reply
                // Write not readback
                // Write is Register (non-addressed register)
                // Cmd length is 0
                // Address length is 0
                // Data length is 4
                ((ILBAIFPacketRegisterAddress)m_Transport).ConfigureTransport(3, /*RequestCmd*/0, /*ReplyCmd*/0, WriteCmd, 0, 0, 1);
            }
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        /// <summary>
        /// Reads do not use the transport and always report 0, which matches DefaultAccess being
        /// WriteOnly.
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
            // Narrower values widen to 32 bits, so the written word still receives the address
            // bits.
            vwrite((uint)value);
        }

        protected override void vwrite(ushort value)
        {
            vwrite((uint)value);
        }

        protected override void vwrite(uint value)
        {
            // The address bits are cleared and then replaced; for example, value 0x12345678 with
            // target 5 sends 0x1234567D.
            m_Transport.write((value & ~(uint)ADF4350AddressMask) | m_TargetAddress);
        }

        protected override void vwrite(ulong value)
        {
            // Only the low 32 bits of the ulong reach the register.
            this.vwrite((uint)value);
        }
    }
}
