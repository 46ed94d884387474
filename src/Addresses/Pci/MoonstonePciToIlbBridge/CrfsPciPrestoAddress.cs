/*
 * Exposes a 16-bit register through the bridge device's Presto read and write calls at IlbAddress.
 * Only 16-bit access is accepted, and every other width throws. Failures are traced as critical
 * and swallowed, with a read returning 0, and writes are suppressed while the base class's
 * streaming flag is non-zero.
 */
using System;
using System.Diagnostics;

using Agilent.Physics.Logging;
using HwMgr.Devices;
using HwMgr.IoControlCodes;

namespace HwMgr.Addresses.Pci.MoonstonePciToIlbBridge
{
    [XmlType("CRFSPCIBridgePresto16")]
    [SimulationType(typeof(CrfsPciPrestoAddress))]
	public class CrfsPciPrestoAddress : PciIlbBridgeAddress
	{
		public CrfsPciPrestoAddress(HardwareDevice devIn)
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
		/// CRFSSerialRegisterType reports this register's kind. GetShadowVal returns 0 and hands
		/// back the 16-bit shadow boxed as a ushort in data, in place of the base class's 32-bit
		/// int result. Other codes are passed to the base handler.
		/// </summary>
		public override int Ctrl(int function, ref object data)
		{
			switch (function)
			{
				case GlobalControl.CRFSSerialRegisterType:
					return GlobalControl.CRFSPresto;
				case GlobalControl.GetShadowVal:
					// this is Presto-16...  for raw unrolled part of Telluride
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
            throw new Exception("CRFSPrestoAddress 8 bit read not supported");
        }

        protected override void vread(out UInt16 rtrn)
        {
            try
            {
                if (this.m_Device != null)
                {
                    // The cast narrows readPresto's result to UInt16; no shadow value is involved
                    // in this read.
                    rtrn = (UInt16)this.m_Device.readPresto(this.IlbAddress);
                }
                else
                {
                    rtrn = 0;
                }

            }
            catch (Exception e)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPCIPrestoAddress::vread exception: " + e.Message);
                // Exceptions are logged and the read reports 0 instead of throwing.
                rtrn = 0;
            }
        }

        protected override void vread(out UInt32 rtrn)
        {
            throw new Exception("CRFSPrestoAddress 32 bit read not supported");
        }
        protected override void vread(out UInt64 rtrn)
        {
            throw new Exception("CRFSPrestoAddress 64 bit read not supported");
        }

        protected override void vwrite(byte value)
        {
            throw new Exception("CRFSPrestoAddress 8 bit write not supported");
        }

        protected override void vwrite(UInt16 value)
        {
            try
            {
                // Writes are skipped when no device is present or while streaming is active.
                if (this.m_Device != null && this.m_Streaming == 0)
                {
                    this.m_Device.writePresto(this.IlbAddress, value);
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "CRFSPCIPrestoAddress::vwrite exception: " + e.Message);
            }
        }

        protected override void vwrite(UInt32 value)
        {
            throw new Exception("CRFSPrestoAddress 32 bit write not supported");
        }
        protected override void vwrite(UInt64 value)
        {
            throw new Exception("CRFSPrestoAddress 64 bit write not supported");
        }
	}
}
