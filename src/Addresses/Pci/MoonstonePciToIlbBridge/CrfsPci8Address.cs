/*
 * Exposes an 8-bit register reached through the serial bridge device, reading and writing it with
 * the device's register calls at IlbAddress. Only byte access works, and every wider access
 * throws. Read and write failures are traced as critical and swallowed, with a read then returning
 * 0, and writes are skipped while the base class's streaming flag is non-zero.
 */
using System;
using System.Diagnostics;

using Agilent.Physics.Logging;
using HwMgr.Devices;
using HwMgr.IoControlCodes;

namespace HwMgr.Addresses.Pci.MoonstonePciToIlbBridge
{
    [XmlType("CRFSPCIBridge8")]
    [SimulationType(typeof(CrfsPci8Address))]
    public class CrfsPci8Address : PciIlbBridgeAddress
    {
        public CrfsPci8Address(HardwareDevice devIn)
            : base(devIn)
        {
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.ReadWrite; }
        }

        public override UInt32 Size
        {
            get { return 1; }
            set { }
        }


        /// <summary>
        /// CRFSSerialRegisterType reports this register's kind. GetShadowVal copies the byte shadow
        /// into val, boxes it into data and returns 0 rather than the base class's 32-bit value.
        /// All other codes fall through to the base handler.
        /// </summary>
        public override int Ctrl(int function, ref object data)
        {
            byte val = 0;
            switch (function)
            {
                case GlobalControl.CRFSSerialRegisterType:
                    return GlobalControl.CRFSSerial8;
                case GlobalControl.GetShadowVal:
                    val = this.Shadow.u8;
                    data = val;
                    break;
                default:
                    return base.Ctrl(function, ref data);
            }
            return 0;
        }

        protected override void vread(out byte rtrn)
        {
            try
            {
                if (this.m_Device != null)
                {
                    // rtrn is seeded from the byte shadow because readRegister takes it by
                    // reference, so the shadow is the value passed in.
                    rtrn = this.Shadow.u8;
                    this.m_Device.readRegister(this.IlbAddress, ref rtrn);
                }
                else
                {
                    // With no serial device attached, the read returns 0 without going to
                    // hardware.
                    rtrn = 0;
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPCI8Address::vread exception: " + e.Message);
                // Exceptions are logged and turned into a 0 result instead of propagating.
                rtrn = 0;
            }
        }

        protected override void vread(out UInt16 rtrn)
        {
            throw new Exception("CRFSPCI8Address 16 bit read not supported");
        }
        protected override void vread(out UInt32 rtrn)
        {
            throw new Exception("CRFSPCI8Address 32 bit read not supported");
        }
        protected override void vread(out UInt64 rtrn)
        {
            throw new Exception("CRFSPCI8Address 64 bit read not supported");
        }

        protected override void vwrite(byte value)
        {
            try
            {
                // Writes are dropped while streaming is on (m_Streaming non-zero) or when there is
                // no device.
                if (this.m_Device != null && this.m_Streaming == 0)
                {
                    this.m_Device.writeRegister(this.IlbAddress, value);
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPCI8Address::vwrite exception: " + e.Message);
            }
        }

        protected override void vwrite(UInt16 value)
        {
            throw new Exception("CRFSPCI8Address 16 bit write not supported");
        }
        protected override void vwrite(UInt32 value)
        {
            throw new Exception("CRFSPCI8Address 32 bit write not supported");
        }
        protected override void vwrite(UInt64 value)
        {
            throw new Exception("CRFSPCI8Address 64 bit write not supported");
        }
    }
}
