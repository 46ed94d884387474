/*
 * Treats a device on an I2C bus as one 16-bit register. Init builds a bus master over either a
 * serial or a PCI device. Every vread and vwrite overload then runs a complete start-to-stop
 * transaction through that master. All widths go through the 16-bit read or write, which move two
 * bytes, most significant first.
 */
using System;
using System.Threading;


using HwMgr.Devices;
using HwMgr.Addresses.Serial;
using HwMgr.Addresses.Pci;


namespace HwMgr.Addresses.I2C
{
    [XmlType("AD5321")]
    [SimulationType(typeof(I2CbusVirtualAddress))]
    public class I2CbusAD5321Address : Address
    {

        #region Public Interfaces

        #region Constructors
        /// <summary>
        /// Bus frequency defaults to 400 kHz and the speed object to SerialAddress.BusBaudRate.
        /// m_SetSpeed stays 0 until the Speed setter runs, so the ILB master receives 0 as the
        /// requested speed unless speed is configured.
        /// </summary>
        public I2CbusAD5321Address(HardwareDevice hdwIn, EventWaitHandle abortHandle): base(hdwIn)
        {
            m_Dev = hdwIn;
            m_AbortEvent = abortHandle;
            m_BusFreq = 400000;     // Default bus frequency, placing the timing burden on the device being controlled.
            m_SetSpeed = 0;
            m_DevSpeed = new SerialBusSpeed();
            m_DevSpeed.Value = SerialAddress.BusBaudRate;
        }
        #endregion

        #region I2CbusAD5321Address Public Properties

        [XmlProperty("writeoffset")]
        public PciOffset WriteOffset { get{return m_WriteOffset;} set{m_WriteOffset=value;} }

        [XmlProperty("readoffset")]
        public PciOffset ReadOffset { get{return m_ReadOffset;} set{m_ReadOffset=value;} }

        [XmlProperty("writeaddress")]
        public int WriteAddress { get{return m_WriteAddress;} set{m_WriteAddress=value;} }

        [XmlProperty("readaddress")]
        public int ReadAddress { get{return m_ReadAddress;} set{m_ReadAddress=value;} }

        [XmlProperty("slaveaddress")]
        public int SlaveAddress { get{return m_SlaveAddress;} set{m_SlaveAddress=value;} }

        [XmlProperty("busfreq")]
        public int BusFreq { get { return m_BusFreq; } set { m_BusFreq = value; } }

        [XmlProperty("speed")]
        public SerialBusSpeed Speed
        {
            get { return m_DevSpeed; }
            // Assigning Speed is the only way m_SetSpeed changes, and it copies the speed's Value
            // at the time of assignment.
            set
            {
                m_DevSpeed = value;
                m_SetSpeed = m_DevSpeed.Value;
            }
        }
        #endregion

        #region I2CbusAD5321Address Public Function

        public override AccessType DefaultAccess { get { return Addresses.AccessType.WriteRead; } }

        /// <summary>
        /// Init reads the configured properties, so they must be set first. The hold time is a
        /// quarter bus period: at 400000 Hz it is 1/(4*400000) = 0.625 microseconds. The device
        /// must be a SerialDevice or a PciDevice, or no master is created before SetupI2Cbus. The
        /// PCI master receives the address Size as its register width.
        /// </summary>
        public override void Init()
        {
            base.Init();

            if (m_Dev is SerialDevice)
                m_I2Cbus = new I2CbusMasterILB(m_Dev as SerialDevice,
                    (ushort)m_WriteAddress,
                    (ushort)m_ReadAddress,
                    (1.0 / (4.0 * m_BusFreq)), false, m_SetSpeed, Speed.Value, m_AbortEvent);
            else if (m_Dev is PciDevice)
                m_I2Cbus = new I2CbusMasterPCI(m_Dev as PciDevice,
                    (int)m_WriteOffset.Value, (int)m_ReadOffset.Value,
                    (1.0 / (4.0 * m_BusFreq)),
                    true, (int)Size);
            m_I2Cbus.SetupI2Cbus();
        }

        /// <summary>
        /// Forwards every control request to the bus master, so Init must have run first.
        /// </summary>
        public override int Ctrl(int function, ref Object data)
        {
            return m_I2Cbus.Ctrl(function, ref data);
        }
        #endregion

        #region I2CbusAD5321Address Protected Functions

        /// <summary>
        /// Keeps only the low byte of the 16-bit read, so 0x1234 becomes 0x34.
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            UInt16 temp;
            this.vread(out temp);
            rtrn = (byte)temp;
        }

        /// <summary>
        /// Zero-extends the 16-bit read, so the upper bits are always 0.
        /// </summary>
        protected override void vread(out UInt32 rtrn)
        {
            UInt16 temp;
            this.vread(out temp);
            rtrn = temp;
        }

        protected override void vread(out UInt64 rtrn)
        {
            UInt16 temp;
            vread(out temp);
            rtrn = temp;
        }

        protected override void vread(out UInt16 rtrn)
        {
            UInt16 temp = 0;
            try
            {
                m_I2Cbus.SendStart();
                // The address byte joins the fixed 0x18 bits, the low two bits of SlaveAddress
                // passed through I2CbusMaster.SlaveAddress, and bit 0 set to request a read.
                m_I2Cbus.SendByte((byte)(AddressByteMask |
                              I2CbusMaster.SlaveAddress((m_SlaveAddress&SlaveAddressMask))
                              | 1));
                m_I2Cbus.ReceiveAck();
                temp = m_I2Cbus.GetByte();
                // The first byte is acknowledged so the device sends a second. The second byte
                // gets NullAck before the stop.
                m_I2Cbus.SendAck();
                // The first byte becomes the high byte, so 0x12 then 0x34 gives 0x1234.
                temp <<= 8;
                temp |= m_I2Cbus.GetByte();
                m_I2Cbus.NullAck();
                m_I2Cbus.SendStop();
            }
            catch
            {
                // Stop is sent on any failure, so the bus is released before the exception reaches
                // the caller.
                m_I2Cbus.SendStop();
                throw;
            }
            rtrn = temp;
        }


        protected override void vwrite(byte value)
        {
            // The byte is widened to 16 bits, so a high byte of 0 is sent first.
            vwrite((UInt16)value);
        }

        /// <summary>
        /// Only the low 16 bits are written, so 0x12345 sends 0x23 then 0x45. The 64-bit overload
        /// below truncates the same way.
        /// </summary>
        protected override void vwrite(UInt32 value)
        {
            this.vwrite((UInt16)value);
        }
        protected override void vwrite(UInt64 value)
        {
            this.vwrite((UInt16)value);
        }

        protected override void vwrite(UInt16 value)
        {
            try
            {
                m_I2Cbus.SendStart();
                // Same address byte as the read, but with bit 0 cleared for a write.
                m_I2Cbus.SendByte((byte)(AddressByteMask |
                              I2CbusMaster.SlaveAddress((m_SlaveAddress&SlaveAddressMask))
                              | 0));
                m_I2Cbus.ReceiveAck();
                m_I2Cbus.SendByte((byte)(value >>8));
                m_I2Cbus.ReceiveAck();
                m_I2Cbus.SendByte((byte)value);
                m_I2Cbus.ReceiveAck();
                m_I2Cbus.SendStop();
            }
            catch
            {
                m_I2Cbus.SendStop();
                throw;
            }
        }
        #endregion

        #endregion

        #region I2CbusAD532Address Private Constants
        /// <summary>
        /// Only bits 0-1 of SlaveAddress reach the bus.
        /// </summary>
        const int SlaveAddressMask = 0x03;
        const int AddressByteMask = 0x18;
        #endregion

        #region I2CbusAD532Address Private Variables
        
        private PciOffset m_WriteOffset;

        private PciOffset m_ReadOffset;

        private int m_WriteAddress;

        private int m_ReadAddress;

        private int m_SlaveAddress;

        private int m_BusFreq;

        /// <summary>
        /// Created by Init and used by every read, write and control call.
        /// </summary>
        private I2CbusMaster m_I2Cbus;
        private HardwareDevice m_Dev;
        private EventWaitHandle m_AbortEvent;
        private UInt32 m_SetSpeed;                  // Desired speed value of bus
        private SerialBusSpeed m_DevSpeed;
        #endregion
    }
}
