using System;
using System.Linq;
using System.Threading;
using HwMgr.Devices;


namespace HwMgr.Addresses.Serial
{
    /// <summary>
    /// A bus pause address: the written value is a delay in seconds and does not drive hardware.
    /// </summary>
    [XmlType("BusWait")]
    [SimulationType(typeof(RamAddress))]
    public class BusWaitAddress : SerialAddress
    {
        public BusWaitAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
        }



        // DefaultAccess conversions
        // This address supports Read and Write methods, but
        // converts them all to write-only.
        public override AccessType DefaultAccess
        {
            get
            {
                return (AccessType.WriteOnly);
            }
        }


        ///////////////////////////////////////////////
        // Virtual Functions



        // Write to the bus.
        //
        protected override void vwrite(byte intSec)
        {
            // Narrow integer writes are turned into the bit pattern of a double, so 3 becomes 3.0
            // seconds before the ulong path decodes it.
            vwrite((ulong)(BitConverter.DoubleToInt64Bits(intSec)));
            return;
        }// protected override void vwrite(byte)


        protected override void vwrite(ushort intSec)
        {
            vwrite((ulong)(BitConverter.DoubleToInt64Bits(intSec)));
            return;
        }// protected override void vwrite(ushort)

        protected override void vwrite(uint intSec)
        {
            vwrite((ulong)(BitConverter.DoubleToInt64Bits(intSec)));
            return;
        }// protected override void vwrite(uint)

        protected override void vwrite(ulong dblSec)
        {
            // A ulong write must already hold IEEE double bits; a raw integer such as 1 decodes as
            // a tiny denormal, not 1 second.
            DoSbusDelay(BitConverter.Int64BitsToDouble((long)dblSec), true);

            return;
        }// protected override void vwrite(ulong)



        // Read from the bus.
        //
        // All read accesses are treated the same as writes of zero,
        // with zeros returned If a read access is attempted.
        protected override void vread(out byte rtrn)
        {
            // Reads never touch the bus and always return zero.
            rtrn = 0;
            return;
        }// protected override void vread(out )	

        protected override void vread(out ushort rtrn)
        {
            rtrn = 0;
            return;
        }// protected override void vread(out ushort )	

        protected override void vread(out uint rtrn)
        {
            rtrn = 0;
            return;
        }// protected override void vread(out uint )	

        protected override void vread(out ulong rtrn)
        {
            rtrn = 0;
            return;
        }// protected override void vread(out ulong )	

    }// public class BusWaitAddress : SerialAddress
}
