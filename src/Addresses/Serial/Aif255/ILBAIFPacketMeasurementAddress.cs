using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace HwMgr.Addresses.Serial.Aif255
{
    /// <summary> Implementation Framework packet-oriented serial bus ILB 
    /// Measurement register specialization
    /// </summary>
    /// <version>1.0</version>
    public class ILBAIFPacketMeasurementAddress : ILBAIFPacketRegisterAddress
    {
        #region constants
        #endregion

        #region data members
        /// <summary> Query index configured from XML</summary>
        private int m_QueryIndexValue = -1;
        #endregion

        #region constructors
        /// <summary> Initialize an AIF packet serial data stream</summary>
        /// <param name="devIn" type="HardwareDevice">Device related to data stream.</param>
        /// <param name="abortHandle" type="EventWaitHandle">Aborts blocking i/o calls.</param>
        /// <param name="dataElementSize" type="Int32">Size of elements contained within a register</param>
        /// <param name="dataElementCount" type="Int32">Number of elements contained within a register</param>
        public ILBAIFPacketMeasurementAddress(
                HwMgr.Devices.HardwareDevice devIn,
                EventWaitHandle abortHandle,
                int dataElementSize,
                int dataElementCount)
            : base(devIn, abortHandle, dataElementSize, dataElementCount)
        {
        }  // //
        #endregion

        #region properties
        #endregion

        #region methods
        /// <summary> Configure transport parameters for derived class register parameters</summary>
        public void ConfigureTransport(
                uint destId,
                uint readCmd,
                uint replyCmd,
                uint writeCmd,
                uint dataBits,
                int clockReadDataSize,
                int registerAddressSize,
                int queryIndexValue)
        {
            // Calls the register-address overload of the base.
            base.ConfigureTransport(
                    destId, readCmd, replyCmd, writeCmd,
                    dataBits, clockReadDataSize, registerAddressSize);
            // Negative query index means a plain measurement read without an index byte.
            this.m_QueryIndexValue = queryIndexValue;
        }  // //

        /// <summary> Packet read serial bus stimulus.Overload adds indexed measurement query</summary>
        protected override void AppendPacketReadControl(
                SpieDataBuffer<WordPack> packPtr,
                ref int packIndex)
        {
            ushort dev = 0, ctrl = 0;
            // Without an index, the control pack width follows PacketRegisterBytes and carries
            // Control alone.
            if (0 > this.m_QueryIndexValue)
            {
                dev = (ushort)(PacketRegisterBytes << 3 << 8 | 0x1B);
                ctrl = Control;
            }
            else if (1 == this.PacketRegisterBytes)
            {
                dev = 0x101B;
                // With an index, a one-byte register address and the index are packed into one
                // 16-bit pack: Control high, index low.
                ctrl = (ushort)(Control << 8 | this.m_QueryIndexValue);
            }
            else
            {
                // Other register sizes leave dev and ctrl at zero, and the pack below is still
                // emitted.
                SerialAddressBufferMgr.TimeStampRuntimeError(
                        "ILBAIFPacketAddress::appendPacketReadControl, Register size");
            } // Three-pack measurement register not supported

            if (0 < PacketReadDataBytes)
            {
                // Four-pack measurement register includes destination OPs
                ++packIndex;

                // 0x80 set because data packs follow.
                packPtr.data[packIndex].cmdVal = (ushort)(dev | 0x80); // asserted CDIO
                packPtr.data[packIndex].dataVal = ctrl;

                // Bulk read packet is being constructed block the in read packet
                this.AppendPacketReadData(PacketReadDataBytes, packPtr, ref packIndex);
            }
            else
            {
                ++packIndex;

                // Last pack, so 0x80 stays clear.
                packPtr.data[packIndex].cmdVal = dev;
                packPtr.data[packIndex].dataVal = ctrl;
            } // //
        }  // //

        /// <summary> Generic packet returned error handler.Overload adds error parsing based on
        /// completions codes returned within measurement SPIE packet as described in
        /// VEE Driver FMV.c InitiateMeasurement comments.
        /// </summary>
        protected override void EvaluateErrorCode(ushort[] rtrnData)
        {
            int completionCode = 0;

            // All PSoCM packets are read into a common five-byte(40-bit) array. Two-byte
            // Firmware Register Address{Function#(8), Signal(8)} and one-byte(8bit) Index
            // sit at manifest offsets.
            byte[] tmp = new byte[1];

            // Completion code sits right after the register address bytes, starting from byte 6 of
            // the returned array.
            Buffer.BlockCopy(rtrnData, 6 + this.PacketRegisterBytes, tmp, 0, 1);

            uint[] tmpi = new uint[1];
            AddressHandles.AddressHandle.CopyContinuousData<byte, uint>(1, tmp, 1, tmpi);
            completionCode = (int)tmpi[0];

            // Zero means the measurement completed without error.
            if (completionCode != 0)
            {
                System.Text.StringBuilder emsg = new System.Text.StringBuilder();

                if (0 < this.PacketRegisterBytes)
                {
                    int[] ltmp = new int[1];

                    tmp = new byte[this.PacketRegisterBytes];
                    // Register address bytes start at byte offset 6 and report the measurement
                    // function.
                    Buffer.BlockCopy(rtrnData, 6, tmp, 0, this.PacketRegisterBytes);

                    AddressHandles.AddressHandle.CopyContinuousData<byte, int>(
                                    this.PacketRegisterBytes, tmp, 1, ltmp);
                    emsg.Append("Measurement function " + ltmp[0] + ", ");
                } //

                if (0 <= this.m_QueryIndexValue) emsg.AppendFormat("Index {0}, ", this.m_QueryIndexValue);

                // Codes match the ERROR_CODE_ constants in the base class.
                switch (completionCode)
                {
                    case 1:
                        emsg.Append("Timeout");
                        break;
                    case 2:
                        emsg.Append("Unexpected Header");
                        break;
                    case 3:
                        emsg.Append("Unexpected Reply");
                        break;
                    case 4:
                        emsg.Append("Unexpected Index");
                        break;
                    case 5:
                        emsg.Append("SPC Command Failed");
                        break;
                    case 6:
                        emsg.Append("SPC Busy");
                        break;
                    case 7:
                        emsg.Append("SPC Command Timeout");
                        break;
                    case 8:
                        emsg.Append("Meas Busy");
                        break;
                    case 9:
                        emsg.Append("Meas Unknown");
                        break;
                    case 10:
                        emsg.Append("Meas Not Registered");
                        break;
                    default:
                        emsg.Append("Undefined");
                        break;
                }

                emsg.Append(" Error");
                SerialAddressBufferMgr.TimeStampRuntimeError( // Notify native environment of constraint error
                        emsg.ToString());
            } // //
        }  // //
        #endregion
    } // ILBAIFPacketMeasAddress
} // namespace
