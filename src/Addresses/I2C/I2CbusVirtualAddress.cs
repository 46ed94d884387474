using System;
using System.Threading;

using HwMgr.Devices;
using HwMgr.IoControlCodes;

namespace HwMgr.Addresses.I2C
{
    /// <summary>
    /// Simulated I2C chip register (AD5321, AD7417, AD7747): the value lives in RAM as for
    /// RamAddress, and the AD7417 control codes are answered without a bus.
    /// </summary>
    public class I2CbusVirtualAddress : RamAddress
    {
        public I2CbusVirtualAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn)
        {
        }

        /// <summary>
        /// The temperature read gives the low 16 bits held in RAM, the raw register that a 2-byte
        /// AD7417 latch reads. The set codes unbox data as the real address does (a byte for the
        /// configuration registers, a ushort for the set points) and return it. No analog input is
        /// simulated, so the ADC reads 0. Other codes go to RamAddress (0 gives the offset).
        /// </summary>
        public override int Ctrl(int function, ref Object data)
        {
            switch (function)
            {
                case Ad7417Control.TempValueCtrl:
                    return ReadRegisterWord();
                case Ad7417Control.ConfigCtrl:
                case Ad7417Control.Config2Ctrl:
                    return (byte)data;
                case Ad7417Control.ThystSetpointCtrl:
                case Ad7417Control.TotiSetpointCtrl:
                    return (ushort)data;
                case Ad7417Control.ADCvalueCtrl:
                    return 0;
                case Ad7417Control.PowerUpInit:
                    // The real address only marks the chip for setup again and returns 0.
                    return 0;
                default:
                    return base.Ctrl(function, ref data);
            }
        }

        /// <summary>
        /// A one-byte address holds only the low byte of the register.
        /// </summary>
        private int ReadRegisterWord()
        {
            if (Size < 2)
            {
                byte value;
                vread(out value);
                return value;
            }
            ushort word;
            vread(out word);
            return word;
        }
    }
}
