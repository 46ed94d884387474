using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial.Aif255
{
    /// <summary>
    /// Base for packet addresses whose endpoint is the PSoCA controller. Init builds and
    /// configures the transport once the XML properties (register, commands, speed) are set.
    /// </summary>
    public abstract class PSoCAIFPacketAddress : AIFPacket
    {
        protected PSoCAIFPacketAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            m_DeviceEndpoint = (ushort)PacketNetworkEndpoint.PSoCAControlIDValue;
        }

        /// <summary>
        /// Runs after the XML properties are applied, so the transport sees the final register
        /// and command values.
        /// </summary>
        public override void Init()
        {
            base.Init();
            this.ConfigureTransport();
        }

        /// <summary>
        /// Creates a plain packet transport to the endpoint with the configured commands. Without
        /// a request or write command the address only addresses, and no transport is created.
        /// Data width is Size bytes, so a PSoC endpoint moves one byte.
        /// </summary>
        protected virtual void ConfigureTransport()
        {
            if (m_RequestCmdSet || m_WriteCmdSet)
            {
                m_DataBytes = (int)this.Size;
                m_Transport = new ILBAIFPacketAddress(this.m_SerialDevice, this.m_AbortEvent, m_DataBytes, 1);

                this.CommonTransportSetup();

                m_Transport.ConfigureTransport(m_DeviceEndpoint, RequestCmd, ReplyCmd, WriteCmd, (uint)(8 * m_DataBytes), 0);
            }
        }
    }
}
