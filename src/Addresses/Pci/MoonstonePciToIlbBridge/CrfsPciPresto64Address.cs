/*
 * Exposes a 64-bit register through the bridge device's Presto 64 read and write calls at
 * IlbAddress. Only 64-bit access works; the 8-, 16- and 32-bit overrides all throw. Failures are
 * traced as critical and swallowed, with a read yielding 0, and writes are skipped whenever the
 * base class's streaming flag is non-zero.
 */
using System;
using System.Diagnostics;

using Agilent.Physics.Logging;
using HwMgr.Devices;
using HwMgr.IoControlCodes;

namespace HwMgr.Addresses.Pci.MoonstonePciToIlbBridge
{
    [XmlType("CRFSPCIBridgePresto64")]
    [SimulationType(typeof(CrfsPciPresto64Address))]
    public class CrfsPciPresto64Address : PciIlbBridgeAddress
    {
        public CrfsPciPresto64Address(HardwareDevice devIn)
            : base(devIn)
        {
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.ReadWrite; }
        }

        public override UInt32 Size
        {
            get { return 8; }
            set { }
        }

        /// <summary>
        /// CRFSSerialRegisterType reports this register's kind. GetShadowVal puts the 64-bit shadow
        /// into data as a boxed ulong and returns 0, so the full value is kept rather than the base
        /// class's int result. Other codes go to the base handler.
        /// </summary>
        public override int Ctrl(int function, ref object data)
        {

            switch (function)
            {
                case GlobalControl.CRFSSerialRegisterType:
                    return GlobalControl.CRFSPresto64;
                case GlobalControl.GetShadowVal:
                    ulong val;
                    this.Shadow.GetShadow<UInt64>(out val);
                    data = val;
                    break;
                default:
                    return base.Ctrl(function, ref data);
            }
            return 0;
        }


        protected override void vread(out byte rtrn)
        {
            throw new Exception("CRFSPCIPresto64Address 8 bit read not supported");
        }

        protected override void vread(out UInt16 rtrn)
        {
            throw new Exception("CRFSPCIPresto64Address 16 bit read not supported");
        }
        protected override void vread(out UInt32 rtrn)
        {
            throw new Exception("CRFSPCIPresto64Address 32 bit read not supported");
        }

        protected override void vread(out UInt64 rtrn)
        {
            try
            {
                if (this.m_Device != null)
                {
                    // Unlike the serial register classes, this read does not seed from the shadow;
                    // the value comes only from the return of readPresto64.
                    rtrn = this.m_Device.readPresto64(this.IlbAddress);
                }
                else
                {
                    // A missing serial device makes the read return 0.
                    rtrn = 0;
                }

            }
            catch (Exception e)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPCIPresto64Address::vread exception: " + e.Message);
                // Any exception is logged at critical level and the read reports 0.
                rtrn = 0;
            }
        }

        protected override void vwrite(byte value)
        {
            throw new Exception("CRFSPCIPresto64Address 8 bit write not supported");
        }

        protected override void vwrite(UInt16 value)
        {
            throw new Exception("CRFSPCIPresto64Address 16 bit read not supported");
        }
        protected override void vwrite(UInt32 value)
        {
            throw new Exception("CRFSPCIPresto64Address 32 bit write not supported");
        }
        protected override void vwrite(UInt64 value)
        {
            try
            {
                // The write happens only with a device present and streaming off (m_Streaming
                // equal to 0).
                if (this.m_Device != null && this.m_Streaming == 0)
                {
                    this.m_Device.writePresto64(this.IlbAddress, value);
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPCIPresto64Address::vwrite exception: " + e.Message);
            }
        }
    }
}
