/*
 * Base class for registers behind the PCI-to-serial bridge. It finds the serial device from the
 * PCI device's extension, stores the register's IlbAddress, and holds the streaming flag that
 * subclasses check before writing. Every access width throws here, so each subclass overrides the
 * one width it supports.
 */
using System;

using HwMgr.Devices;
using HwMgr.IoControlCodes;

namespace HwMgr.Addresses.Pci.MoonstonePciToIlbBridge
{
	public abstract class PciIlbBridgeAddress : Address
	{
        protected CrfsSerialDevice m_Device;
        protected Int32 m_Streaming;

        #region Constructors
        
		public PciIlbBridgeAddress(HardwareDevice devIn)
			: base(devIn)
		{
            // devIn must be a PciDevice, or the member access on the null cast result throws.
            // m_Device stays null when the extension is not a CrfsSerialDevice, and subclasses
            // then return 0 on read and skip writes.
            m_Device = ((devIn as PciDevice).ExtensionInfo as CrfsSerialDevice);
            m_Streaming = 0;
		}

        #endregion 
		#region Properties

        [XmlProperty("ilbAddress", false)]
        public UInt32 IlbAddress
        {
            get;
            set;
        }

		#endregion Properties
        #region Public Methods

        /// <summary>
        /// Handles its codes itself and returns 0 for any unmatched code without calling the base
        /// class. CRFSSerialStreamState unboxes data as int, so data must hold a boxed int.
        /// GetShadowVal returns the 32-bit shadow cast to int.
        /// </summary>
        public override int Ctrl(int function, ref object data)
        {
            switch (function)
            {
                case GlobalControl.IoRegisterCtrl:
                    return (int)IlbAddress;
                case GlobalControl.CRFSSerialStreamState:
                    m_Streaming = (int)data;
                    break;
                case GlobalControl.GetShadowVal:
                    return (int) Shadow.u32;
     
            }
            return 0;
        }
        #endregion
        #region Specialized Access Methods
        protected override void vread(out byte rtrn)
        {
            throw new Exception("PCIILBBridgeAddress 8 bit read not supported");
        }

        protected override void vread(out UInt16 rtrn)
        {
            throw new Exception("PCIILBBridgeAddress 16 bit read not supported");
        }

        protected override void vread(out UInt32 rtrn)
        {
            throw new Exception("PCIILBBridgeAddress 32 bit read not supported");
        }
        protected override void vread(out UInt64 rtrn) {
            throw new Exception("PCIILBBridgeAddress 64 bit read not supported");
        }
        protected override void vwrite(byte value)
        {
            throw new Exception("PCIILBBridgeAddress 8 bit write not supported");
        }

        protected override void vwrite(UInt16 value)
        {
            throw new Exception("PCIILBBridgeAddress 16 bit write not supported");

        }

        protected override void vwrite(UInt32 value)
        {
            throw new Exception("PCIILBBridgeAddress 32 bit write not supported");
        }
        protected override void vwrite(UInt64 value)
        {
            throw new Exception("PCIILBBridgeAddress 64 bit write not supported");
        }

        #endregion
    }
}
