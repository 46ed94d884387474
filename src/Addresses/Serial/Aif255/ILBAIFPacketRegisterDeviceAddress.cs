using System;
using System.Threading;

namespace HwMgr.Addresses.Serial.Aif255
{
    /// <summary> Implementation Framework packet-oriented serial bus ILB
    /// register device specialization: a host register (Control) forwards to a target device, and
    /// a 16-bit device command word naming the target register precedes the data.
    /// </summary>
    /// <version>1.0</version>
    public class ILBAIFPacketRegisterDeviceAddress : ILBAIFPacketRegisterAddress
    {
        #region constants
        /// <summary> Host access register width in bytes</summary>
        private const int HostRegisterBytes = 1;

        /// <summary> Device command word width in bytes</summary>
        private const ushort DeviceCommandBytes = 2;
        #endregion

        #region data members
        /// <summary> Reads return the host register itself, without a device command</summary>
        private bool m_HostRegControl = false;

        /// <summary> A device command word precedes the data</summary>
        private bool m_DataCmdControl = false;

        /// <summary> Device command word for writes</summary>
        private ushort m_WriteRegAddress = 0;

        /// <summary> Device command word for reads</summary>
        private ushort m_ReadRegAddress = 0;
        #endregion

        #region constructors
        /// <summary> Initialize an AIF packet serial register device data stream</summary>
        /// <param name="devIn" type="HardwareDevice">Device related to data stream.</param>
        /// <param name="abortHandle" type="EventWaitHandle">Aborts blocking i/o calls.</param>
        /// <param name="dataElementSize" type="Int32">Size of elements contained within a register</param>
        /// <param name="dataElementCount" type="Int32">Number of elements contained within a register</param>
        public ILBAIFPacketRegisterDeviceAddress(
                HwMgr.Devices.HardwareDevice devIn,
                EventWaitHandle abortHandle,
                int dataElementSize,
                int dataElementCount)
            : base(devIn, abortHandle, dataElementSize, dataElementCount)
        {
        }  // //
        #endregion

        #region properties
        /// <summary> Device command word width in write packets</summary>
        protected override ushort PacketDevicePreambleBytes
        {
            get { return this.m_DataCmdControl ? DeviceCommandBytes : (ushort)0; }
        }

        /// <summary> Device command word for writes</summary>
        protected override ushort WritePreamble
        {
            get { return this.m_WriteRegAddress; }
        }

        /// <summary> Device command word width in read packets; none when reads stop at the host
        /// register</summary>
        protected override ushort ReadPreambleBytes
        {
            get { return this.m_HostRegControl ? (ushort)0 : this.PacketDevicePreambleBytes; }
        }

        /// <summary> Device command word for reads</summary>
        protected override ushort ReadPreamble
        {
            get { return this.m_ReadRegAddress; }
        }
        #endregion

        #region methods
        /// <summary> Configure transport parameters for a register device behind the host
        /// register. Reads clock back targetDataSize bytes.</summary>
        public void ConfigureTransport(
                uint destId,
                uint readCmd,
                uint replyCmd,
                uint writeCmd,
                uint hostRegControl,
                uint dataCmdControl,
                int targetDataSize,
                ushort writeRegAddress,
                ushort readRegAddress)
        {
            base.ConfigureTransport(
                    destId, readCmd, replyCmd, writeCmd,
                    (uint)(8 * targetDataSize), targetDataSize, HostRegisterBytes);

            this.m_HostRegControl = 0 != hostRegControl;
            this.m_DataCmdControl = 0 != dataCmdControl;
            this.m_WriteRegAddress = writeRegAddress;
            this.m_ReadRegAddress = readRegAddress;
        }  // //
        #endregion
    } // class ILBAIFPacketRegisterDeviceAddress
} // namespace
