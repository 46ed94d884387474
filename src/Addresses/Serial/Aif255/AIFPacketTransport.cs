using System;
using System.Threading;

namespace HwMgr.Addresses.Serial.Aif255
{
    /// <summary> Abstract Implementation Framework packet-oriented serial bus</summary>
    /// <version>1.0</version>
    public abstract class AIFPacketTransport : DataStreamAddress
    {
        #region constants
        /// <summary> Minimum packet ID value </summary>
        protected const byte MinPacketIDValue = 1;

        /// <summary> Maximum packet ID value </summary>
        protected const byte MaxPacketIDValue = 7;   // Shared between read and write Packet IDs
        #endregion

        #region data members
        /// <summary> Mask for source and destination IDs within the packet header </summary>
        protected const byte SourceDestIdMask = 15;   // 4 bits

        /// <summary> Bit shift for the source ID in the packet header </summary> 
        protected const byte SourceIdShift = 12;      // Within source/dest byte pair

        /// <summary> Bit shift for the destination ID in the packet header </summary> 
        protected const byte DestIdShift = 8;

        /// <summary> Bit shift for the packet ID in the packet header </summary> 
        protected const byte PacketIdShift = 5;       // Within ID/command byte pair

        /// <summary> Mask for the command within the packet header </summary>
        protected const byte CommandMask = 31;        // 5 bits
        /// <summary>
        /// Static, so every transport instance in the process shares one rolling packet ID
        /// sequence; starts at zero so the first ID issued is 1.
        /// </summary>
        private static byte sm_packetId;

        // Based on specific transport on client transport code
        private int m_ClockReadDataBytes = 0;

        // Bits to be transferred
        private ushort m_DataBitCount = 0;

        // Intended to reflect register configuration
        private ushort m_ReadPacketHeader = 0;
        /// <summary>
        /// Zero means the command was not configured; read and write paths test for zero to detect
        /// read-only or write-only registers.
        /// </summary>
        private ushort m_ReplyPacketHeader = 0;
        private ushort m_WritePacketHeader = 0;
        #endregion

        #region constructors
        /// <summary> Initialize a daugter card and DDS serial chip data stream</summary>
        /// <param name="devIn" type="HardwareDevice">Device related to data stream.</param>
        /// <param name="abortHandle" type="EventWaitHandle">Aborts blocking i/o calls.</param>
        /// <param name="dataElementSize" type="Int32">Size of elements contained within a register</param>
        /// <param name="dataElementCount" type="Int32">Number of elements contained within a register</param>
        protected AIFPacketTransport(
                HwMgr.Devices.HardwareDevice devIn,
                EventWaitHandle abortHandle,
                int dataElementSize,
                int dataElementCount)
            : base(devIn, abortHandle, dataElementSize, dataElementCount)
        {
            // The transport itself keeps no shadow; shadowing is left to the data stream.
            this.DoShadow = false;
            this.Access = AccessType.ReadWrite;
        }  // //
        #endregion

        #region destructors
        #endregion

        #region properties
        /// <summary> Register default access mode</summary>
        public override AccessType DefaultAccess
        {
            get { return AccessType.ReadWrite; }
        }

        /// <summary> Serial bus maximum read data transfer</summary>
        protected int PacketReadDataBytes
        {
            get { return this.m_ClockReadDataBytes; }
        }

        /// <summary> Bits to be transferred</summary>
        protected ushort DataBitCount
        {
            get { return this.m_DataBitCount; }
        }

        /// <summary> Global transport level packet header for read Command</summary>
        /// <remark> May be contaminated after configureTransport method call</remark>
        protected ushort ReadPacketHeader
        {
            get { return this.m_ReadPacketHeader; }
        }

        /// <summary> Global transport level packet header for reply Command</summary>
        /// <remark> May be contaminated after configureTransport method call</remark>
        protected ushort ReplyPacketHeader
        {
            get { return this.m_ReplyPacketHeader; }
        }

        /// <summary> Global transport level packet header for write Command</summary>
        protected ushort WritePacketHeader
        {
            get { return this.m_WritePacketHeader; }
        }
        #endregion

        #region methods
        /// <summary> Configure transport parameters to be used on future transactions.</summary>
        public void ConfigureTransport(
                uint destId,
                uint readCmd,
                uint replyCmd,
                uint writeCmd,
                uint dataBits,
                int clockReadDataSize)
        {
            // Truncated to 16 bits; larger bit counts would wrap.
            this.m_DataBitCount = (ushort)dataBits;
            this.m_ClockReadDataBytes = clockReadDataSize;

            // Header layout: source ID in bits 15-12, destination ID in bits 11-8, packet ID in
            // bits 7-5 (added later), command in bits 4-0. Example: control ID 4, destId 6,
            // readCmd 3 gives 0x4603.
            this.m_ReadPacketHeader = readCmd > 0
                    ? (ushort)((this.TransportControlId & SourceDestIdMask) << SourceIdShift
                            | (ushort)((ushort)destId & SourceDestIdMask) << DestIdShift
                            | (ushort)(readCmd & CommandMask))
                    : (ushort)0;

            // Reply header swaps source and destination relative to the read header, so it matches
            // what the endpoint sends back. Example: destId 6, control ID 4, replyCmd 3 gives
            // 0x6403.
            this.m_ReplyPacketHeader = replyCmd > 0
                    ? (ushort)(((ushort)destId & SourceDestIdMask) << SourceIdShift
                            | (this.TransportControlId & SourceDestIdMask) << DestIdShift
                            | (ushort)(replyCmd & CommandMask))
                    : (ushort)0;

            // Same layout as the read header, source is this transport and destination is destId.
            this.m_WritePacketHeader = writeCmd > 0
                    ? (ushort)((this.TransportControlId & SourceDestIdMask) << SourceIdShift
                            | (ushort)((ushort)destId & SourceDestIdMask) << DestIdShift
                            | (ushort)writeCmd & CommandMask)
                    : (ushort)0;
        }  // //

        /// <summary> Determine packet ID to use on the next transaction.
        /// </summary>
        protected ushort NextPacketId()
        {
            // Cycles 1..7 and never yields 0; with a 3-bit field at bit 5, 7 is the largest ID
            // that fits. Not synchronized, so concurrent callers may share an ID.
            if (++sm_packetId > MaxPacketIDValue)
                sm_packetId = MinPacketIDValue;
            return sm_packetId;
        }  // //

        /// <summary> Transport control endpoint ID</summary>
        protected abstract ushort TransportControlId { get; }
        #endregion
    } // class AIFPacketTransport
} // namespace
