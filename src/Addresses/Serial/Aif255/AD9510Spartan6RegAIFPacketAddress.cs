/*
 * Declares the XML-serializable register address for the AD9510 target. It hands the shared AD951x
 * base register 0x0007 as the transport control value. ConfigureTransport applies the common
 * speed, initial value and order settings, then sets the transport's command set and its read and
 * write addresses.
 */
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial.Aif255
{
    [XmlTypeAttribute("AIFS6AD9510")]
    public class AD9510Spartan6RegAIFPacketAddress : AD951xSpartan6RegAIFPacketAddress
    {
        public AD9510Spartan6RegAIFPacketAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle, Spartan6AD9510Register)
        {
        }

        protected override void ConfigureTransport()
        {
            ILBAIFPacketRegisterDeviceAddress regTransport;
            // The base constructor creates an ILBAIFPacketRegisterDeviceAddress, so this cast
            // normally succeeds; when it yields null, only the common setup runs.
            regTransport = m_Transport as ILBAIFPacketRegisterDeviceAddress;

            this.CommonTransportSetup();

            if (regTransport != null)
            {
                // The read address is RegAddress with bit 15 set by AD951xReadPreambleMask, while
                // the write address is RegAddress unchanged; for example, RegAddress 0x0004 reads
                // through 0x8004.
                regTransport.ConfigureTransport(3, RequestCmd, ReplyCmd, WriteCmd, /*HostRegControl*/0, /*DataCmdControl*/1, /*TargetDataSize*/1, this.RegAddress, (ushort)(this.RegAddress | AD951xReadPreambleMask));
            }
        }
    }
}
