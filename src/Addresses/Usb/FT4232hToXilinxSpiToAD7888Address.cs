//! \file FT4232hToXilinxSpiToAD7888Address.cs

using System;

using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{
    /// <summary>
    /// The FT4232hToXilinxSpiToAD7888Address class provides a read register
    /// mechanism to read out the number of errors detected in the communications
    /// from the host to the front panel via the FTDI to SPI chip.
    /// 
    /// The write to write enable is encapsulated by the
    /// FPEButtonWriteEnableAdress
    /// 
    /// In the connector, this address instance is combined with a parameter
    /// instance for retrieval of the UI value.
    /// </summary>
    [XmlType("FtdiUsbToXilinxSpiAD7888")]
    public class FT4232hToXilinxSpiToAD7888Address : FT4232hToXilinxSpiRegAddress
    {
        public const int ReadBytes = 2;     //! Number of bytes read from this register

        private const int mc_RegisterStart = 8;  //! Register starts at bit 8
        private const int mc_RegisterWidth = 8;  //! With is 8 bits
        /// <summary>
        /// Selects bits 5-3, the bits RegisterNum occupies after Init shifts it left by 3.
        /// </summary>
        private const int mc_RegisterMask = 0x38; //! Mask to register address.
        private const int mc_RegisterShift = 3;  //! Shift
        private const int mc_DataStart = 0;      //! Data starts at 0
        private const int mc_DataWidth = 16;     //! With is 16 bits

        private const int mc_CommonControlBytes = 5;    //! #bytes sent in common control command
        private const int mc_CommonControlBits = 33;    //! #bits sent in common control command

        private uint m_SimSize = ReadBytes;              //! Simulation size in bytes

        /// <summary>
        /// Constructor for the address
        /// </summary>
        /// <param name="devIn">The FtdiUsbDevice</param>
        public FT4232hToXilinxSpiToAD7888Address(HardwareDevice devIn) : base(devIn) { }

        /// <summary>
        /// The Size read only property
        /// </summary>
        [XmlProperty("size")]
        public override uint Size
        {
            get { return ReadBytes; }
            // The setter stores a simulation size, but the getter always returns ReadBytes (2).
            set { m_SimSize = value; }
        }

        /// <summary>
        /// Read only access type is default - but setting it anyway.
        /// </summary>
        public override AccessType DefaultAccess { get { return AccessType.ReadOnly; } }

        /// <summary>
        /// The only setting required on initialization is to insure the correct width
        /// is set
        /// </summary>
        public override void Init()
        {
            base.Init();
            // Width 32 is set after base.Init, so this value is what stays in effect.
            Width = 32;
            // This runs after base.Init, so m_RegisterMask was already built from the unshifted
            // number and this shift does not reach it.
            RegisterNum <<= 3;       // Shift the register number left by three bits.
        }

        /// <summary>
        /// Reads the 16 bit value and returns it truncated to a byte
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            ushort temp;
            vread(out temp);
            rtrn = (byte)temp;
        }

        /// <summary>
        /// Reads the DetectCrcErrorCount value from the local
        /// hardware.  This value is read via the XILINX-to-FTDI interface
        /// using a common bit mask to access a special readable register.
        /// </summary>
        /// <param name="rtrn">The returned value (count of errors detected)</param>
        protected override void vread(out ushort rtrn)
        {
            // The register word is written first so the following read returns that register's
            // conversion.
            vwriteInternal((uint)m_RegisterMask);

            uint tmpVal;
            vreadInternal(out tmpVal);
            // Only the low 16 bits of the 32-bit read are kept.
            rtrn = (ushort)tmpVal;
        }

        /// <summary>
        /// Reads the 16 bit value and returns it as a uint
        /// </summary>
        protected override void vread(out uint rtrn)
        {
            ushort tmp;
            vread(out tmp);
            rtrn = tmp;
        }

        /// <summary>
        /// Reads the 16 bit value and returns it as a ulong
        /// </summary>
        protected override void vread(out ulong rtrn)
        {
            ushort tmp;
            vread(out tmp);
            rtrn = tmp;
        }

        /// <summary>
        /// This write command is not supported.
        /// </summary>
        protected override void vwrite(byte value)
        {
            // This address is read-only; every write overload throws.
            throw new Exception("FT4232hToXilinxSpiToAD7888Address::vwrite is unsupported");
        }

        /// <summary>
        /// This write command is not supported.
        /// </summary>
        protected override void vwrite(ushort value)
        {
            throw new Exception("FT4232hToXilinxSpiToAD7888Address::vwrite is unsupported");
        }

        /// <summary>
        /// This write command is not supported.
        /// </summary>
        protected override void vwrite(uint value)
        {
            throw new Exception("FT4232hToXilinxSpiToAD7888Address::vwrite is unsupported");
        }

        /// <summary>
        /// This write command is not supported
        /// </summary>
        protected override void vwrite(ulong value)
        {
            throw new Exception("FT4232hToXilinxSpiToAD7888Address::vwrite is unsupported");
        }
    }
}
