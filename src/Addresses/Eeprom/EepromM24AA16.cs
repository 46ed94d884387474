/*
 * Gives code that works through EepromPart the fixed parameters of the 24AA16 part: a 16-bit
 * command width, the highest byte address and the page length, with every command code set to zero
 * and no page-read command.
 */
using System;

namespace HwMgr.Addresses.Eeprom
{
    // The 24AA16 holds 16 kbits, organised as 2048 bytes that are written in 16-byte pages.
    public class EepromM24AA16 : EepromPart
    {
        #region Local constants
        private const ushort pageLen = 16;
        private const ushort cmdBits = 16;
        /// <summary>
        /// 256 * 8 - 1 = 2047 is the last valid byte address, so any image sized MaxByteAdrs + 1,
        /// such as the one EepromRamAddress allocates, is 2048 bytes.
        /// </summary>
        private const ushort maxAdrs = (256 * 8) - 1;
        private const ushort writeEnable = 0;
        private const ushort writeDisable = 0;
        private const ushort writeOpCd = 0;
        private const ushort readOpCd = 0;
        private const ushort writeStat = 0;
        private const ushort readStat = 0;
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
        /// Callers must not ask this part for a page-read code, because the getter throws
        /// NotSupportedException instead of returning a value.
        /// </summary>
        public override uint ReadPageCmd { get { throw new NotSupportedException(); } }

        public override uint WriteStatusCmd { get { return writeStat; } }

        public override uint ReadStatusCmd { get { return readStat; } }
        #endregion
    }
}
