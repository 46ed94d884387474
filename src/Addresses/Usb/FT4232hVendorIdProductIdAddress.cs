//! \file FT4232hVendorIdProductIdAddress.cs

using System;

using HwMgr.Devices;

namespace HwMgr.Addresses.Usb
{
    /// <summary>
    /// Address code responsible for reading and writing the Vendor ID and
    /// Product ID data in the FT4232H access layer.
    /// </summary>
    [XmlType("FtdiVendorIdProductId")]
    public class FT4232hVendorIdProductIdAddress : Address
    {
        private const uint mc_Size = 4;
        /// <summary>
        /// Byte offset of the vendor ID within the 4-byte value space.
        /// </summary>
        private const uint mc_VendorIdOffset = 12;
        private const uint mc_DeviceIdOffset = 14;
        private const ushort mc_DefaultVendorId = 0x0403;
        /// <summary>
        /// Together with mc_DefaultVendorId, this is returned when the EEPROM read fails.
        /// </summary>
        private const ushort mc_DefaultDeviceId = 0x6011;

        private FtdiUsbDevice m_UsbDevice;

        /// <summary>
        /// Constructor for this Address
        /// </summary>
        /// <param name="devIn">The FtdiDevice associated with this Address.</param>
        public FT4232hVendorIdProductIdAddress(HardwareDevice devIn) : base(devIn) 
        {
            // Null if the device is not an FtdiUsbDevice; the later EEPROM calls would then fail.
            m_UsbDevice = devIn as FtdiUsbDevice;
            return;
        }
        
        /// <summary>
        /// The size, in bytes, of the space represented by this address
        /// </summary>
        public override uint Size { get { return mc_Size; } set { /* empty */ } }

        /// <summary>
        /// Sets the read/write capability of this Address.
        /// This class is ReadWrite
        /// </summary>
        public override AccessType DefaultAccess { get { return AccessType.ReadWrite; } }

        /// <summary>
        /// This read addreess type is not supported - if this method is called
        /// an exception is thrown.
        /// </summary>
        /// <param name="rtrn">Not applicable</param>
        protected override void vread(out byte rtrn)
        {
            // Data size is 32 bits, so to provided correct field, have a custom exception for this
            throw new Exception("FT4232hVendorIdProductIdAddress::vread: data size too small");
        }

        /// <summary>
        /// This read address type is not supported - if this method is called
        /// an exception is thrown.
        /// </summary>
        /// <param name="rtrn">Not applicable</param>
        protected override void vread(out ushort rtrn)
        {
            // Data size is 32 bits, so to provided correct field, have a custom exception for this
            throw new Exception("FT4232hVendorIdProductIdAddress::vread: data size too small");
        }

        /// <summary>
        /// This read address type reads the Vendor ID and Product ID from
        /// the EEPROM on the FT4232H device and places the two words into
        /// the returned value, as expected by the HWMgr.
        /// </summary>
        protected override void vread(out uint rtrn)
        {
            FtdiUsbDevice.Ft_Program_Data epData = new FtdiUsbDevice.Ft_Program_Data();

            epData.Manufacturer = String.Empty;
            epData.ManufacturerId = String.Empty;
            epData.Description = String.Empty;
            epData.SerialNumber = String.Empty;
            epData.Signature1 = 0;
            // Signature1 0 and Signature2 0xFFFFFFFF are the header the D2XX EEPROM structure
            // expects.
            epData.Signature2 = 0xFFFFFFFF;
            // Version 4 selects the extended structure layout that this driver call fills.
            epData.Version = 4;      // We are using the extended data structure
            uint status = m_UsbDevice.FT_EERead(ref epData);

            epData.Manufacturer = null;
            epData.ManufacturerId = null;
            epData.Description = null;
            epData.SerialNumber = null;

            ushort vendorId;
            ushort productId;
            // A failed read still returns a value, the default IDs, rather than throwing.
            if (status == Ftdi.FT_OK)
            {
                vendorId = epData.VendorId;
                productId = epData.ProductId;
            }
            else
            {
                vendorId = mc_DefaultVendorId;
                productId = mc_DefaultDeviceId;
            }
            // Vendor ID is in the upper 16 bits: 0x0403 and 0x6011 give 0x04036011.
            rtrn = (UInt32)(vendorId << 16) | productId;
        }

        /// <summary>
        /// Reads the 32 bit Vendor ID and Product ID value and returns it as a ulong.
        /// </summary>
        /// <param name="rtrn">The value read</param>
        protected override void vread(out ulong rtrn)
        {
            UInt32 tmp;
            vread(out tmp);
            rtrn = tmp;
        }

        /// <summary>
        /// This write address type is not supported - if this method is called
        /// an exception is thrown.
        /// </summary>
        /// <param name="value">Not applicable</param>
        protected override void vwrite(byte value)
        {
            // Data size is 32 bits, so to provided correct field, have a custom exception for this
            throw new Exception("FT4232hVendorIdProductIdAddress::vwrite: data size too small");
        }

        /// <summary>
        /// This write address type is not supported - if this method is called
        /// an exception is thrown.
        /// </summary>
        /// <param name="value">Not applicable</param>
        protected override void vwrite(ushort value)
        {
            // Only 32- and 64-bit writes hold both IDs; smaller writes throw.
            throw new Exception("FT4232hVendorIdProductIdAddress::vwrite: data size too small");
        }

        /// <summary>
        /// This write address type is supported - and writes to the EEPROM on
        /// the FT4232H device the Vendor Id and Product Id parts of the value.
        /// </summary>
        /// <param name="value">Vendor Id in the upper 16 bits, Product Id in the lower 16 bits</param>
        protected override void vwrite(uint value)
        {
            // Inverse of the read packing: upper half is vendor ID, lower half is product ID.
            ushort vendorId = (UInt16)((value >> 16) & 0xFFFF);
            ushort productId = (UInt16)(value & 0xFFFF);

            FtdiUsbDevice.Ft_Program_Data epData = new FtdiUsbDevice.Ft_Program_Data();

            string manufactorName = String.Empty;
            string manufactorId = String.Empty;
            string description = String.Empty;
            string serialNumber = String.Empty;

            epData.Signature1 = 0;
            epData.Signature2 = 0xFFFFFFFF;
            epData.Version = 4;      // We are using the extended data structure

            epData.Manufacturer = manufactorName;
            epData.ManufacturerId = manufactorId;
            epData.Description = description;
            epData.SerialNumber = serialNumber;
            // The current contents are read first so the reprogram keeps every field except the
            // two IDs.
            uint status = m_UsbDevice.FT_EERead(ref epData);
            // A blank EEPROM is filled with a complete default identity along with the new IDs.
            if (status == Ftdi.FT_EEPROM_NOT_PROGRAMMED)
            {
                epData.VendorId = vendorId;
                epData.ProductId = productId;
                epData.Manufacturer = "AGILENT";
                epData.ManufacturerId = "AG";
                epData.Description = "E6617A Multiport Adapter";
                epData.SerialNumber = "AG000001";
                epData.MaxPower = 44;
                epData.PnP = 1;
                epData.SelfPowered = 1;
                epData.SerNumEnable8 = 1;
                epData.USBVersionEnable = 1;
                epData.USBVersion = 0x200;
            }
            else if (status == Ftdi.FT_OK)
            {
                epData.VendorId = vendorId;
                epData.ProductId = productId;
            }
            else
            {
                throw new Exception("FT4232hVendorIdProductIdAddress::vwrite: EEPROM read failed");
            }

            // The status of the program call is not checked.
            m_UsbDevice.FT_EeProgram(epData);

            // Release the string references
            manufactorName = null;
            manufactorId = null;
            description = null;
            serialNumber = null;

        }

        /// <summary>
        /// Writes the lower 32 bits of the value as the Vendor Id and Product Id.
        /// </summary>
        /// <param name="value">The value to write</param>
        protected override void vwrite(ulong value)
        {
            // The upper 32 bits of the value are ignored.
            vwrite ((uint)(value & 0xFFFFFFFF));
        }
    }
}
