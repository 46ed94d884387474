/*
 * Defines the base for packet-based serial addresses: endpoint identifiers and their string names,
 * command-byte constants, the configured request, reply and write commands, and one shared
 * transport. readValue and writeValue pick the transport call width from m_DataBytes and convert
 * through SafeIntegerTypeConverter. Derived classes create m_Transport and then call
 * CommonTransportSetup to copy speed, initial value and order into it. The transport must exist
 * before any read or write, or those calls throw.
 */
using System;
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial.Aif255
{
    public abstract class AIFPacket : SerialAddress
    {
        /// <summary>
        /// The numeric endpoint IDs used in m_DeviceEndpoint; ParseEndpoint and DeviceID map
        /// between these values and the string constants below.
        /// </summary>
        public enum PacketNetworkEndpoint
        {
            NoControlIDValue = 0x00,
            PSoCDControlIDValue = 0x02,
            PSoCAControlIDValue = 0x03,
            V6ControlIDValue = 0x06,
            PSoCMDControlIDValue = 0x09,
            PSoCMAControlIDValue = 0x08
        }

        //constants
        public const string PSoCAstr = "PSoCA";
        public const string PSoCDstr = "PSoCD";
        public const string PSoCMAstr = "PSoCMA";
        public const string PSoCMDstr = "PSoCMD";
        public const string V6str = "V6";

        //IFPacket Cmd or Ctrl byte values 
        public const byte PingRequest = 0x01;   //padded with 0x00
        public const byte LoopbackRequest = 0x03;  //padded with 0x00
        public const byte RouterStatusRequest = 0x05;  //padded with 0x00
        public const byte PSoCommandDataSize = 0x01;
        public const byte V6CommandDataSize = 4;
        public const byte LoopbackDataMaxSize = 8;

        /// <summary>
        /// m_DeviceEndpoint stores a PacketNetworkEndpoint value as a UInt16 and decides whether
        /// Size reports 4 or 1.
        /// </summary>
        protected UInt16 m_DeviceEndpoint;
        protected UInt16 m_RequestCmd;
        protected UInt16 m_ReplyCmd;
        protected UInt16 m_WriteCmd;
        /// <summary>
        /// The Set flags become true only through the property setters, which lets a command left
        /// unset be told apart from one explicitly set to 0.
        /// </summary>
        protected bool m_RequestCmdSet = false;
        protected bool m_ReplyCmdSet = false;
        protected bool m_WriteCmdSet = false;
        /// <summary>
        /// The transport is null until a derived class creates it; readValue and writeValue throw
        /// while it is null.
        /// </summary>
        protected AIFPacketTransport m_Transport;
        /// <summary>
        /// The transport call width in bytes: 0, 1, 2, 4 or 8. Any other value makes readValue and
        /// writeValue throw.
        /// </summary>
        protected int m_DataBytes;

        public AIFPacket(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            m_Transport = null;
            m_DataBytes = 0;
        }

        public override uint Size
        {
            get
            {
                // Request has no data size. Only response has data size.

                // if Request = Loopback...
                if (m_RequestCmd == LoopbackRequest) // we don't have a register value so use OpCode for Check
                {
                    return LoopbackDataMaxSize; // We read/write NULL terminated SZ. We cannot read/write continuously. 
                }

                // if destination is V6
                if (m_DeviceEndpoint == (UInt16)PacketNetworkEndpoint.V6ControlIDValue)
                {
                    return V6CommandDataSize; // 4 byte for the V6 
                }

                // 1 byte for all other
                return 1;
            }
            // The size is derived only from the command and endpoint, so assigned values are
            // discarded.
            set { }
        }

        [XmlProperty("register")]
        public UInt16 RegAddress { get; set; }

        [XmlProperty("requestCmd")]
        public UInt16 RequestCmd
        {
            get { return this.m_RequestCmd; }
            set
            {
                this.m_RequestCmd = value;
                this.m_RequestCmdSet = true;
            }
        }

        [XmlProperty("replyCmd")]
        public UInt16 ReplyCmd
        {
            get { return this.m_ReplyCmd; }
            set
            {
                this.m_ReplyCmd = value;
                this.m_ReplyCmdSet = true;
            }
        }

        [XmlProperty("writeCmd")]
        public UInt16 WriteCmd
        {
            get { return this.m_WriteCmd; }
            set
            {
                this.m_WriteCmd = value;
                this.m_WriteCmdSet = true;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive; null or an unrecognized name returns
        /// NoControlIDValue (0).
        /// </summary>
        public static UInt16 ParseEndpoint(string idStr)
        {
            UInt16 endpoint = (UInt16)PacketNetworkEndpoint.NoControlIDValue;
            if (idStr == V6str) endpoint = (UInt16)PacketNetworkEndpoint.V6ControlIDValue;
            else if (idStr == PSoCAstr) endpoint = (UInt16)PacketNetworkEndpoint.PSoCAControlIDValue;
            else if (idStr == PSoCDstr) endpoint = (UInt16)PacketNetworkEndpoint.PSoCDControlIDValue;
            else if (idStr == PSoCMAstr) endpoint = (UInt16)PacketNetworkEndpoint.PSoCMAControlIDValue;
            else if (idStr == PSoCMDstr) endpoint = (UInt16)PacketNetworkEndpoint.PSoCMDControlIDValue;
            return endpoint;
        }

        /// <summary>
        /// Convert a endpoint identifier to a string name
        /// </summary>
        /// <param name="endpoint">device endpoint identifier</param>
        /// <returns>name of the device endpoint</returns>
        public static string DeviceID(UInt16 endpoint)
        {
            // This is the inverse of ParseEndpoint, so "V6" maps to 6 and back. NoControlIDValue
            // and any value outside the enum reach the default case and throw.
            switch ((PacketNetworkEndpoint)endpoint)
            {
                case PacketNetworkEndpoint.PSoCDControlIDValue:
                    return PSoCDstr;
                case PacketNetworkEndpoint.PSoCAControlIDValue:
                    return PSoCAstr;
                case PacketNetworkEndpoint.V6ControlIDValue:
                    return V6str;
                case PacketNetworkEndpoint.PSoCMDControlIDValue:
                    return PSoCMDstr;
                case PacketNetworkEndpoint.PSoCMAControlIDValue:
                    return PSoCMAstr;
                default:
                    throw new Exception("AIF255ParseState::DeviceID");
            } // end switch
        } // end DeviceID

        internal void readValue<SizeType>(out SizeType value)
        {
            // The output starts at default, so for a zero-width read the caller receives 0.
            value = default(SizeType);
            // Check for address only address types
            if (AccessType.WriteOnly != this.Access && m_Transport != null)
            {
                switch (this.m_DataBytes)
                {
                    case 0:
                        // A zero-width read issues the transfer with an empty array and leaves
                        // value at its default.
                        m_Transport.read(0, new byte[] { }, false);
                        break;
                    case 1:
                        byte tmpByte;
                        m_Transport.read(out tmpByte, false);
                        // Each width reads the matching integer type and converts it to SizeType;
                        // for example, width 2 reads a ushort.
                        value = SafeIntegerTypeConverter.ConvertTo<SizeType>(tmpByte);
                        break;
                    case 2:
                        ushort tmpShort;
                        m_Transport.read(out tmpShort, false);
                        value = SafeIntegerTypeConverter.ConvertTo<SizeType>(tmpShort);
                        break;

                    case 4:
                        uint tmpInt;
                        m_Transport.read(out tmpInt, false);
                        value = SafeIntegerTypeConverter.ConvertTo<SizeType>(tmpInt);
                        break;

                    case 8:
                        ulong tmpLong;
                        m_Transport.read(out tmpLong, false);
                        value = SafeIntegerTypeConverter.ConvertTo<SizeType>(tmpLong);
                        break;
                    default:
                        throw new Exception("AIFPacket::readValue. Invalid data type");
                }
            }
            else
            {
                throw new Exception("AIFPacket::readValue. Object not initialized to read");
            }
        }

        internal void writeValue<SizeType>(SizeType value)
        {
            // Writes are refused when Access is ReadOnly or no transport exists.
            if (this.Access != AccessType.ReadOnly && m_Transport != null)
            {
                switch (this.m_DataBytes)
                {
                    case 0:
                        // With a width of 0, the value is still converted to one byte and passed
                        // in a one-element array, with a first argument of 0.
                        m_Transport.write(0, new byte[] { SafeIntegerTypeConverter.ConvertTo<byte>(value) });
                        break;
                    case 1:
                        m_Transport.write(SafeIntegerTypeConverter.ConvertTo<byte>(value));
                        break;

                    case 2:
                        m_Transport.write(SafeIntegerTypeConverter.ConvertTo<ushort>(value));
                        break;

                    case 4:
                        m_Transport.write(SafeIntegerTypeConverter.ConvertTo<uint>(value));
                        break;

                    case 8:
                        m_Transport.write(SafeIntegerTypeConverter.ConvertTo<ulong>(value));
                        break;

                    default:
                        throw new Exception("AIFPacket::writeValue. Invalid data type");
                }
            }
            else
            {
                throw new Exception("AIFPacket::writeValue. Object not initialized to write");
            }
        }

        protected void CommonTransportSetup()
        {
            // Speed, InitialValue and Order are copied once, so later changes to them do not reach
            // the transport until this runs again. m_Transport must be non-null here.
            m_Transport.Speed = this.Speed;
            m_Transport.InitialValue = this.InitialValue;
            m_Transport.Order = this.Order;
        }
    }
}
