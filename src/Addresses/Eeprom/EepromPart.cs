/*
 * Abstract description of an EEPROM part: the command width, sizes and command codes that
 * AT25xxxEepromAddress reads to build its bus sequences.
 */
namespace HwMgr.Addresses.Eeprom {
    abstract public class EepromPart {
        abstract public int CmdWidth{ get; }
        abstract public int MaxByteAdrs{ get; }
        abstract public int BytesPerPage{ get; }
        abstract public uint WriteEnableCmd{ get; }
        abstract public uint WriteDisableCmd{ get; }
        abstract public uint WriteCmd{ get; }
        abstract public uint ReadCmd{ get; }
        abstract public uint ReadPageCmd{ get; }
        abstract public uint WriteStatusCmd{ get; }
        abstract public uint ReadStatusCmd{ get; }

        public EepromPart() {
        }
    }
}
