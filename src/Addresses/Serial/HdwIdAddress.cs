/*
 * Presents the hardware ID as an Sb2Address on real hardware. In simulation it is a RAM address
 * whose initial value is encoded from the serial device's virtual header.
 */
using System;
using System.Threading;
using HwMgr.Devices;


namespace HwMgr.Addresses.Serial
{
    [XmlType("HdwId")]
    [SimulationType(typeof(HdwIdVirtualAddress))]
    public class HdwIdAddress : Sb2Address
    {
        public HdwIdAddress(HardwareDevice deviceIn, EventWaitHandle abortHandle)
            : base(deviceIn, abortHandle)
        {}
    }

    public class HdwIdVirtualAddress : RamAddress 
    {
        public HdwIdVirtualAddress(HardwareDevice deviceIn, EventWaitHandle abortHandle) : base(deviceIn)
        {
            // Non-serial devices and a blank header both leave the RAM address's default initial
            // value unchanged.
            if ((deviceIn is SerialDevice) == false)
            {
                return;
            }

            string virtualHeader = (deviceIn as SerialDevice).VirtualHeader;

            if (string.IsNullOrWhiteSpace(virtualHeader) == true)
            {
                return;
            }

            string[] virtualFields = virtualHeader.Split(",".ToCharArray());

            // At least two comma-separated fields are needed. For example, "3,2" encodes base ID 3
            // and board revision 2 into one word, and any extra fields are ignored. A non-numeric
            // field, or one above 65535, makes ushort.Parse throw.
            if (virtualFields.Length > 1)
            {
                ushort baseHdwId = ushort.Parse(virtualFields[0]);
                ushort bdRev = ushort.Parse(virtualFields[1]);
                ushort IntialValue = 0;

                Eeprom.EepromHeader.EncodeBaseHdwId(baseHdwId, ref IntialValue);
                Eeprom.EepromHeader.EncodeBdRevision(bdRev, ref IntialValue);
                base.InitialValue = IntialValue;
            }
        }
        
    } // HdwIdVirtualAddress
}
