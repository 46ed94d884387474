using System;

namespace HwMgr.Addresses.Eeprom
{
    /// <summary>
    /// Main memory page program through buffer1: 82h
    /// Buffer 1 read: D4h
    /// Main memory page read: D2h
    /// Read status register: D7h
    /// 
    /// with pages of length 1024, total size is 64Mb. 
    /// 
    /// It is worthy of note that the command code field maximum value (255) is < 2^bits of page(1024) < 2^bits of address space (8388608).
    /// This means we need 24 bits for address fields and only 8 of the 32 bits are expected to be used in the command code fields.
    /// </summary>
    public class EepromAT45DB642D : EepromPart
    {
        #region Local constants
        private const int pageLen = 1024;
		private const int cmdBits = 8;
        /// <summary>
        /// 8192 pages of 1024 bytes gives addresses 0..8388607.
        /// </summary>
        private const int maxAdrs = (pageLen * 8192) - 1;
        /// <summary>
        /// These enable and disable values are four-byte sequences packed into one 32-bit value,
        /// high byte first.
        /// </summary>
        private const int writeEnable = (0x3D << 24) + (0x2A << 16) + (0x7F << 8) + 0x9A;
        private const int writeDisable = (0x3D << 24) + (0x2A << 16) + (0x7F << 8) + 0xA9;
        private const int writeOpCd = 0x82;
        private const int readOpCd = 0x3;
        /// <summary>
        /// A zero here means no status write command is defined for this part.
        /// </summary>
        private const int writeStat = 0;
        private const int readStat = 0xD7;
        private const int readPageOpCd = 0xD2;
        #endregion

        #region Implement abstract properties.

        /// <summary>
        /// This is the number of bits in the command (and address part of the operation) that are serialized out first.
        /// </summary>
        public override int CmdWidth { get { return cmdBits; } }

        public override int MaxByteAdrs { get { return maxAdrs; } }

        public override int BytesPerPage { get { return pageLen; } }

        public override uint WriteEnableCmd { get { return writeEnable; } }

        public override uint WriteDisableCmd { get { return writeDisable; } }

        public override uint WriteCmd { get { return writeOpCd; } }

        public override uint ReadCmd { get { return readOpCd; } }

        /// <summary>
        /// Page reads use their own opcode here, unlike the plain read command.
        /// </summary>
        public override uint ReadPageCmd { get { return readPageOpCd; } }

        public override uint WriteStatusCmd { get { return writeStat; } }

        public override uint ReadStatusCmd { get { return readStat; } }
        #endregion
    }
}
