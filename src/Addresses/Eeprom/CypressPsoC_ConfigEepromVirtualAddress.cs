using System;
using HwMgr.Addresses.Serial;
using HwMgr.IoControlCodes;
using HwMgr.Devices;

namespace HwMgr.Addresses.Eeprom
{
    /// <summary>
    /// This class provides a limited simulation implementation of the CY82700 configuration EEPROM on SBUS.
    /// This should be coordinated with the address map simulations for the Virtual Science Board and
    /// PicoBlaze DSL processor to provide sufficient simulation fidelity to verify the communications
    /// paths in-circuit.
    /// </summary>
    public class CypressPSoC_ConfigEepromVirtualAddress : XilinxConfigEepromVirtualAddress
    {
        /// <summary>
        /// This holds the byte size the hardware class would build, for checking without hardware.
        /// </summary>
        private int m_BufferByteCount;

        /// <summary>
        /// The base class provides the main constructor utility.
        /// </summary>
        /// <param name="devIn"></param>
        public CypressPSoC_ConfigEepromVirtualAddress(HardwareDevice devIn, System.Threading.EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
            m_BufferByteCount = 0;
        }

         #region Implementation of interface methods

        /// <summary>
        /// Extendable controls for addresses.
        /// Unfortunately we must supply a data object of type object. 
        ///     That means the argument must be a reference - this is why we need to take int's indirectly via a box.
        ///     That also means we need complex logic to unpack the data based on the function.
        /// </summary>
        /// <param name="function">An enumerated operation type. It has value and parameter importance.</param>
        /// <param name="data">
        /// An object that contains sufficient data to run the requested function.
        /// It is a value in, value out, or in/out.
        /// </param>
        /// <returns>
        /// A value, typically representing count or time or simply success/failure.
        /// This value is to represent successful completion with the number of operations
        /// that executed, numbers of ready/done/full flags, number of bytes available, etc.
        /// </returns>
        public override int Ctrl(int function, ref object data)
        {
            switch (function)
            {
                case DeviceProgramControl.TimeToClocks:
                    {
                        return (int)SerialAddress.SBusDelayCount((double)data, DevSpeed);
                    }

                case DeviceProgramControl.TransmitTmsData:
                    {
                        var buffer = (byte[])data;
                        // The simulation sends nothing and returns the TMS byte count from the
                        // first array byte.
                        return (buffer[0]);
                    }

                case DeviceProgramControl.CalculateTmsBytes:
                    {
                        // The size calculators are shared with the hardware class so that both
                        // report the same sizes.
                        return CypressPSoC_ConfigEepromAddress.calculateTmsBytes((int)data);
                    }

                case DeviceProgramControl.CalculateTdiBytes:
                    {
                        return CypressPSoC_ConfigEepromAddress.calculateTdiBytes((int)data);
                    }

                case DeviceProgramControl.CalculateIoBytes:
                    {
                        return CypressPSoC_ConfigEepromAddress.calculateIoBytes((int)data);
                    }

                case DeviceProgramControl.AllocateIoBuffer:
                    {
                        int byteCount = (int)data;
                        // This starts from header plus two packs, the same fixed part
                        // SetupIoBuffer counts; the requested count is only echoed.
                        m_BufferByteCount = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SpieDataHeader)) + (2 * WordPack.Size);
                        return byteCount;
                    }

                case DeviceProgramControl.BufferTmsData:
                    {
                        var buffer = (byte[])data;
                        int byteCount = buffer[0];

                        // The size grows by the calculated amount, with no limit check, unlike the
                        // hardware class, which drops what does not fit.
                        m_BufferByteCount += CypressPSoC_ConfigEepromAddress.calculateTmsBytes(byteCount);
                        return (byteCount);
                    }

                case DeviceProgramControl.BufferTdiData:
                    {
                        var buffer = (byte[])data;
                        int byteCount = BitConverter.ToInt32(buffer, 0);

                        m_BufferByteCount += CypressPSoC_ConfigEepromAddress.calculateTdiBytes(byteCount);
                        // This returns the stored byte count, not the bit count the hardware path
                        // returns.
                        return (BitConverter.ToInt32(buffer, 0));
                    }

                case DeviceProgramControl.BufferWriteData:
                    {
                        var buffer = (byte[])data;
                        int byteCount = BitConverter.ToInt32(buffer, 0);

                        m_BufferByteCount += CypressPSoC_ConfigEepromAddress.calculateIoBytes(byteCount);
                        return (BitConverter.ToInt32(buffer, 0));
                    }

                case DeviceProgramControl.WriteBuffer:
                    {
                        // The accumulated size is returned without anything being sent.
                        return m_BufferByteCount;
                    }

                case DeviceProgramControl.FreeBuffer:
                    {
                        // This clears the accumulated size so the next StartTransmitBuffer starts
                        // fresh.
                        m_BufferByteCount = 0;
                        return 0;
                    }

                default:
                    return base.Ctrl(function, ref data);
            }
        }
        #endregion
    }
}
