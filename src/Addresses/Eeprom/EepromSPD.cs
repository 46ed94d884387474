/*
 * Describes a byte-addressed EEPROM part to the shared EepromPart logic through constant
 * overrides: 16-bit command width, 16-byte pages and a highest byte address of 255. Every command
 * property returns 0 except ReadPageCmd.
 */
namespace HwMgr.Addresses.Eeprom
{
    public class EepromSPD : HwMgr.Addresses.Eeprom.EepromPart
    {
        private const byte pageLen = 16;
        private const byte cmdBits = 16;
        /// <summary>
        /// The highest valid byte address, so the part holds 256 bytes (0 through 255) in sixteen
        /// 16-byte pages.
        /// </summary>
        private const byte maxAdrs = 255;

        private const byte writeEnable      = 0;
        private const byte writeDisable     = 0;
        private const byte writeOpCd        = 0;
        private const byte readOpCd         = 0;
        private const byte writeStat        = 0;
        private const byte readStat         = 0;
  

        public override int CmdWidth           { get { return EepromSPD.cmdBits; } }

        public override int MaxByteAdrs        { get { return EepromSPD.maxAdrs; } }

        public override int BytesPerPage       { get { return EepromSPD.pageLen; } }

        public override uint WriteEnableCmd    { get { return EepromSPD.writeEnable; } }

        public override uint WriteDisableCmd   { get { return EepromSPD.writeDisable; } }

        public override uint WriteCmd          { get { return EepromSPD.writeOpCd; } }

        public override uint ReadCmd           { get { return EepromSPD.readOpCd; } }

        /// <summary>
        /// Reading this property throws NotSupportedException, so callers must not request page
        /// reads from this part.
        /// </summary>
        public override uint ReadPageCmd       { get { throw new System.NotSupportedException(); } }

        public override uint WriteStatusCmd    { get { return EepromSPD.writeStat; } }
    
        public override uint ReadStatusCmd     { get { return EepromSPD.readStat; } }
    }
}
