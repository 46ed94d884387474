/*
 * Reads channels of a multi-channel ADC through latches that switch an FPGA between control
 * states. ADS1258ChannelAddress finds three latches by name on first use. It sets the control
 * latch to safe and then read state, writes channel-selection words, and polls the read latch
 * until the reply carries its channel id or one second passes. It then returns the control latch
 * to safe and real-time state. ADS1258ChannelReadAddress wraps the same state changes around a
 * 40-clock serial transfer that repeats until bit 39 of the reply is set or the timer expires. In
 * both classes writes do nothing, and a missing latch is traced as critical and gives 0.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Agilent.Physics.Timing;
using Agilent.Physics.Logging;
using HwMgr.Latches;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
    [XmlType("ADS1258Channel")]
    [SimulationType(typeof(RamAddress))]
    public class ADS1258ChannelAddress : SerialAddress
    {
        
        /// <summary>
        /// These are values written to the control latch, in the order safe, read, safe, real-time
        /// around each read.
        /// </summary>
        private const byte RealTimeControl = 1;
        private const byte SafeState       = 3;
        private const byte AdcRead         = 4;

        /// <summary>
        /// Compared against bits 24 to 28 of each reply word to spot this channel's sample.
        /// </summary>
        private ushort m_Channel;
        /// <summary>
        /// The latches stay null until the first read. The lookup is tried again on each read while
        /// they are still null.
        /// </summary>
        private Latch m_RtcmLatch;
        private Latch m_ChnSelLatch;
        private Latch m_ReadLatch;

        public ADS1258ChannelAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            m_RtcmLatch = null;
            m_ChnSelLatch = null;
            m_ReadLatch = null;
        }

        /// <summary>
        /// The size is fixed at eight, and anything assigned to it is ignored.
        /// </summary>
        public override uint Size { get { return 8; } set { } }

        public override AccessType DefaultAccess { get { return AccessType.ReadOnly; } }

        [XmlProperty("chanid")]
        public ushort Channel { get { return m_Channel; } set { m_Channel = value; } }

        protected override void vwrite(byte value) { }
        protected override void vwrite(ushort value) { }
        protected override void vwrite(uint value) { }
        protected override void vwrite(ulong value) { }

        protected override void vread(out byte rtrn)
        {
            uint temp;
            vread(out temp);
            rtrn = (byte)temp;
        }
        protected override void vread(out ushort rtrn)
        {
            uint temp;
            vread(out temp);
            rtrn = (ushort)temp;
        }
        protected override void vread(out uint rtrn)
        {
            rtrn = 0;
            if (m_RtcmLatch == null)
            {
				// The device's ExtensionString is appended to the base name, so each device
				// instance finds its own latch.
				string addr = "LO_DB CTRL_RTCM_SELECT" + m_SerialDevice.ExtensionString;
                m_RtcmLatch = HardwareManager.Instance.GetLatch( addr );
                if (m_RtcmLatch == null)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "ADS1258ChannelAddress: Can't find secondary latch - " + addr);
                }
            }
            if (m_RtcmLatch != null)
            {
                m_RtcmLatch.Set(SafeState);     				// set fpga into safe state
                m_RtcmLatch.Set(AdcRead);                       // set fpga into read state
                WriteChannelSelect();
                // If the read latch can't be found, rtrn stays 0.
                ReadChannelData(out rtrn);
                m_RtcmLatch.Set(SafeState);                     // set fpga back into safe state to we can command it properly.
                m_RtcmLatch.Set(RealTimeControl);				// set fpga into real time state
            }
        }

        protected override void vread(out ulong rtrn)
        {
            uint temp;
            vread(out temp);
            rtrn = temp;
        }

        private void WriteChannelSelect()
        {
            if (m_ChnSelLatch == null)
            {
				string addr = "LO_DB ADC_REG_WRITE" + m_SerialDevice.ExtensionString;
                m_ChnSelLatch = HardwareManager.Instance.GetLatch( addr );
                if (m_ChnSelLatch == null)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "ADS1258ChannelAddress: Can't find secondary latch - " + addr );
                }
            }
            if (m_ChnSelLatch != null)
            {
                m_ChnSelLatch.Set(0x6300);                      // last channel for conversion = (0)
                m_ChnSelLatch.Set(0x6400);                      // last channel for conversion = (1)
                m_ChnSelLatch.Set(0x6500);                      // last channel for conversion = (2)
                m_ChnSelLatch.Set(0x6600);                      // last channel for conversion = (3)
                // Channels 22 and 23 get an extra word before selection, and it is reversed after
                // selection.
                if (m_Channel==22 || m_Channel == 23)
                    m_ChnSelLatch.Set(0x610C);                  // deselect the buffer enable bit for channels 22,23 only.

                ushort Chn31_0 = 0x6000;
                // Examples: channel 10 gives 0x6000 + 0x400 + (1 << 2) = 0x6404, channel 17 gives
                // 0x6502, and channel 27 gives 0x6608. Channels outside 8 to 29, and channel 25,
                // leave 0x6000.
                if ((m_Channel >= 8) && (m_Channel <= 29) && (m_Channel != 25))
                {
                    if (m_Channel < 16)
                        Chn31_0 += (ushort)(0x400 + (1 << (m_Channel - 8)));        // Channels 8-15
                    else if (m_Channel < 24)                                        // 0 is reserved for temp sensor, 25-31 are empty
                        Chn31_0 += (ushort)(0x500 + (1 << (m_Channel - 16)));       // Channels 16-23
                    else
                        Chn31_0 += (ushort)(0x600 + (1 << (m_Channel - 24)));       // Channels 24-31
                }
                m_ChnSelLatch.Set(Chn31_0);                     // set the value for Channel 31:0

                if (m_Channel==22 || m_Channel == 23)
                            m_ChnSelLatch.Set(0x6100);          // reinstate the buffer enable bit for channels 22,23 only.
                
            }
        }

        private void ReadChannelData(out uint rtrn)
        {
            rtrn = 0;
            if (m_ReadLatch == null)
            {
				string addr = "LO_DB ADC_CHAN_READ" + m_SerialDevice.ExtensionString;
                m_ReadLatch = HardwareManager.Instance.GetLatch( addr );
                if (m_ReadLatch == null)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "ADS1258ChannelAddress: Can't find secondary latch - " + addr );
                }
            }
            if (m_ReadLatch != null)
            {
                DelayTimer delay = new DelayTimer();
                delay.SetDelay(1);   // 1s max timeout, just in case.
                // Bits 24 to 28 of the reply hold a channel id. Polling stops on a match or once
                // the one-second timer is done.
                do
                {
                    rtrn = (uint)m_ReadLatch.Ctrl(4/*ADC_READ*/);
                } while ( ((rtrn >> 24) & 0x1F) != m_Channel && !delay.DelayDone() );

                // After a timeout one more read is made with a ref argument. Its result is kept
                // whether or not the id matches.
                if ( ((rtrn >> 24) & 0x1F) != m_Channel )  // get incremental channel id
                {
                    ulong dummy = 0;
                    rtrn = (uint)m_ReadLatch.Ctrl(4/*ADC_READ*/, ref dummy);
                }
                // Only the low 24 bits are returned. For example, 0x0A123456 becomes 0x123456.
                rtrn = rtrn & 0xFFFFFF;
            }
        }

    }


    [XmlType("ADS1258ChannelRead")]
    [SimulationType(typeof(RamAddress))]
    public class ADS1258ChannelReadAddress : SerialAddress
    {

        private Latch m_RtcmLatch;
        private int numTranClks;
        private ulong channelReadCmd;

        private const byte RealTimeControl = 1;
        private const byte SafeState = 3;
        private const byte AdcRead = 4;

        public ADS1258ChannelReadAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            m_RtcmLatch = null;
            // The transfer is 40 clocks wide, and channelReadCmd is the data sent in it.
            numTranClks = 40;
            channelReadCmd = 0x3000000000;
        }

        public override uint Size { get { return 8; } set { } }

        public override AccessType DefaultAccess { get { return AccessType.ReadOnly; } }

        /// <summary>
        /// Function 4 runs readADC without changing the control latch state. Every other function
        /// returns 0, and data is not used.
        /// </summary>
        public override int Ctrl(int function, ref object data)
        {
            if (4 == function)
            {
                return (int)readADC(0/*temp*/);
            }
            return 0;
        }

        protected override void vwrite(byte value) { }
        protected override void vwrite(ushort value) { }
        protected override void vwrite(uint value) { }
        protected override void vwrite(ulong value) { }

        protected override void vread(out byte rtrn)
        {
            uint temp;
            vread(out temp);
            rtrn = (byte)temp;
        }

        protected override void vread(out ushort rtrn)
        {
            uint temp;
            vread(out temp);
            rtrn = (ushort)temp;
        }

        protected override void vread(out uint rtrn)
        {
            rtrn = 0;
            if (m_RtcmLatch == null)
            {
				string addr = "LO_DB CTRL_RTCM_SELECT" + m_SerialDevice.ExtensionString;
                m_RtcmLatch = HardwareManager.Instance.GetLatch( addr );
                if (m_RtcmLatch == null)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, "AD1258ChannelReadAddress - Error finding secondary latch: " + addr );
                }
            }
            if (m_RtcmLatch != null)
            {
                m_RtcmLatch.Set(SafeState);     				// set fpga into safe state
                m_RtcmLatch.Set(AdcRead);                       // set fpga into read state
                // The latch is switched into read state before the transfer and back out after it.
                rtrn = readADC(rtrn);
                m_RtcmLatch.Set(SafeState);                     // set fpga back into safe state to we can command it properly.
                m_RtcmLatch.Set(RealTimeControl);				// set fpga into real time state
            }
        }

        protected override void vread(out ulong rtrn)
        {
            uint temp;
            vread(out temp);
            rtrn = temp;
        }

        private uint readADC(uint rtrn)
        {
            // read back 64bits from adc 
            ulong[] rtrnADC = new ulong[3] { 0, 0, 0 };
            ulong rtrnData;

            using (SpieDataBuffer<LongLongPack> txBuff = new SpieDataBuffer<LongLongPack>(3))
            {

                SetupAddressAndDirection(txBuff, (ushort)numTranClks, false, false);
                txBuff.data[2].dataVal = channelReadCmd;

                SetupHeader(txBuff, 3);

                DelayTimer delay = new DelayTimer();
                delay.SetDelay(1);   // 1s max timeout, just in case.
                // done is sampled before each transfer, so one last transfer still happens after
                // the timer runs out.
                bool done = false;
                do
                {
                    done = delay.DelayDone();

                    SetupBlockingIo();
                    try
                    {
                        BufferMgr.ReadWait(txBuff, txBuff.Size, rtrnADC,
                                           8 * (uint)rtrnADC.Length, BufferIoCtrl, -1);
                    }
                    catch (Exception exc)
                    {
                        SerialAddressBufferMgr.TimeStampRuntimeError("ADS1258ChannelReadAddress::vread(u32&), " + exc.Message);
                    }
                    // Element 2 carries the 40-bit reply.
                    rtrnData = rtrnADC[2];

                    if ((rtrnData & ((ulong)0x1 << 39)) != 0)       // Make sure we have read the updated data from the fpga.
                        break;

                } while (!done);
            }

            // Bit 39 and above are dropped. A reply of 0x8000123456 returns 0x00123456, and if the
            // flag never appeared, the last reply is returned anyway.
            return (uint)rtrnData;
        }


    }
}
