using System;

namespace HwMgr.Addresses.Eeprom
{
    // number of addresses is 1,024
    // buffer byte counts are byte(s) + address + command data
    // sequences: 
    // READ:  10 (0)  <A23 - A16> <A15 - A8> <A7 - A0> <D7-D0> [, <D7 - D0>, ...]
    // WRITE: 11 (2)  <A23 - A16> <A15 - A8> <A7 - A0> <D7-D0> [, <D7 - D0>, ...]
    //        WRITE ENABLE: 000000101 (6)
    //        WRITE DISABLE:000000100 (4)
    // PROGRAM STATUS REGISTER: 000000001 (1)
    // READ PROGRAM STATUS REGISTER: 000000101 (5)

    public class EepromAT25080A : EepromPart
    {
        #region Local constants
        private const ushort pageLen = 32;
		private const ushort cmdBits = 8;
        /// <summary>
        /// Addresses run 0..1023, so 1,024 bytes are addressable.
        /// </summary>
        private const ushort maxAdrs = 1023;
        /// <summary>
        /// The opcodes are 8-bit values sent after the command width set in cmdBits.
        /// </summary>
        private const ushort writeEnable = 6;
        private const ushort writeDisable = 4;
        private const ushort writeOpCd = 2;
        private const ushort readOpCd = 3;
        private const ushort writeStat = 1;
        private const ushort readStat = 5;
        #endregion

        #region Implement abstract properties.
        public override int CmdWidth { get { return cmdBits; } }

        public override int MaxByteAdrs { get { return maxAdrs; } }

        public override int BytesPerPage { get { return pageLen; } }

        public override uint WriteEnableCmd { get { return writeEnable; } }

        public override uint WriteDisableCmd { get { return writeDisable; } }

        public override uint WriteCmd { get { return writeOpCd; } }

        public override uint ReadCmd { get { return readOpCd; } }

        /// <summary>
        /// This part has no page read command, so callers must not ask for one.
        /// </summary>
        public override uint ReadPageCmd { get { throw new NotSupportedException();} }

        public override uint WriteStatusCmd { get { return writeStat; } }

        public override uint ReadStatusCmd { get { return readStat; } }
        #endregion
    }
}
