/*
 * Configures a multiplexed ADC address for 16-bit packets that carry a 12-bit data field from bit
 * 4 and a 4-bit register field from bit 12. The serial speed is capped at 1,000,000.
 */
using System;
using System.Xml.Serialization;
using System.Threading;
using System.Linq;


using HwMgr.Devices;
using HwMgr.Addresses.Serial;



namespace HwMgr.Addresses.Serial
{
	[XmlType("TLC2543CDW")]
	public class TLC2543CDWAddress : MuxAdcAddress
	{
		const int MaxDataSpeed = 1000000;


		public TLC2543CDWAddress(Devices.HardwareDevice hdwIn, EventWaitHandle abortHandle) :
			base(hdwIn, abortHandle)
		{
		}

        #region Initialization
        public override void Init()
        {
            base.Init();

            // Note: this overrides the setting on device
            Speed.Value = Math.Min(DevSpeed, MaxDataSpeed);

            // Set after base.Init, so these layout values overwrite whatever it left and are in
            // place before SetupMasksForData runs.
            m_DataStart = 4;
            m_DataWidth = 12;
            m_RegStart = 12;
            m_RegWidth = 4;

            m_RegClearMask = 0xFCFF;
            m_RegSetMask = 0x0C00;

            m_PacketWidth = 16;
            m_Shift = m_DataStart;
            m_PauseCount = 5;

            // Assert the relationship of the control parts and the data part.
            SetupMasksForData();
        }

        #endregion

	}
}
