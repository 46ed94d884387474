/*
 * Drives a register-addressed serial device through the SPIE buffer manager, write-only by
 * default. Init folds Register into a packet template in bits 2 to 7. Each write ORs the data in
 * from bit 8, then sends a 24-bit packet and a dummy strobe without waiting. Each read sets bit 0
 * of the template, blocks for the reply and decodes the fourth word. vecho appends the same write
 * to a caller's DataPacket stream, and vinfo reports the count and width vecho would give, so the
 * two change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HwMgr.Devices;
using HwMgr.Addresses;

/////////////////////////////////////////////////
//
// Paren RPC class.

namespace HwMgr.Addresses.Serial
{
    [XmlType("SpieParenAddress")]
    public class ParenAddress : SerialAddress
    {
        // echo counts for use in adjusting pacing pauses
        // 
        //
        protected const ushort echoCount = 3;
        /// <summary>
        /// These are the packet counts that vecho and vinfo return. The count is 3 for control,
        /// write and strobe, or 5 when a pause packet follows each of the last two.
        /// </summary>
        protected const ushort pauseEchoCount = 5;

        // Address width configuration constants
        protected const ushort packetWidth = 24;

        // Data format and mask constants
        private const ushort readDataShift = 1;
        /// <summary>
        /// Register sits two bits up, leaving bits 0 and 1 clear; vread sets bit 0. For example,
        /// Register 5 gives a template of 0x14.
        /// </summary>
        private const ushort regShift = 2;
        private const ushort m_NumPackets = 4;

        /// <summary>
        /// Write data starts at bit 8, above the register field. A 16-bit value therefore reaches
        /// bit 23 and exactly fills the 24-bit packet.
        /// </summary>
        private const ushort writeDataShift = 8;

        private const ushort dummyReg = 8;
        private const ushort readRegBits = 8;
        private const ushort readDataBits = writeDataShift + readRegBits + 1;
        private const ushort maxRegValue = 63;
        private const ushort dummyStrobe = 32;
        private const ushort clearMask = 0xFC;

        /// <summary>
        /// Register template built in Init and reused by every read, write and echo; it stays 0
        /// until Init runs.
        /// </summary>
        uint m_PacketShadow;

        public ParenAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
        }


        // DefaultAccess conversions
        // This address supports Read and Write methods, but
        // converts them all to write-only.
        public override AccessType DefaultAccess
        {
            get
            {
                return (AccessType.WriteOnly);
            }
        }

        [XmlProperty("register")]
        public int Register { get; set; }

        public override void Init()
        {

            // Call the base class Initializer
            base.Init();

            // Out-of-range values are wrapped, not rejected, and the property itself is
            // overwritten. For example, 70 & 63 gives 6, and -1 gives 63.
            if (Register > maxRegValue || Register < 0)
            {
                this.Register &= maxRegValue;
            }

            m_PacketShadow = (uint)((Register << regShift) & clearMask);

            return;
        }// public override void Init()



        // Write to the paren.
        //
        protected override void vwrite(byte value)
        {
            // The byte, uint and ulong overloads all funnel into the ushort write, so wider values
            // lose their upper bits: 0x12345 is sent as 0x2345.
            vwrite((ushort)value);
            return;
        }// protected override void vwrite(byte)

        protected override void vwrite(ushort value)
        {
            using (SpieDataBuffer<LongPack> bufr = new SpieDataBuffer<LongPack>(m_NumPackets))
            {
                SetupAddressAndDirection(bufr, packetWidth, true, false);
                // Packet 2 carries the template plus data. For example, Register 5 and value 0xAB
                // give 0x14 | 0xAB00 = 0xAB14, with bit 0 left clear, unlike vread.
                bufr.data[2].dataVal = (m_PacketShadow | ((uint)value << writeDataShift));
                // The upper byte 0x18 is 24, the packet width. The 0x20 bit is added only for
                // least-significant-bit-first order, the same rule vecho applies.
                bufr.data[3].cmdVal = 0x181B; // dummy strobe
                if (SerialAddress.DataOrder.LsbFirst == this.Order)
                    bufr.data[3].cmdVal |= 0x20;
                bufr.data[3].dataVal = dummyStrobe;

                // Construct the header
                SetupHeader(bufr, m_NumPackets);

                // Sent without SetupBlockingIo and without waiting, so vwrite can return before
                // the bus finishes. A failure is logged with a timestamp and not rethrown.
                try
                {
                    BufferMgr.WriteNoWait(bufr, bufr.Size);
                }
                catch (Exception e)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("ParenAddress::vwrite(u16), " + e.Message);
                }
            }

            return;
        }// protected override void vwrite(ushort)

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





        // Read from the paren.
        //
        protected override void vread(out byte rtrn)
        {
            ushort Temporary;

            vread(out Temporary);

            rtrn = (byte)Temporary;

            return;
        }// protected override void vread(out byte)	

        protected override void vread(out ushort rtrn)
        {
            // Stays all zeros if ReadWait throws, so a failed read returns 0 after the error is
            // logged.
            uint[] IoBufr = new uint[m_NumPackets];

            // Accommodate 1,2,3,or 4 byte values
            using (SpieDataBuffer<LongPack> bufr = new SpieDataBuffer<LongPack>(m_NumPackets))
            {
                SetupAddressAndDirection(bufr, 8, true, false);
                // The template with bit 0 set, asking for the register's value.
                bufr.data[2].dataVal = (m_PacketShadow | 1u);
                bufr.data[3].cmdVal = 0x111B; // Dummy read
                if (SerialAddress.DataOrder.LsbFirst == this.Order)
                    bufr.data[3].cmdVal |= 0x20;
                bufr.data[3].dataVal = 0;

                SetupAddressAndDirection(bufr, 4, false, false);
                SetupBlockingIo();
                try
                {
                    BufferMgr.ReadWait(bufr, bufr.Size, IoBufr, (uint)(4 * IoBufr.Length), BufferIoCtrl, InfiniteWait);
                }
                catch (Exception e)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("ParenAddress::vread(u16), " + e.Message);
                }
            }
            
            // Reply word 3 is shifted down one bit, so 0x1A5 becomes 0xD2. Any bits left above 16
            // after the shift are cut by the ushort cast.
            rtrn = (ushort)(IoBufr[3] >> readDataShift);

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

        protected override int vecho(byte value, int pause, List<DataPacket> stream)
        {
            // All widths go through the ushort overload, so they produce the same packets and
            // count.
            return (vecho((ushort)value, pause, stream));
        }

        protected override int vecho(ushort value, int pause, List<DataPacket> stream)
        {
            // Maximum 24 bit width
            DataPacket dt = new DataPacket();
            // A leading 8-bit control packet carries the Control value.
            dt.ControlSBusWidth = 8;
            dt.ControlSBusCtrl = 0x080D;
            dt.Data = Control;
            stream.Add(dt);

            // Next address
            dt = new DataPacket();
            dt.ControlSBusWidth = 24;
            dt.ControlSBusCtrl = 0x181B;
            if (SerialAddress.DataOrder.LsbFirst == this.Order)
                dt.ControlSBusCtrl |= 0x20;
            // Same layout as vwrite's packet 2: the template in bits 2 to 7, with the value from
            // bit 8.
            dt.Data = (m_PacketShadow | ((uint)(value << writeDataShift)));
            stream.Add(dt);

            // A nonzero pause adds a 16-bit pause packet after the write and again after the
            // strobe. A negative pause is also added, cast to a large ulong.
            if (pause != 0)
            {
                dt = new DataPacket();
                dt.ControlSBusWidth = 16;
                dt.ControlSBusCtrl = 0x104f; // write data
                dt.Data = (ulong)pause;
                stream.Add(dt);
            }

            // Next address
            dt = new DataPacket();
            dt.ControlSBusWidth = 24;
            dt.ControlSBusCtrl = 0x181B; // dummy strobe
            if (SerialAddress.DataOrder.LsbFirst == this.Order)
                dt.ControlSBusCtrl |= 0x20;
            dt.Data = dummyStrobe;
            stream.Add(dt);

            if (pause != 0)
            {
                dt = new DataPacket();
                dt.ControlSBusWidth = 16;
                dt.ControlSBusCtrl = 0x104f; // write data
                dt.Data = (ulong)pause;
                stream.Add(dt);

                // The returned count equals the packets appended: 5 with pauses, 3 without.
                return (pauseEchoCount);
            }
            else
            {
                return (echoCount);
            }
        }// vecho

        protected override int vecho(uint value, int pause, List<DataPacket> stream)
        {
            return (vecho((ushort)value, pause, stream));
        }

        protected override int vecho(ulong value, int pause, List<DataPacket> stream)
        {
            return (vecho((ushort)value, pause, stream));
        }


        protected override int vinfo(byte value, int pause, out uint width)
        {
            return (vinfo((ushort)value, pause, out width));
        }

        protected override int vinfo(ushort value, int pause, out uint width)
        {
            // Mirrors vecho's counts without building packets. The width is the 24-bit packet
            // width whether or not there is a pause.
            if (pause != 0)
            {
                width = packetWidth;
                return (pauseEchoCount);
            }
            else
            {
                width = packetWidth;
                return (echoCount);
            }
        }// vinfo

        protected override int vinfo(uint value, int pause, out uint width)
        {
            return (vinfo((ushort)value, pause, out width));
        }

        protected override int vinfo(ulong value, int pause, out uint width)
        {
            return (vinfo((ushort)value, pause, out width));
        }
    }// public class ParenAddress : SerialAddress
}//namespace HwMgr.Addresses.Serial
