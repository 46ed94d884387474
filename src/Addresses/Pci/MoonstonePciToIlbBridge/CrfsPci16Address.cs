/*
 * Exposes a 16-bit register reached through the serial bridge device, reading and writing it with
 * the device's register calls at IlbAddress. Only 16-bit access works, and every other width
 * throws. Failures during a 16-bit read or write are traced as critical and swallowed, with a read
 * then yielding 0, and writes are skipped while the base class's streaming flag is set.
 */
using System;
using System.Diagnostics;

using Agilent.Physics.Logging;
using HwMgr.Devices;
using HwMgr.IoControlCodes;

namespace HwMgr.Addresses.Pci.MoonstonePciToIlbBridge
{
    [XmlType("CRFSPCIBridge16")]
    [SimulationType(typeof(CrfsPci16Address))]
    public class CrfsPci16Address : PciIlbBridgeAddress
    {
        public CrfsPci16Address(HardwareDevice devIn)
            : base(devIn)
        {
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.ReadWrite; }
        }

        public override UInt32 Size
        {
            get { return 2; }
            set { }
        }

        /// <summary>
        /// CRFSSerialRegisterType reports this register's kind. GetShadowVal boxes the 16-bit
        /// shadow into data and returns 0, in place of the base class's 32-bit shadow result. Every
        /// other code goes to the base handler.
        /// </summary>
        public override int Ctrl(int function, ref object data)
        {
            switch (function)
            {
                case GlobalControl.CRFSSerialRegisterType:
                    return GlobalControl.CRFSSerial16;
                case GlobalControl.GetShadowVal:
                    ushort val;
                    this.Shadow.GetShadow<UInt16>(out val);
                    data = val;
                    break;
                default:
                    return base.Ctrl(function, ref data);
            }
            return 0;
        }

        protected override void vread(out byte rtrn)
        {
            throw new Exception("CRFSPCI16Address 8 bit read not supported");
        }

        protected override void vread(out UInt16 rtrn)
        {
            try
            {
                if (this.m_Device != null)
                {
                    // The shadow value is loaded first because readRegister takes rtrn by
                    // reference, so the shadow supplies the starting value for that call.
                    this.Shadow.GetShadow<UInt16>(out rtrn);
                    this.m_Device.readRegister(this.IlbAddress, ref rtrn);
                }
                else
                {
                    // Without a serial device the read yields 0 instead of touching hardware.
                    rtrn = 0;
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPCI16Address::vread exception: " + e.Message);
                // An exception from the shadow or device call is logged and then reported as 0, so
                // callers never see the failure.
                rtrn = 0;
            }
        }

        protected override void vread(out UInt32 rtrn)
        {
            throw new Exception("CRFSPCI16Address 32 bit read not supported");
        }
        protected override void vread(out UInt64 rtrn)
        {
            throw new Exception("CRFSPCI16Address 64 bit read not supported");
        }

        protected override void vwrite(byte value)
        {
            throw new Exception("CRFSPCI16Address 8 bit write not supported");
        }

        protected override void vwrite(UInt16 value)
        {
            try
            {
                // A non-zero m_Streaming, set through the base Ctrl stream-state code, turns the
                // write into a no-op, as does a missing device.
                if (this.m_Device != null && this.m_Streaming == 0)
                {
                    this.m_Device.writeRegister(this.IlbAddress, value);
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPCI16Address::vwrite exception: " + e.Message);
            }
        }

        protected override void vwrite(UInt32 value)
        {
            throw new Exception("CRFSPCI16Address 32 bit write not supported");
        }
        protected override void vwrite(UInt64 value)
        {
            throw new Exception("CRFSPCI16Address 64 bit write not supported");
        }
    }
}
