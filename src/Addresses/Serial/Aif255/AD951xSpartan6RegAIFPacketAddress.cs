/*
 * Provides the shared single-byte register access behind the AD9510 and AD9518 addresses. The
 * constructor builds the register transport and stores the subclass's host-access register in its
 * Control. Every read and write of any width is funneled through one byte: reads zero-extend and
 * writes truncate. The subclasses supply only the register number and their ConfigureTransport.
 */
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial.Aif255
{
    public class AD951xSpartan6RegAIFPacketAddress : PSoCAIFPacketAddress
    {
        protected const ushort Spartan6AD9510Register = 0x0007;
        protected const ushort Spartan6AD9518Register = 0x0008;
        protected const ushort Spartan6AD951xDataSize = 1;
        protected const ushort AD951xReadPreambleMask = 0x8000;

        protected AD951xSpartan6RegAIFPacketAddress(HardwareDevice devIn, EventWaitHandle abortHandle, ushort hostAccessRegister)
            : base(devIn, abortHandle)
        {
            // The transport exists from construction, so a subclass's ConfigureTransport can cast
            // and configure it without creating one.
            m_Transport = new ILBAIFPacketRegisterDeviceAddress(devIn, abortHandle, 1, 1);

            // Control receives 0x0007 or 0x0008, depending on which subclass constructor called
            // this one.
            m_Transport.Control = hostAccessRegister;
        }

        public override uint Size
        {
            // The size is fixed at one byte, and the setter discards any assigned value.
            get { return Spartan6AD951xDataSize; }
            set { }
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteRead; }
        }

        protected override void vread(out byte rtrn)
        {
            m_Transport.read(out rtrn, false);
        }

        protected override void vread(out ushort rtrn)
        {
            byte tmpValue;
            // Wider reads are built from the one-byte read and zero-extended; for example, byte
            // 0xAB yields 0x00AB or 0x000000AB.
            this.vread(out tmpValue);
            rtrn = tmpValue;
        }

        protected override void vread(out uint rtrn)
        {
            byte tmpValue;
            this.vread(out tmpValue);
            rtrn = tmpValue;
        }

        protected override void vread(out ulong rtrn)
        {
            byte tmpValue;
            this.vread(out tmpValue);
            rtrn = tmpValue;
        }

        protected override void vwrite(byte value)
        {
            m_Transport.write(value);
        }

        protected override void vwrite(ushort value)
        {
            // Wider writes keep only the low byte; for example, 0x1234 sends 0x34.
            this.vwrite((byte)value);
        }

        protected override void vwrite(uint value)
        {
            this.vwrite((byte)value);
        }

        protected override void vwrite(ulong value)
        {
            this.vwrite((byte)value);
        }
    }
}
