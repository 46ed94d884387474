/*
 * Describes the NM93C66 to EepromPart users: a 12-bit command word, 512 bytes in two-byte pages,
 * command codes packed as bit patterns, no status codes and no page-read command.
 */
using System;

namespace HwMgr.Addresses.Eeprom
{
    /// <summary>
    /// This EEPROM is 5 V - the MIPS ones are 1.8V.
    /// </summary>
    public class EepromNM93C66 : EepromPart
    {
        #region Local constants
        private const ushort pageLen = 2;
        private const ushort cmdBits = 12;
        /// <summary>
        /// 128 * 4 - 1 = 511 is the highest byte address, so the part holds 512 bytes, which is 256
        /// two-byte pages.
        /// </summary>
        private const ushort maxAdrs = 128 * 4  /*(pageLen * maxPage) */ - 1;
        /// <summary>
        /// Each code is a bit pattern inside the 12-bit command word: write enable = 1024 + 128 +
        /// 64 = 1216, write disable = 1024, write = 1280 and read = 1536.
        /// </summary>
        private const ushort writeEnable = (1 << 10) | (1 << 7) | (1 << 6);
        private const ushort writeDisable = (1 << 10);
        private const ushort writeOpCd = (1 << 10) | (1 << 8);
        private const ushort readOpCd = (1 << 10) | (1 << 9);
        #endregion

        #region Implement abstract properties.
        public override int CmdWidth { get { return cmdBits; } }

        public override int MaxByteAdrs { get { return maxAdrs; } }

        public override int BytesPerPage { get { return pageLen; } }

        public override uint WriteEnableCmd { get { return writeEnable; } }

        public override uint WriteDisableCmd { get { return writeDisable; } }

        public override uint WriteCmd { get { return writeOpCd; } }

        public override uint ReadCmd { get { return readOpCd; } }

        public override uint ReadPageCmd { get { throw new NotSupportedException(); } }

        /// <summary>
        /// The part has no status register codes, so both status properties return 0.
        /// </summary>
        public override uint WriteStatusCmd { get { return 0; } }

        public override uint ReadStatusCmd { get { return 0; } }
        #endregion
    }
}
