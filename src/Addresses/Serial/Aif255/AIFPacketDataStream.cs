using System;
using System.Linq;
using System.Threading;

namespace HwMgr.Addresses.Serial.Aif255
{
    /// <summary> Abstract Implementation Framework packet-oriented serial bus</summary>
    /// <version>1.0</version>
    public abstract class AIFPacketDataStream : DataStreamAddress
    {
        #region constants
        #endregion

        #region data members
        /// <summary> Request command code from XML</summary>
        protected ushort m_RequestCmd = 0;

        /// <summary> Reply command code from XML</summary>
        protected ushort m_ReplyCmd = 0;

        /// <summary> Write command code from XML</summary>
        protected ushort m_WriteCmd = 0;

        /// <summary> Request command code is set</summary>
        protected bool m_RequestCmdSet = false;

        /// <summary> Reply command code is set</summary>
        protected bool m_ReplyCmdSet = false;

        /// <summary> Write command code is set</summary>
        protected bool m_WriteCmdSet = false;

        /// <summary> Serial bus transport layer</summary>
        protected AIFPacketTransport m_Transport = null;

        /// <summary> Byte count for 8-bit and 16-bit packets</summary>
        protected int m_DataBytes = 0;
        #endregion

        #region constructors
        /// <summary> Initialize a daugter card and DDS serial chip data stream</summary>
        /// <param name="devIn" type="HardwareDevice">Device related to data stream.</param>
        /// <param name="abortHandle" type="EventWaitHandle">Aborts blocking i/o calls.</param>
        public AIFPacketDataStream(HwMgr.Devices.HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            // The transport is attached later; CommonTransportSetup dereferences it, so it must be
            // assigned before that call.
            this.m_Transport = null;
            this.m_DataBytes = 0;
            // Unlike the transport, which turns shadowing off, the data stream keeps a shadow copy
            // of written values.
            this.DoShadow = true;
        }
        #endregion

        #region destructors
        #endregion

        #region properties
        /// <summary> Returns complete data block size in bytes</summary>
        /// <value> Size</value>
        /// <returns> Size</returns>
        public override uint Size
        {
            // Size is always derived from element count times element size; the setter stores into
            // the base but this getter never reads it back.
            get { return (uint)(this.NumElements * this.ElementSize); }
            set { base.Size = value; }
        }

        /// <summary> Register address parameter</summary>
        [XmlProperty("register")]
        public ushort RegAddress { get; set; }

        /// <summary> Request command code from XML</summary>
        [XmlProperty("requestCmd")]
        public ushort RequestCmd
        {
            get { return this.m_RequestCmd; }
            // The Set flag records that XML supplied the code, so a configured value of zero can
            // be told apart from an absent one.
            set { this.m_RequestCmd = value; this.m_RequestCmdSet = true; }
        }

        /// <summary> Reply command code from XML</summary>
        [XmlProperty("replyCmd")]
        public ushort ReplyCmd
        {
            get { return this.m_ReplyCmd; }
            // Same rule as RequestCmd: the flag marks an explicit setting, including zero.
            set { this.m_ReplyCmd = value; this.m_ReplyCmdSet = true; }
        }

        /// <summary> Write command code from XML</summary>
        [XmlProperty("writeCmd")]
        public ushort WriteCmd
        {
            get { return this.m_WriteCmd; }
            // Same rule as RequestCmd: the flag marks an explicit setting, including zero.
            set { this.m_WriteCmd = value; this.m_WriteCmdSet = true; }
        }

        /// <summary> Register default access mode</summary>
        public override AccessType DefaultAccess
        {
            get { return AccessType.ReadWrite; }
        }
        #endregion

        #region  methods
        /// <summary> Copy XML parameters to the serial bus transport implementation instance. 
        /// </summary>
        protected void CommonTransportSetup()
        {
            // Copies the XML-configured bus parameters onto the transport; m_Transport must be
            // non-null here or this throws.
            this.m_Transport.Speed = this.Speed;
            this.m_Transport.InitialValue = this.InitialValue;
            this.m_Transport.Order = this.Order;
        }
        #endregion
    } // class AIFPacketDataStream
} // namespace
