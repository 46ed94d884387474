/*
 * Writes and reads a 64-bit value as four 16-bit words spread over four consecutive device
 * registers, starting at Register, packed into LongPack buffers and passed to BufferMgr. Each
 * narrower write and read overload widens to, or truncates from, the 64-bit path, so vwrite(MS64)
 * and vread(out MS64) hold the whole packet layout. vecho and vinfo describe the same write as a
 * DataPacket stream and report its packet count and width. Init has to run before any access so
 * that Register is one of the three accepted start registers.
 */
using System;
using System.Collections.Generic;

using Device = HwMgr.Devices.HardwareDevice;
using MS16 = System.UInt16;
using MS32 = System.UInt32;
using MS64 = System.UInt64;
using System.Xml.Serialization;

namespace HwMgr.Addresses.Serial
{
    [XmlType("SpieParenFreqAddress")]
    public class ParenFreqAddress : SerialAddress
    {
        #region fields
        /// <summary>
        /// Packets vecho emits when pause is 0: one control packet, four register packets and one
        /// strobe packet, 1 + 4 + 1 = 6.
        /// </summary>
        protected const MS16 echoCount = 6;
        /// <summary>
        /// With a pause, each of the five data-carrying packets gets a pause packet after it: 1 + 4
        /// * 2 + 2 = 11.
        /// </summary>
        protected const MS16 pauseEchoCount = 11;
        protected const MS16 packetWidth = 24;

        const MS16 readDataShift = 1;
        const MS16 regShift = 2;
        /// <summary>
        /// Write buffer: indices 2..5 carry the four words and index 6 the dummy strobe; the loop
        /// starts at regShift (2), so it does not fill indices 0 and 1.
        /// </summary>
        const MS16 writePackets = 7;
        /// <summary>
        /// Read buffer: four request/response pairs at indices 2..9.
        /// </summary>
        const MS16 readPackets = 10;
        const MS16 writeDataShift = 8;
        const MS16 dummyReg = 8;
        const MS16 readRegBits = 8;
        const MS16 readDataBits = 17;

        const MS16 valueShift = 16;
        /// <summary>
        /// The three accepted start registers are 4 apart, so a 64-bit access at Register covers
        /// Register..Register+3 without reaching the next start register.
        /// </summary>
        const MS16 startFreqReg = 16;
        const MS16 stopFreqReg = 20;
        const MS16 stepFreqReg = 24;
        const MS16 dummyStrobe = 32;
        const MS16 valueMask = 0xffff;
        #endregion

        public ParenFreqAddress(Device devIn, System.Threading.EventWaitHandle abortHandle) : base(devIn,  abortHandle)
        {
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        #region public properties
        [XmlProperty("register")]
        public int Register
        {
            set;
            get;
        }
        #endregion public properties

        #region public functions
        public override void Init()
        {
            base.Init();
            // base.Init() runs first. Any Register other than 16, 20 or 24 is replaced with
            // stopFreqReg; for example, a configured 17 becomes 20.
            if (Register != startFreqReg &&
                Register != stopFreqReg &&
                Register != stepFreqReg)
            {
                Register = stopFreqReg;
            }
        }
        #endregion public functions

        #region protected functions

        protected override void vwrite(byte value)
        {
            this.vwrite((MS64) value);
        }

        protected override void vwrite(MS16 value)
        {
            this.vwrite((MS64)value);
        }

        protected override void vwrite(MS32 value)
        {
            this.vwrite((MS64)value);
        }

        protected override void vwrite(MS64 value)
        {
            using (SpieDataBuffer<LongPack> pdata = new SpieDataBuffer<LongPack>(writePackets))
            {
                this.SetupAddressAndDirection<LongPack>(pdata, 0, false, false);
                MS32 rawData;
                MS32 reg = (MS32)Register;
                // Each pass puts the low 16 bits of value at bit 8 and up and the register number
                // at bit 2 and up, then moves value down 16 bits and steps to the next register.
                // Example: value 0x0000000300020001 with Register 16 fills index 2 = 0x100 | 0x40
                // = 0x140, index 3 = 0x200 | 0x44 = 0x244, index 4 = 0x300 | 0x48 = 0x348 and
                // index 5 = 0x4C.
                for (int ii = regShift; ii < echoCount; ii++)
                {
                    rawData = (MS32)((value & valueMask) << writeDataShift); //two bytes to byte-steer
                    value >>= valueShift;
                    rawData |= (reg++ << regShift);
                    pdata.data[ii].cmdVal = 0x181B;
                    // LsbFirst order ORs 32 into the command word; every data-carrying packet in
                    // this class gets the same adjustment.
                    if (DataOrder.LsbFirst == Order)
                        pdata.data[ii].cmdVal |= 32;
                    pdata.data[ii].dataVal = rawData;
                }
                // dummyStrobe equals dummyReg (8) shifted by regShift, so the last packet holds
                // register field 8 with zero data.
                pdata.data[writePackets - 1].cmdVal = 0x181B;
                if (DataOrder.LsbFirst == Order)
                    pdata.data[writePackets - 1].cmdVal |= 32;
                pdata.data[writePackets - 1].dataVal = dummyStrobe;

                this.SetupHeader<LongPack>(pdata, writePackets);             // trigger and strobe
                try
                {
                    // Exceptions are logged with a time stamp and swallowed, so the caller gets no
                    // error even when the write did not go out.
                    BufferMgr.WriteNoWait<LongPack>(pdata, pdata.Size);
                }
                catch (System.Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("ParenFreqAddress::vwrite(u64), " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Returns the low 8 bits of the 64-bit read; all four registers are still read.
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            MS64 longValue;
            this.vread(out longValue);
            rtrn = (byte)longValue;
        }

        protected override void vread(out MS16 rtrn)
        {
            MS64 longValue;
            this.vread(out longValue);
            rtrn = (MS16)longValue;
        }

        protected override void vread(out MS32 rtrn)
        {
            MS64 longValue;
            this.vread(out longValue);
            rtrn = (MS32)longValue;
        }

        protected override void vread(out MS64 rtrn)
        {
            MS32 reg = (MS32)Register;
            MS32[] inpack = new MS32[readPackets];
            using (SpieDataBuffer<LongPack> pdata = new SpieDataBuffer<LongPack>(readPackets))
            {
                this.SetupAddressAndDirection<LongPack>(pdata, 0, false, false);
                // ii advances twice per pass. The even index requests register reg with
                // readDataShift (1) in the low bit, and the odd index is a 0x111B packet whose
                // reply carries the data. Pairs (2,3), (4,5), (6,7) and (8,9) cover
                // Register..Register+3.
                for (int ii = regShift; ii < readPackets; ii++)
                {
                    pdata.data[ii].cmdVal = 0x081B;
                    if (DataOrder.LsbFirst == Order)
                        pdata.data[ii].cmdVal |= 32;
                    pdata.data[ii++].dataVal = (reg++ << regShift) | readDataShift;
                    pdata.data[ii].cmdVal = 0x111B;
                    if (DataOrder.LsbFirst == Order)
                        pdata.data[ii].cmdVal |= 32;
                    pdata.data[ii].dataVal = 0;
                }
                this.SetupHeader<LongPack>(pdata, readPackets);

                SetupBlockingIo();
                try
                {
                    BufferMgr.ReadWait(pdata,
                                pdata.Size,
                                inpack,
                                (MS32)(sizeof(MS32) * inpack.Length),
                                BufferIoCtrl,
                                -1);
                }
                catch (System.Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("ParenFreqAddress::vread(u64), " + exc.Message);
                }
            }
            // inpack starts zeroed, so a failed ReadWait yields 0. Replies are taken from index 9
            // down to 3, which puts Register+3 in the top 16 bits and Register in the bottom, the
            // same order as the write. Each reply is shifted right by readDataShift before
            // masking.
            rtrn = 0;
            for (int ii = readPackets - 1; ii > regShift; ii -= 2)
            {
                rtrn <<= valueShift;
                rtrn |= (MS64)(inpack[ii] >> readDataShift) & valueMask;
            }
        }

        protected override int vecho(byte value, int pause, List<DataPacket> stream)
        {
            return this.vecho((MS64)value, pause, stream);
        }

        protected override int vecho(MS16 value, int pause, List<DataPacket> stream)
        {
            return this.vecho((MS64)value, pause, stream);
        }

        protected override int vecho(MS32 value, int pause, List<DataPacket> stream)
        {
            return this.vecho((MS64)value, pause, stream);
        }

        protected override int vecho(MS64 value, int pause, List<DataPacket> stream)
        {
            // pkt is refilled before each Add. The stream opens with one 8-bit packet carrying
            // Control.
            DataPacket pkt = new DataPacket();
            MS32 rawData;
            MS32 reg = (MS32)Register;
            pkt.ControlSBusWidth = 8;
            pkt.ControlSBusCtrl = 0x080D;
            pkt.Data = Control;
            stream.Add(pkt);
            // Uses the same word and register packing as vwrite(MS64), low word first, but each
            // word becomes its own 24-bit DataPacket. When pause is nonzero, each one is followed
            // by a 16-bit pause packet holding pause.
            for (int ii = 0; ii < 4; ii++)
            {
                rawData = (MS32)((value & valueMask) << writeDataShift); //two bytes to byte-steer
                value >>= valueShift;
                rawData |= (reg++ << regShift);

                pkt.ControlSBusWidth = 24;
                pkt.ControlSBusCtrl = 0x181B;
                if (DataOrder.LsbFirst == Order)
                    pkt.ControlSBusCtrl |= 32;
                pkt.Data = rawData;
                stream.Add(pkt);
                if (pause != 0)
                {
                    pkt.ControlSBusWidth = 16;
                    pkt.ControlSBusCtrl = 0x104F;
                    pkt.Data = (MS64)pause;
                    stream.Add(pkt);
                }
            }
            pkt.ControlSBusWidth = 24;
            pkt.ControlSBusCtrl = 0x181B;
            if (DataOrder.LsbFirst == Order)
                pkt.ControlSBusCtrl |= 32;
            pkt.Data = dummyStrobe;
            stream.Add(pkt);
            if (pause != 0)
            {
                pkt.ControlSBusWidth = 16;
                pkt.ControlSBusCtrl = 0x104F;
                pkt.Data = (MS64)pause;
                stream.Add(pkt);
                // These literal counts equal pauseEchoCount and echoCount and the values vinfo
                // returns, so any change to the packet layout has to keep all of them in step.
                return 11;
            }
            return 6;
        }

        protected override int vinfo(byte value, int pause, out MS32 width)
        {
            return this.vinfo((MS64)value, pause, out width);
        }

        protected override int vinfo(MS16 value, int pause, out MS32 width)
        {
            return this.vinfo((MS64)value, pause, out width);
        }

        protected override int vinfo(MS32 value, int pause, out MS32 width)
        {
            return this.vinfo((MS64)value, pause, out width);
        }

        protected override int vinfo(MS64 value, int pause, out MS32 width)
        {
            // Width is always packetWidth (24) and value is not used. The count depends only on
            // whether pause is nonzero, matching what vecho adds.
            if (pause != 0)
            {
                width = packetWidth;
                return 11;
            }
            width = packetWidth;
            return 6;
        }
        #endregion protected functions
    }
}
