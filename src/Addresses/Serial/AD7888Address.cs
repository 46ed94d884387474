/*
 * Sets up MuxAdcAddress for a 16-bit packet with a 12-bit data field at bit 0 and a 3-bit register
 * field at bit 11. SetupMasksForData runs last so that it sees these fields.
 */
using System.Threading;

namespace HwMgr.Addresses.Serial
{
    [XmlType("AD7888")]
    [SimulationType(typeof(RamAddress))]
    class AD7888Address : MuxAdcAddress
    {
        private const int MAX_DATA_SPEED = 2000000;

        public AD7888Address(Devices.HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
        }

        public override void Init()
        {
            base.Init();
            m_DataStart = 0;
            m_DataWidth = 12;
            m_RegStart = 11;
            m_RegWidth = 3;
            m_RegClearMask = 0xFDFF; //11111101 11111111
            m_RegSetMask = 0;
            m_PacketWidth = 16;
            m_Shift = m_DataStart;
            // A configured Speed above MAX_DATA_SPEED is lowered to it, and smaller values stay as
            // they are.
            Speed.Value = Speed.Value > AD7888Address.MAX_DATA_SPEED ? MAX_DATA_SPEED : Speed.Value;
            SetupMasksForData();
        }
    }
}
