using System;
using System.Threading;

namespace HwMgr.Addresses.Serial.Aif255
{
    /// <summary> Implementation Framework packet-oriented serial bus ILB
    /// register specialization: every packet carries the register address (Control) after the
    /// packet header.
    /// </summary>
    /// <version>1.0</version>
    public class ILBAIFPacketRegisterAddress : ILBAIFPacketAddress
    {
        #region data members
        /// <summary> Register address width in bytes; zero sends no register pack</summary>
        private int m_RegisterAddressSize = 0;
        #endregion

        #region constructors
        /// <summary> Initialize an AIF packet serial register data stream</summary>
        /// <param name="devIn" type="HardwareDevice">Device related to data stream.</param>
        /// <param name="abortHandle" type="EventWaitHandle">Aborts blocking i/o calls.</param>
        /// <param name="dataElementSize" type="Int32">Size of elements contained within a register</param>
        /// <param name="dataElementCount" type="Int32">Number of elements contained within a register</param>
        public ILBAIFPacketRegisterAddress(
                HwMgr.Devices.HardwareDevice devIn,
                EventWaitHandle abortHandle,
                int dataElementSize,
                int dataElementCount)
            : base(devIn, abortHandle, dataElementSize, dataElementCount)
        {
        }  // //
        #endregion

        #region properties
        /// <summary> Register address bytes sent in write and read packets</summary>
        protected override ushort PacketRegisterBytes
        {
            get { return (ushort)this.m_RegisterAddressSize; }
        }

        /// <summary> Write packs ahead of the data: header, register address and device
        /// preamble</summary>
        protected override int PacketWriteHeaderPacks
        {
            get
            {
                return base.PacketWriteHeaderPacks
                        + (0 < this.PacketRegisterBytes ? 1 : 0)
                        + (0 < this.PacketDevicePreambleBytes ? 1 : 0);
            }
        }

        /// <summary> Read packs: the base count plus the register address pack and, where a
        /// device sends one, the read preamble pack</summary>
        protected override int PackCountPacketRead
        {
            get
            {
                return base.PackCountPacketRead
                        + (0 < this.PacketRegisterBytes ? 1 : 0)
                        + (0 < this.ReadPreambleBytes ? 1 : 0);
            }
        }

        /// <summary> Serial device overrides to send a preamble in read packets</summary>
        protected virtual ushort ReadPreambleBytes
        {
            get { return 0; }
        }

        /// <summary> Serial device overrides to configure the read preamble</summary>
        protected virtual ushort ReadPreamble
        {
            get { return 0; }
        }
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
                int registerAddressSize)
        {
            base.ConfigureTransport(
                    destId, readCmd, replyCmd, writeCmd, dataBits, clockReadDataSize);
            this.m_RegisterAddressSize = registerAddressSize;
        }  // //

        /// <summary> Packet read serial bus stimulus. Overload adds the register address and the
        /// read preamble after the header</summary>
        protected override void AppendPacketReadControl(
                SpieDataBuffer<WordPack> packPtr,
                ref int packIndex)
        {
            if (0 < this.PacketRegisterBytes)
                this.AppendPacketReadField(this.PacketRegisterBytes, this.Control, packPtr, ref packIndex);

            if (0 < this.ReadPreambleBytes)
                this.AppendPacketReadField(this.ReadPreambleBytes, this.ReadPreamble, packPtr, ref packIndex);

            // Appends the data packs, or clears 0x80 on the last pack when none follow.
            base.AppendPacketReadControl(packPtr, ref packIndex);
        }  // //

        /// <summary> Append one read pack of fieldBytes width; 0x80 stays set since more packs may
        /// follow</summary>
        private void AppendPacketReadField(
                ushort fieldBytes,
                ushort value,
                SpieDataBuffer<WordPack> packPtr,
                ref int packIndex)
        {
            ++packIndex;
            // Width field in bits 15-11 is the byte count times 8, as in the write packets.
            packPtr.data[packIndex].cmdVal = (ushort)(fieldBytes << 3 << 8 | 0x9B);
            packPtr.data[packIndex].dataVal = value;
        }  // //
        #endregion
    } // class ILBAIFPacketRegisterAddress
} // namespace
