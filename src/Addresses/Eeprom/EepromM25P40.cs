/*
 * Describes the M25P40 flash to EepromPart users and adds two codes outside that interface, bulk
 * erase and release from power-down. M25P40EepromAddress reads these two through BulkEraseCmd and
 * ReleaseCmd after checking that its part is this type.
 */
namespace HwMgr.Addresses.Eeprom
{
    /// <summary>
    /// Numonyx M25P40 serial flash.
    /// </summary>
    public class EepromM25P40 : EepromPart
    {
        /* Opcodes */
        #region Local constants

        private const int pageLen = 256;
        private const int cmdBits = 8;
        /// <summary>
        /// (1 &lt;&lt; 16) * 8 - 1 = 524287, so the part spans 524288 bytes, which is 2048 pages of
        /// 256 bytes.
        /// </summary>
        private const int maxAdrs = ((1 << 16) * 8) - 1;  // == 524287 
        private const int writeEnable = 6;
        private const int writeDisable = 4;
        private const int writeOpCd = 2;
        private const int readOpCd = 3;
        private const int writeStat = 1;
        private const int readStat = 5;

        /// <summary>
        /// These two codes are not EepromPart members and are reachable only through this class.
        /// </summary>
        private const int bulkErase = 0xC7;
        private const int releaseFromPowerDown = 0xAB;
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
        /// Page reads reuse the ordinary read code 3, so ReadPageCmd and ReadCmd return the same
        /// value.
        /// </summary>
        public override uint ReadPageCmd { get { return readOpCd; } }

        public override uint WriteStatusCmd { get { return writeStat; } }

        public override uint ReadStatusCmd { get { return readStat; } }

        public uint BulkEraseCmd { get { return bulkErase; } }

        public uint ReleaseCmd { get { return releaseFromPowerDown; } }
        #endregion
    }
}
