using System;
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Eeprom
{
    /// <summary>
    /// Simulated configuration EEPROM: a RAM image as large as the real address's range
    /// (MaxAddress 70000), so latches are clipped the same way. The third argument of read and
    /// write, a JTAG bit count on the real address, is the image offset here. As on the real
    /// address, a negative count is rejected and a 4-byte write with a count of 0 is a bus delay
    /// request, which moves no data; nothing is sent anywhere.
    /// </summary>
    public class XilinxConfigEepromVirtualAddress : EepromRamAddress
    {
        public XilinxConfigEepromVirtualAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle, new ConfigEepromPart())
        {
        }

        public override void write(int byteCount, byte[] jtagData, int jtagDataBitCount)
        {
            if ((jtagDataBitCount == 0) && (4 == byteCount))
            {
                return;
            }
            if (jtagDataBitCount < 0)
            {
                throw new ArgumentException("XilinxConfigEepromVirtualAddress::write");
            }
            base.write(byteCount, jtagData, jtagDataBitCount);
        }

        public override void read(int byteCount, byte[] jtagData, int jtagDataBitCount)
        {
            if (jtagDataBitCount < 0)
            {
                throw new ArgumentException("XilinxConfigEepromVirtualAddress::read");
            }
            base.read(byteCount, jtagData, jtagDataBitCount);
        }

        /// <summary>
        /// Sizes the RAM image. The memory is reached through JTAG, so it has no SPI pages or
        /// opcodes.
        /// </summary>
        private class ConfigEepromPart : EepromPart
        {
            public override int CmdWidth { get { throw new NotSupportedException(); } }

            public override int MaxByteAdrs { get { return XilinxConfigEepromAddress.XILINXCONFIGEEPROM_MAXBYTES * 10; } }

            public override int BytesPerPage { get { throw new NotSupportedException(); } }

            public override uint WriteEnableCmd { get { throw new NotSupportedException(); } }

            public override uint WriteDisableCmd { get { throw new NotSupportedException(); } }

            public override uint WriteCmd { get { throw new NotSupportedException(); } }

            public override uint ReadCmd { get { throw new NotSupportedException(); } }

            public override uint ReadPageCmd { get { throw new NotSupportedException(); } }

            public override uint WriteStatusCmd { get { throw new NotSupportedException(); } }

            public override uint ReadStatusCmd { get { throw new NotSupportedException(); } }
        }
    }
}
