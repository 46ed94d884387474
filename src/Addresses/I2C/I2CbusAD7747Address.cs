/*
 * Reads and writes registers of an I2C device chosen by AddressPointer. Also provides the PCI bus
 * master that these address classes build in Init. Each vread writes the pointer, then issues a
 * repeated start with the read address and reads one, two or three bytes, most significant first.
 * Each vwrite sends the pointer followed by one or two data bytes. Init must run before any
 * access. The PCI master writes the combined SCL/SDA value to one memory offset and reads it from
 * another, spacing accesses by a hold-time delay.
 */
using System;
using System.Threading;

using Agilent.Physics.Hardware;
using Agilent.Physics.Timing;

using HwMgr.Addresses.Serial;
using HwMgr.Addresses.Pci;
using HwMgr.Devices;

namespace HwMgr.Addresses.I2C
{
    [XmlType("AD7747")]
    [SimulationType(typeof(I2CbusVirtualAddress))]
    public class I2CbusAD7747Address : Address
    {
        #region Constructors
        public I2CbusAD7747Address(HardwareDevice devIn, EventWaitHandle abortHandle) : base(devIn)
        {
            m_Device = devIn;
            m_AbortEvent = abortHandle;
            m_BusFreq = 400000;     // Default bus frequency, placing the timing burden on the device being controlled.
            m_SetSpeed = 0;
            m_DevSpeed = new SerialBusSpeed();
            m_DevSpeed.Value = SerialAddress.BusBaudRate;
        }
        #endregion
        #region I2CbusAD7417Address Public Xml Properties

        [XmlProperty("writeoffset")]
        public PciOffset WriteOffset { get{return m_WriteOffset;} set{m_WriteOffset=value;} }

        [XmlProperty("readoffset")]
        public PciOffset ReadOffset { get{return m_ReadOffset;} set{m_ReadOffset=value;} }

        [XmlProperty("writeaddress")]
        public int WriteAddress { get{return m_WriteAddress;} set{m_WriteAddress=value;} }

        [XmlProperty("readaddress")]
        public int ReadAddress { get{return m_ReadAddress;} set{m_ReadAddress=value;} }

        [XmlProperty("slaveaddress")]
        public ushort SlaveAddress { get{return m_SlaveAddress;} set{m_SlaveAddress=value;} }

        [XmlProperty("busfreq")]
        public int BusFreq { get { return m_BusFreq; } set { m_BusFreq = value; } }

        [XmlProperty("speed")]
        public SerialBusSpeed Speed
        {
            get { return m_DevSpeed; }
            set
            {
                m_DevSpeed = value;
                m_SetSpeed = m_DevSpeed.Value;
            }
        }

        /// <summary>
        /// Sent before every read and write. Nothing here changes it, so each access starts at the
        /// same register.
        /// </summary>
        [XmlProperty("addresspointer")]
        public byte AddressPointer { get { return m_AddressPointer; } set { m_AddressPointer = value; } }
        #endregion
        #region I2CbusAD7417Address Overrides

        public override AccessType DefaultAccess { get { return AccessType.ReadWrite; } }

        /// <summary>
        /// The hold time is 1/(4*BusFreq), which is 0.625 microseconds at 400000 Hz. The PCI master
        /// gets the address Size as its register width in bytes.
        /// </summary>
        public override void Init()
        {
            base.Init();
            #region hack
            if(m_Device is SerialDevice)
                m_I2Cbus = new I2CbusMasterILB(m_Device as SerialDevice,
                    (ushort)m_WriteAddress,
                    (ushort)m_ReadAddress,
                    (1.0/(4.0 * m_BusFreq)),false, m_SetSpeed, Speed.Value, m_AbortEvent);
            else if (m_Device is PciDevice)
                m_I2Cbus = new I2CbusMasterPCI(m_Device as PciDevice,
                    (int)m_WriteOffset.Value, (int)m_ReadOffset.Value,
                    (1.0 / (4.0 * m_BusFreq)),
                    true, (int)Size);
            #endregion
            m_I2Cbus.SetupI2Cbus();
        }

        /// <summary>
        /// Ignores function and data, never touches the bus, and always returns 0.
        /// </summary>
        public override int Ctrl(int function, ref Object data)
        {
            return 0;
        }

        protected override void vread(out byte rtrn)
        {
            m_I2Cbus.SendStart();
            SetUpWrite();
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(m_AddressPointer);
            m_I2Cbus.ReceiveAck();
            // A second start with no stop in between is a repeated start, so the register just
            // selected is the one read.
            m_I2Cbus.SendStart();
            SetUpRead();
            m_I2Cbus.ReceiveAck();
            rtrn = m_I2Cbus.GetByte();
            m_I2Cbus.SendStop();
            
        }

        protected override void vread(out ushort rtrn)
        {
            byte temp;
            m_I2Cbus.SendStart();
            SetUpWrite();
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(m_AddressPointer);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendStart();
            SetUpRead();
            m_I2Cbus.ReceiveAck();
            temp = m_I2Cbus.GetByte();
            // The first byte is acknowledged so the device sends a second, and stop follows the
            // last byte directly.
            m_I2Cbus.SendAck();
            rtrn = (ushort)(temp << 8);
            temp = m_I2Cbus.GetByte();
            m_I2Cbus.SendStop();
            rtrn |= (ushort)(temp & 0xFF);
        }

        protected override void vread(out uint rtrn)
        {
            byte temp;
            m_I2Cbus.SendStart();
            SetUpWrite();
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(m_AddressPointer);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendStart();
            SetUpRead();
            m_I2Cbus.ReceiveAck();
            temp = m_I2Cbus.GetByte();
            m_I2Cbus.SendAck();
            // Three bytes form a 24-bit value, so 0x12, 0x34, 0x56 gives 0x123456, and the top
            // byte of the result is always 0.
            rtrn = (uint)temp << 16;
            temp = m_I2Cbus.GetByte();
            m_I2Cbus.SendAck();
            rtrn |= ((uint)temp << 8) & 0x0000FF00;
            temp = m_I2Cbus.GetByte();
            m_I2Cbus.SendStop();
            rtrn |= (temp & 0x000000FFu);
        }

        /// <summary>
        /// Zero-extends the 24-bit read.
        /// </summary>
        protected override void vread(out ulong rtrn)
        {
            uint tempValue;
            vread(out tempValue);
            rtrn = tempValue;
        }


        protected override void vwrite(byte value)
        {
            m_I2Cbus.SendStart();
            SetUpWrite();
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(m_AddressPointer);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(value);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendStop();
        }
        protected override void vwrite(ushort value)
        {
            m_I2Cbus.SendStart();
            SetUpWrite();
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(m_AddressPointer);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte((byte)((value >> 8) & 0xFF));
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte((byte)(value & 0xFF));
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendStop();
        }

        /// <summary>
        /// Only the low 16 bits are written, so 0x12345 sends 0x23 then 0x45. The 64-bit overload
        /// below truncates the same way.
        /// </summary>
        protected override void vwrite(uint value)
        {
            vwrite((ushort)value);
        }
        protected override void vwrite(ulong value)
        {
            vwrite((ushort)value);
        }

        
        #endregion
        #region I2CbusAD7417Address Protected Functions
        /// <summary>
        /// Uses the whole SlaveAddress with no mask or fixed bits. Bit 0 is cleared for a write and
        /// set for a read.
        /// </summary>
        private void SetUpWrite()
        {
            m_I2Cbus.SendByte((byte)(I2CbusMaster.SlaveAddress(m_SlaveAddress) | 0));
        }

        private void SetUpRead()
        {
            m_I2Cbus.SendByte((byte)(I2CbusMaster.SlaveAddress(m_SlaveAddress) | 1));
        }

        #endregion

        #region I2CbusAD7417Address Private Variables

        private PciOffset m_WriteOffset;

        private PciOffset m_ReadOffset;

        private int       m_WriteAddress;

        private int       m_ReadAddress;
        private int       m_BusFreq;

        private I2CbusMaster m_I2Cbus;
        private EventWaitHandle m_AbortEvent;
        private UInt32 m_SetSpeed;                  // Desired speed value of bus
        private SerialBusSpeed m_DevSpeed;

        private ushort m_SlaveAddress;

        private byte m_AddressPointer;

        private HardwareDevice m_Device;

        #endregion
    }

    /// <summary>
    /// I2C Bus Master Class over Pci Communcation
    /// </summary>
    public class I2CbusMasterPCI : I2CbusMaster
    {
        #region Constructors
        /// <summary>
        /// addressByte sets the register width used by WriteData and readData. shadowScl decides
        /// whether GetSclSda reports the last written SCL bit instead of the one read back.
        /// </summary>
        public I2CbusMasterPCI(PciDevice devIn,
            int writeOffset,int readOffset,
            double dataHoldTime, bool shadowScl=true, int addressByte=4) 
        {
            m_PciDevice = devIn;
            m_SCLshadow = 2;
            m_WriteOffset = writeOffset;
            m_ReadOffset = readOffset;
            m_HoldTime = dataHoldTime;
            m_AdrsBytes = addressByte;
            ShadowScl = shadowScl;
            m_PciAddress = new PciDirectAddress(devIn);
            m_PciAddress.Access = AccessType.ReadWrite;
        }

        #endregion
        #region I2CbusMasterPCI Overrides

        public override int Ctrl(int function, ref Object data)
        {
            // Returns the lower of the two offsets, so write 0x10 and read 0x14 give 0x10. Every
            // other code goes to the PCI direct address.
            if ((int)BaseCtrl.I2C_CLASS_ADDR_SIZE == function)
            {
                if (m_WriteOffset < m_ReadOffset) return m_WriteOffset;
                else return m_ReadOffset;
            }
            else
                return m_PciAddress.Ctrl(function, ref data);
        }
        /// <summary>
        /// Busy-waits until the previous hold time runs out, writes the lines, then restarts the
        /// delay, so writes are at least the hold time apart. Only the SCL bit of the value is kept
        /// as the shadow.
        /// </summary>
        public override void SetSclSda(ushort sclSda)
        {
            do
            {
            } while (!m_Delay.DelayDone());

            WriteData(sclSda);
            m_Delay.SetDelay(m_HoldTime);
            m_SCLshadow = (ushort)(sclSda & SCL);
        }

        public override ushort GetSclSda()
        {
            do
            {
            } while (!m_Delay.DelayDone());

            // With shadowing, the SCL bit read back is replaced by the last value written.
            if (ShadowScl)
                return (ushort)(((ushort)(readData() & ~SCL)) | m_SCLshadow);
            else
                return readData();
        }

        /// <summary>
        /// Lengthens the running delay, so the next SetSclSda or GetSclSda waits longer.
        /// </summary>
        protected override void EmbedDelay(double seconds)
        {
            m_Delay.ExtendDelay(seconds);
        }
        #endregion
        #region I2CbusMasterPCI Private  Functions

        /// <summary>
        /// m_AdrsBytes picks the PCI write call, and any width other than 1, 2, 4 or 8 throws.
        /// </summary>
        private void WriteData(ushort val)
        {
            switch (m_AdrsBytes)
            {
                case 1:
                    m_PciDevice.MemWriteByte((byte)val, m_WriteOffset);
                    break;
                case 2:
                    m_PciDevice.MemWriteShort(val, m_WriteOffset);
                    break;
                case 4:
                    m_PciDevice.MemWriteInt(val, m_WriteOffset);
                    break;
                case 8:
                    m_PciDevice.MemWriteLong(val, m_WriteOffset);
                    break;
                default:
                    throw new Exception("II2CbusMasterPCI::writeData");
            }
        }

        /// <summary>
        /// Reads wider than 16 bits are truncated to their low 16 bits.
        /// </summary>
        private ushort readData()
        {
            ushort value=0;
            switch (m_AdrsBytes)
            {
                case 1:
                    value = m_PciDevice.MemReadByte(m_ReadOffset);
                    break;
                case 2:
                    value = (ushort)m_PciDevice.MemReadShort(m_ReadOffset);
                    break;
                case 4:
                    value = (ushort)m_PciDevice.MemReadInt(m_ReadOffset);
                    break;
                case 8:
                    value = (ushort)m_PciDevice.MemReadLong(m_ReadOffset);
                    break;
                default:
                    throw new Exception("II2CbusMasterPCI::readData");
            }

            return value;
        }
        #endregion
        #region I2CbusMasterPCI Private Variables

        private readonly int m_WriteOffset;
        private readonly int m_ReadOffset;
        private PciDevice m_PciDevice;
        private ushort m_SCLshadow;
        private DelayTimer m_Delay = new DelayTimer();
        private readonly int m_AdrsBytes;
        private readonly double m_HoldTime;
        private readonly bool ShadowScl;
        private PciDirectAddress m_PciAddress;
        #endregion
    }
}
