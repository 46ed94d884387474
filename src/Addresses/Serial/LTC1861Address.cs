using System;
using System.Linq;
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
    [XmlType("LTC1861")] 
    public class LTC1861Address : SerialAddress
    {
        //AddressConstants do not match to specific bits in the data stream, but rather to the bit ranges which the address needs to fully construct the packet.
        //In otherwords, they are constants which the address designer needs to know and translate into real physical bits at the time the address
        //is declared.
        private class AddressConstants
        {
            public const byte DataStart = 0x0;
            public const byte ReadPackets = 5;
            public const byte ChannelSelectWidth = 2;
            public const byte ChannelSelectStart = 10;
            public const byte DataWidth = 12;
            public const byte PacketWidth = 12;
            public const int Shift = 0x0;
            public const int MaxDataSpeed = 2000000;
        }

        /// <summary>
        /// The settle time of 3.2 µs before sampling, converted into bus pause counts in Init.
        /// </summary>
        private readonly double m_readDelay;

        private ushort m_PacketShadow;
        private ushort m_pauseLoByte;
        private ushort m_pauseHiByte;

        public LTC1861Address(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            //Computed value of the reading delay. A reading delay is specfied that 
            //allows the device to settle before the data word is acquired.
            m_readDelay = 3.2e-6;
        }

        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.ReadOnly;
            }
        }

        [XmlProperty("channel")]
        public int MuxChannel { get; set; }

        /// <summary>
        /// Speed must be clamped before the pause count is worked out, since the count depends on
        /// the bus speed.
        /// </summary>
        public override void Init()
        {
            base.Init();

            m_PacketShadow = 0;

            int chnlLclCopy = this.MuxChannel;

            //Documented SBUS maximum bus frequency
            Speed.Value = Math.Min(Speed.Value, AddressConstants.MaxDataSpeed);

            uint pauseCount = SerialAddress.SBusDelayCount(m_readDelay, DevSpeed);
            // The pause count is split into whole 0xFFFF pause packets plus a remainder; e.g.
            // 0x2_0005 gives 2 full packets and one of 5.
            m_pauseHiByte = (ushort)(pauseCount >> 16);
            m_pauseLoByte = (ushort)(pauseCount & 0xFFFF);

            // The channel goes into bit 10 and up; it is not masked, so a channel of 4 or more
            // spills past the 2-bit field.
            m_PacketShadow |= (ushort)(chnlLclCopy << AddressConstants.ChannelSelectStart);
        } // Init()

        ///////////////////////////////////////////////
        // Virtual Functions
        // Write to the DAC.
        //
        protected override void vwrite(byte value)
        {
            vwrite((ushort)value);
            return;
        }// protected override void vwrite(byte)

        protected override void vwrite(uint value)
        {
            vwrite((ushort)value);
            return;
        }// protected override void vwrite(uint)

        protected override void vwrite(ulong value)
        {
            vwrite((ushort)value);
            return;
        }// protected override void vwrite(ulong)

        protected override void vwrite(ushort value)
        {
            return;
        }// protected override void vwrite(ushort)


        // Read from the ADC
        protected override void vread(out byte rtrn)
        {
            ushort u16;

            // Read through blocking calls.
            vread(out u16);

            // Convert to correct type.
            rtrn = (byte)u16;

            return;

        }// protected override void vread(out byte)	

        protected override void vread(out ushort rtrn)
        {
          
           
            // Only five packets are allocated, so there is room for at most one pause packet; a
            // high pause part above zero, or a pause with a high part of one or more plus a
            // remainder, overruns the buffer.
            ushort[] IoBufr = new ushort[AddressConstants.ReadPackets];

            using (SpieDataBuffer<WordPack> bufr = new SpieDataBuffer<WordPack>(AddressConstants.ReadPackets))
            {
                SetupHeader(bufr, AddressConstants.ReadPackets);

                int ii = 2;

                SetupAddressAndDirection(bufr, AddressConstants.PacketWidth, false, false);
                // The first packet selects the channel; the second transfer at 0xC1B clocks out
                // the conversion.
                bufr.data[ii].dataVal = m_PacketShadow;

                for (int i = 0; i < m_pauseHiByte; i++)
                {
                    ii++;
                    bufr.data[ii].cmdVal = 0x104f;
                    bufr.data[ii].dataVal = 0xFFFF;
                }

                if (m_pauseLoByte != 0)
                {
                    ii++;
                    bufr.data[ii].cmdVal = 0x104f;
                    bufr.data[ii].dataVal = m_pauseLoByte;
                }

                ii++;
                bufr.data[ii].cmdVal = 0xC1B;
                bufr.data[ii].dataVal = m_PacketShadow;

                SetupBlockingIo();
                try
                {
                    BufferMgr.ReadWait(bufr, bufr.Size, IoBufr, (uint)(2 * IoBufr.Length), BufferIoCtrl, InfiniteWait);
                }
                catch (Exception e)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("LTC1861Address::vread, " + e.Message);
                }
            }

            // The data word follows the header, the channel packet and any pause packets.
            rtrn = IoBufr[3 + m_pauseHiByte + (m_pauseLoByte != 0 ? 1 : 0)];  //Last packet contains the data

            // The reply is masked with ILB_MAX_PAUSE_COUNT to keep only the data bits.
            rtrn &= ILB_MAX_PAUSE_COUNT;

            return;

        }// protected override void vread(out ushort)	

        protected override void vread(out uint rtrn)
        {
            ushort u16;

            // Read through blocking calls.
            vread(out u16);

            // Convert to correct type.
            rtrn = u16;

            return;

        }// protected override void vread(out uint)	

        protected override void vread(out ulong rtrn)
        {
            ushort u16;

            // Read through blocking calls.
            vread(out u16);

            // Convert to correct type.
            rtrn = u16;

            return;

        }// protected override void vread(out ulong)	
	}
}
