/*
 * Gives EepromPart users the fixed parameters of the 24C32 part: a 16-bit command width, byte
 * addresses 0 to 4095 in 32-byte pages, every command code zero and no page-read command.
 */
using System;

namespace HwMgr.Addresses.Eeprom
{
    public class EepromM24C32 : EepromPart
    {
        #region Local constants
        private const ushort pageLen = 32;
		private const ushort cmdBits = 16;
        /// <summary>
        /// 4095 is the highest byte address, so sizes derived from it add one, giving 4096 bytes.
        /// </summary>
        private const ushort maxAdrs = 4095;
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
        /// Asking for a page-read code throws NotSupportedException rather than returning zero.
        /// </summary>
        public override uint ReadPageCmd { get { throw new NotSupportedException(); } }

        public override uint WriteStatusCmd { get { return writeStat; } }

        public override uint ReadStatusCmd { get { return readStat; } }
        #endregion
    }
}
