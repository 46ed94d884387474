/*
 * Reads and writes 16-bit counter values over a byte-wide compound SB2 address as two byte
 * transfers, low byte first. Wider writes are truncated to 16 bits, wider reads are zero-extended
 * from 16 bits, and the echo and info queries all report 0.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Threading;

using HwMgr.Devices;
using HwMgr.Addresses.Serial;



namespace HwMgr.Addresses.Serial
{
    [XmlType("Spie8254Counter")]
    public class Spie8254CounterAddress : Sb2CompoundAddress
    {

        public Spie8254CounterAddress(Devices.HardwareDevice hdwIn, EventWaitHandle abortHandle) : base(hdwIn,abortHandle) { }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        protected override void vwrite( byte value )
        {
            base.vwrite(value);
        }

        protected override void vwrite( ushort value )
        {

            byte[] packet = new byte[2];

            // 0x1234 is sent as 0x34 and then 0x12, the order vread(out ushort) expects when
            // reading back.
            packet[0] = (byte)(value & 0xFF);
            packet[1] = (byte)(value >> 8);

            base.vwrite(packet[0]);
            base.vwrite(packet[1]);
        }

        protected override void vwrite( uint value )
        {
            // Only the low 16 bits are written, so 0x00012345 sends 0x2345.
            vwrite( (ushort) value );
        }

        protected override void vwrite( ulong value )
        {
            vwrite( (ushort) value );
        }


        protected override void vread( out byte rtrn )
        {
            base.vread(out rtrn);
        }

        /// <summary>
        /// Get the LSB first then the MSB
        /// </summary>
        /// <param name="rtrn"></param>
        protected override void vread(out ushort rtrn)
        {
            byte lsb = 0;
            byte msb = 0;
            ushort result;

            base.vread(out lsb);
            base.vread(out msb);


            // A low byte of 0x34 and a high byte of 0x12 combine to 0x1234.
            result = msb;
            result <<= 8;
            result |= lsb;
            rtrn = result;

        }

        protected override void vread( out uint rtrn )
        {
            ushort tmpRtrn;

            // The upper 16 bits of the result are always zero.
            vread( out tmpRtrn );
            rtrn = tmpRtrn;
        }

        protected override  void vread( out ulong rtrn )
        {
            ushort tmpRtrn;

            vread( out tmpRtrn );
            rtrn = tmpRtrn;
        }

        protected override int vecho(byte value, int pause, List<DataPacket> stream)
        {
            // Returns 0 and adds nothing to the stream, for every value type.
            return 0;
        }

        protected override int vecho(ushort value, int pause, List<DataPacket> stream)
        {
            return 0;
        }

        protected override int vecho( uint value, int pause, List<DataPacket> stream )
        {
            return 0;
        }

        protected override int vecho( ulong value, int pause, List<DataPacket> stream )
        {
            return 0;
        }



        protected override int vinfo( byte value, int pause, out uint width )
        {
            // Every overload reports a width of 0 and returns 0.
            width = 0;
            return 0;
        }

        protected override int vinfo( ushort value, int pause, out uint width )
        {
            width = 0;
            return 0;
        }

        protected override int vinfo( uint value, int pause, out uint width )
        {
            width = 0;
            return 0;
        }

        protected override int vinfo( ulong value, int pause, out uint width )
        {
            width = 0;
            return 0;
        }
    }
}
