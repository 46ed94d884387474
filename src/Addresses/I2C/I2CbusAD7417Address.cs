/*
 * Reads a temperature sensor over I2C as a read-only address and exposes its registers through
 * control codes. Init builds a serial or PCI bus master. The first access runs PowerUpInit, which
 * programs configuration, conversion rate and both setpoints, and m_InitializationOK records this
 * so later accesses skip it. Any bus failure clears that flag, so the next access reprograms the
 * chip. The 16-bit read retries while the chip returns BadRead, and the wider reads turn that word
 * into a scaled float or double bit pattern. vwrite does nothing.
 */
using System;
using System.Linq;
using System.Threading;

using Agilent.Physics.Hardware;

using HwMgr.Devices;
using HwMgr.Addresses.Serial;
using HwMgr.Addresses.Pci;
using HwMgr.IoControlCodes;

namespace HwMgr.Addresses.I2C
{
    [XmlType("AD7417")]
    [SimulationType(typeof(I2CbusVirtualAddress))]
    public class I2CbusAD7417Address : Address
    {
        #region Constructors
        /// <summary>
        /// Access is forced to ReadOnly here as well as reported by DefaultAccess. Initialization
        /// starts as not done, so the first bus access programs the chip.
        /// </summary>
        public I2CbusAD7417Address(HardwareDevice hdwIn, EventWaitHandle abortHandle)
            : base(hdwIn)
        {
            m_Device = hdwIn;
            m_AbortEvent = abortHandle;
            Access = AccessType.ReadOnly;
            m_BusFreq = 400000;     // Default bus frequency, placing the timing burden on the device being controlled.
            m_SetSpeed = 0;
            m_DevSpeed = new SerialBusSpeed();
            m_DevSpeed.Value = SerialAddress.BusBaudRate;
            m_InitializationOK = false;
            m_Stall = new double[] { 0, 0.010, 0.050, 0.100, 0.150};
        }
        #endregion
        #region I2CbusAD7417Address :: Address

        public override AccessType DefaultAccess
        {
            get { return AccessType.ReadOnly; }
        }
        #endregion

        #region I2CbusAD7417 Public Properties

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
        public int BusFreq { get { return m_BusFreq; } set{ m_BusFreq = value; } }

        [XmlProperty("speed")]
        public SerialBusSpeed Speed
        {
            get { return m_DevSpeed; }
            // Assigning Speed is the only way m_SetSpeed leaves its constructor value of 0.
            set
            {
                m_DevSpeed = value;
                m_SetSpeed = m_DevSpeed.Value;
            }
        }
        #endregion

        #region I2CbusAD7417 Public Function

        /// <summary>
        /// The hold time is 1/(4*BusFreq), which is 0.625 microseconds at the default 400000 Hz. A
        /// device that is neither a SerialDevice nor a PciDevice leaves m_I2Cbus unset before
        /// SetupI2Cbus.
        /// </summary>
        public override void Init()
        {
            base.Init();

            if(m_Device is SerialDevice)
                m_I2Cbus = new I2CbusMasterILB(m_Device as SerialDevice,
                    (ushort)m_WriteAddress,
                    (ushort)m_ReadAddress,
                    (1.0/(4.0 * m_BusFreq)),false,m_SetSpeed, Speed.Value, m_AbortEvent);
            else if (m_Device is PciDevice)
                m_I2Cbus = new I2CbusMasterPCI(m_Device as PciDevice,
                    (int)m_WriteOffset.Value, (int)m_ReadOffset.Value,
                    (1.0 / (4.0 * m_BusFreq)),
                    true, (int)Size);
            m_I2Cbus.SetupI2Cbus();
        }

        /// <summary>
        /// Each register code opens a write transaction with SetUpTransaction, and a helper
        /// finishes it with the register pointer and data. data must unbox to byte for the char
        /// registers and to ushort for the setpoints; otherwise the cast throws and the catch below
        /// runs. An unrecognized code is returned unchanged as the result.
        /// </summary>
        public override int Ctrl(int function, ref Object data)
        {
            int ret = function;
            try
            {
                switch (function)
                {
                    // Only the size query is passed through; no other code reaches the bus
                    // master's Ctrl.
                    case (int)BaseCtrl.I2C_CLASS_ADDR_SIZE:
                        ret = m_I2Cbus.Ctrl(function, ref data);
                        break;
                    case Ad7417Control.TempValueCtrl:
                        SetUpTransaction();
                        ret = (int)ReadShortValue(TempValueReg);
                        break;
                    case Ad7417Control.ConfigCtrl:
                        SetUpTransaction();
                        // SetCharReg returns the byte it sent, not a read-back of the register.
                        ret = (int)SetCharReg(ConfigReg, (byte)data);
                        break;
                    case Ad7417Control.ThystSetpointCtrl:
                        SetUpTransaction();
                        ret = (int)SetShortReg(ThystSetpointReg, (ushort)data);
                        break;
                    case Ad7417Control.TotiSetpointCtrl:
                        SetUpTransaction();
                        ret = (int)SetShortReg(TotiSetpointReg, (ushort)data);
                        break;
                    case Ad7417Control.ADCvalueCtrl:
                        SetUpTransaction();
                        ret = (int)ReadShortValue(ADCvalueReg);
                        break;
                    case Ad7417Control.Config2Ctrl:
                        SetUpTransaction();
                        ret = (int)SetCharReg(Config2Reg, (byte)data);
                        break;
                    // Only clears the flag; the chip is reprogrammed by the next bus access.
                    case Ad7417Control.PowerUpInit:
                        m_InitializationOK = false;
                        ret = 0;
                        break;
                }
            }
            catch (Exception)
            {
                // Stop releases the bus even in the middle of a transaction. Clearing the flag
                // makes the next access run PowerUpInit again.
                m_I2Cbus.SendStop();
                m_InitializationOK = false;
                throw;
            }
            return ret;
        }

        protected override void vread(out byte rtrn)
        {
            // Always returns 0 without touching the bus.
            rtrn = 0;
        }

        protected override void vread(out uint rtrn)
        {
            // masks off the lower 'don't care' bits so it can return as a 4 byte value.
            FloatAndUInt32Overlay floatOverLay = new FloatAndUInt32Overlay();
            UInt16 voltTemp;
            vread(out voltTemp);
            // The cast to short keeps the sign through the arithmetic shift, which drops the six
            // low bits, and the result is then divided by 4. Raw 0x1900 is 6400; shifting by 6
            // gives 100, and dividing by 4 gives 25.0. Raw 0xFFC0 is -64, which gives -1 and then
            // -0.25.
            floatOverLay.FloatField = (((short)voltTemp >> TempBitShift) / 4.0F);
            // The float is stored in FloatField and UInt32Field is returned, so the 32-bit result
            // carries the float rather than an integer count.
            rtrn = floatOverLay.UInt32Field;
        }

        protected override void vread(out ulong rtrn)
        {
            FloatAndUInt32Overlay floatOverLay = new FloatAndUInt32Overlay();
            DoubleUIntOverlay doubleUIntOverlay = new DoubleUIntOverlay();
            uint tempValue;
            vread(out tempValue);
            floatOverLay.UInt32Field  = tempValue;
            // Widens the float from the 32-bit read to double and returns it through UInt64Field.
            doubleUIntOverlay.DoubleField = floatOverLay.FloatField;
            rtrn = doubleUIntOverlay.UInt64Field;
        }

        protected override void vread(out ushort rtrn)
        {
            // rValue starts at BadRead, so if every attempt reads BadRead, that value is returned.
            ushort rValue = BadRead;
            double pause = 0.0;
            const double pauseIncrement = 1.0, maxPause = 10.0;
            try 
            {
                pause = 0.0;
                // pause takes the values 0, 1, ..., 10, so at most eleven full sequences run.
                while (pause <= maxPause)
                {
                    // Runs again after a failed attempt or a BadRead result, since both clear the
                    // flag.
                    if (!m_InitializationOK)
                    {
                        PowerUpInit();
                    }
                    #region Load conversion rate register.
                    // Conversion rate and configuration are rewritten on every attempt, not only
                    // at power-up.
                    m_I2Cbus.SendStart();
                    SetUpWrite();
                    m_I2Cbus.ReceiveAck();
                    m_I2Cbus.SendByte(Config2Reg);
                    m_I2Cbus.ReceiveAck();
                    m_I2Cbus.SendByte(ContinuousConvert);      // Continuous conversion.
                    m_I2Cbus.ReceiveAck();
                    m_I2Cbus.SendStop();
                    #endregion
                    #region Load configuration register.
                    m_I2Cbus.SendStart();
                    SetUpWrite();
                    m_I2Cbus.ReceiveAck();
                    m_I2Cbus.SendByte(ConfigReg);
                    m_I2Cbus.ReceiveAck();
                    m_I2Cbus.SendByte(ConfigTempSense);
                    m_I2Cbus.ReceiveAck();
                    m_I2Cbus.SendStop();
                    #endregion
                    #region Pause for 1st conversion - Can be as long as 125ms!
                    m_I2Cbus.Pause(0.001);
                    #endregion
                    #region Make the read request.
                    m_I2Cbus.SendStart();
                    SetUpWrite();
                    m_I2Cbus.ReceiveAck();
                    // Grows with each retry, lengthening the gap between the address byte and the
                    // register pointer.
                    m_I2Cbus.Pause(pause);
                    m_I2Cbus.SendByte(TempValueReg);
                    m_I2Cbus.ReceiveAck();
                    m_I2Cbus.SendStop();
                    #endregion
                    #region Read 2 chars from the temperature value register.
                    // A new start with the read address reads the register the pointer just
                    // selected.
                    m_I2Cbus.SendStart();
                    SetUpRead();
                    m_I2Cbus.ReceiveAck();
                    // The high byte comes first. It is acknowledged so a second byte follows, and
                    // the second gets NullAck before the stop.
                    rValue = m_I2Cbus.GetByte();
                    m_I2Cbus.SendAck();
                    rValue <<= 8;
                    rValue |= m_I2Cbus.GetByte();
                    m_I2Cbus.NullAck();
                    m_I2Cbus.SendStop();
                    #endregion
                    // Any value other than BadRead ends the loop. BadRead clears the flag so the
                    // next attempt reprograms the chip first.
                    if (BadRead != rValue)
                        break;
                    m_InitializationOK = false;
                    pause += pauseIncrement;
                }
            }
            catch
            {
                m_I2Cbus.SendStop();
                m_InitializationOK = false;
                throw;
            }
            rtrn = rValue;
        }

        /// <summary>
        /// Writes are ignored at every width; register writes go through Ctrl instead.
        /// </summary>
        protected override void vwrite(byte value)
        {
            return;
        }

        protected override void vwrite(uint value)
        {
           return;
        }

        protected override void vwrite(ulong value)
        {
            return;
        }
        protected override void vwrite(ushort value)
        {
            return;
        }
        #endregion

        #region I2CbusAD7417 Private Member Functions
        /// <summary>
        /// This sends configuration before conversion rate, the reverse of the order used in vread.
        /// The flag is set only after all four transactions complete, so an exception part way
        /// through leaves it false.
        /// </summary>
        private void PowerUpInit()
        {
            #region Load configuration register.
            // Note that this ensures that the temp sense register is selected when the chip
            // powers up.  This means that reading TempValueReg will return the right result
            // even if the conversion rate register has been changed to ADC.
            m_I2Cbus.SendStart();
            SetUpWrite();
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(ConfigReg);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(ConfigTempSense);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendStop();
            #endregion
            #region Load conversion rate register.
            m_I2Cbus.SendStart();
            SetUpWrite();
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(Config2Reg);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(ContinuousConvert);      // Continuous conversion.
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendStop();
            #endregion
            #region Load threshold hysterisis value - Note this is temperature in EETemperature (0.03125 C per code).
            m_I2Cbus.SendStart();
            SetUpWrite();
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(ThystSetpointReg);
            m_I2Cbus.ReceiveAck();
            // 0x4B then 0 is the same value as THYSTDefault (0x4B << 8).
            m_I2Cbus.SendByte(0x4B);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(0);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendStop();
            #endregion
            #region Load over temperature shutdown value - Note this is temperature in EETemperature (0.03125 C per code).
            m_I2Cbus.SendStart();
            SetUpWrite();
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(TotiSetpointReg);
            m_I2Cbus.ReceiveAck();
            // 0x55 then 0 is the same value as TOTIDefault (0x55 << 8).
            m_I2Cbus.SendByte(0x55);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte(0);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendStop();
            #endregion
            m_InitializationOK = true;
        }

        /// <summary>
        /// The address byte joins the fixed 0x50 bits, the low three bits of SlaveAddress passed
        /// through I2CbusMaster.SlaveAddress, and bit 0 cleared for a write.
        /// </summary>
        private void SetUpWrite()
        {
            m_I2Cbus.SendByte((byte)(AddressByteMask |
                I2CbusMaster.SlaveAddress((m_SlaveAddress&SlaveAddressMask))
                | 0));
        }

        /// <summary>
        /// Same address byte as SetUpWrite, but with bit 0 set for a read.
        /// </summary>
        private void SetUpRead()
        {
            m_I2Cbus.SendByte((byte)(AddressByteMask |
                I2CbusMaster.SlaveAddress((m_SlaveAddress&SlaveAddressMask))
                | 1));
        }

        /// <summary>
        /// Leaves the bus in the middle of a transaction: start is sent and the write address
        /// acknowledged, with no stop. The caller must send the register pointer next, as
        /// ReadShortValue, SetCharReg and SetShortReg do.
        /// </summary>
        private void SetUpTransaction()
        {
            if (!m_InitializationOK)
            {
                PowerUpInit();
            }

            #region write to configure box
            m_I2Cbus.SendStart();
            SetUpWrite();
            m_I2Cbus.ReceiveAck();
            #endregion
        }

        /// <summary>
        /// Expects SetUpTransaction to have run. It sends the pointer and a stop, then reads two
        /// bytes in a new transaction, high byte first, so 0x19 then 0x00 gives 0x1900.
        /// </summary>
        private uint ReadShortValue(byte reg)
        {
            #region Make the request.
            m_I2Cbus.SendByte(reg);
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendStop();
            #endregion
            #region Read 2 chars from value register.
            m_I2Cbus.SendStart();
            SetUpRead();
            m_I2Cbus.ReceiveAck();
            byte temp = m_I2Cbus.GetByte();
            m_I2Cbus.SendAck();
            ushort returnValue = (ushort)(temp << 8);
            returnValue |= m_I2Cbus.GetByte();
            m_I2Cbus.NullAck();
            m_I2Cbus.SendStop();
            #endregion
            return returnValue;
        }

        /// <summary>
        /// Expects SetUpTransaction to have run, and returns the byte it sent.
        /// </summary>
        private uint SetCharReg(byte reg, byte data)
        {
            #region request to write
            m_I2Cbus.SendByte(reg);
            m_I2Cbus.ReceiveAck();
            #endregion
            #region I2CbusAD7417Address::SetCharReg Setting the DAC
            m_I2Cbus.SendByte(data);
            #endregion
            #region end
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendStop();
            #endregion
            return data;
        }

        /// <summary>
        /// Sends the value high byte first, so 0x4B00 goes out as 0x4B then 0x00, and returns it
        /// unchanged.
        /// </summary>
        private uint SetShortReg(byte reg, UInt16 data)
        {
            #region request to write
            m_I2Cbus.SendByte(reg);
            m_I2Cbus.ReceiveAck();
            #endregion
            #region set the DAC
            m_I2Cbus.SendByte((byte)((data >> 8) & 0xFF));
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendByte((byte)(data & 0xFF));
            #endregion
            #region end
            m_I2Cbus.ReceiveAck();
            m_I2Cbus.SendStop();
            #endregion
            return data;
        }
        #endregion

        #region I2CbusAD7417 Private Constants
        /// <summary>
        /// vread treats a 16-bit result equal to this as failed and retries.
        /// </summary>
        const int BadRead = 0x7FC0;
        const int StallSize = 5;

        const int ContinuousConvert = 0, ConfigTempSense = 0;
        const int Config1Default = 0, Config2Default = 0;
        const int TempValueReg = 0;         // Short read, value of temperature
        const int ConfigReg = 1;            // Char read and write, ADC/temperature sense.
        const int ThystSetpointReg = 2;     // Short read and write, temperature value below which nTOTI return to 1.  Note temp display in deg C (60 = 15C)
        const int TotiSetpointReg = 3;      // Short read and write, temperature value above which nTOTI goes to 0.  Note temp display in deg C (60 = 15C)
        const int ADCvalueReg = 4;          // Short read, value of ADC.
        const int Config2Reg = 5;           // Char read and write, sets conversion speed, not used.

        const int THYSTDefault = (0x4B << 8), TOTIDefault = (0x55 << 8);    // Default, mid-point.

        /// <summary>
        /// Only bits 0-2 of SlaveAddress reach the bus.
        /// </summary>
        const int AddressByteMask = 0x50, SlaveAddressMask = 7;
        /// <summary>
        /// TempBitShift drops the six low bits of the raw word before vread(out uint) divides by 4.
        /// </summary>
        const int BinaryToTempDivisor = 4, TempBitShift = 6;
        #endregion
        #region I2CbusAD7417 Private Member Variables
        private readonly double[] m_Stall;

        private PciOffset m_WriteOffset;

        private PciOffset m_ReadOffset;

        private int       m_WriteAddress;

        private int       m_ReadAddress;

        private int       m_SlaveAddress;

        private int       m_BusFreq;

        private I2CbusMaster m_I2Cbus;
        /// <summary>
        /// Set by PowerUpInit, and cleared by bus failures, BadRead results and the PowerUpInit
        /// control code.
        /// </summary>
        private bool m_InitializationOK;
        private HardwareDevice m_Device;
        private EventWaitHandle m_AbortEvent;
        private UInt32 m_SetSpeed;                  // Desired speed value of bus
        private SerialBusSpeed m_DevSpeed;
        #endregion
    }
}
