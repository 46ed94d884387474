using System;
using System.Linq;
using System.Threading;
using HwMgr.Devices;

namespace HwMgr.Addresses.Serial
{
    /// <summary>
    /// Temperature sensor read with a prebuilt six-packet buffer; writes are ignored.
    /// </summary>
    [XmlType("DS1722")]
    [SimulationType(typeof(RamAddress))]
    public class DS1722Address : SerialAddress
    {
        public DS1722Address(HardwareDevice hdwIn, EventWaitHandle abortHandle)
            : base(hdwIn, abortHandle)
        {
        }



        // DefaultAccess conversions
        // This address supports Read and Write methods, but
        // converts them all to read-only.
        public override AccessType DefaultAccess
        {
            get
            {
                return AccessType.ReadOnly;
            }
        }


        //  Construction Functions
        //
        public override void Init()
        {
            
            // Call the base class Initializer
            base.Init();

            // The buffer is built once here and rebuilt after a failed read, so Init must run
            // before the first read.
            SetupIoBuffer();

        }// public override Init()

        protected void SetupIoBuffer()
        {
            const int readRegister = 0x100;

            // Packets 0-1 hold the header and address/direction setup, and 2-5 hold the read
            // sequence.
            m_IoBufr = new SpieDataBuffer<WordPack>(6);

            // Construct the header
            SetupHeader(m_IoBufr, 6);
            //

            // Set an initial packet and direction.
            // The initial packet doesn't move data. This access
            //  is more about direction control and packet configuration.
            //
            // Send mode is 16 bits - 1LSBF.
            // We can write the initial value to the register, but what's the point
            //  (not really permissible)? To read, write the read address and read.
            SetupAddressAndDirection(m_IoBufr, 16, false, true);

            // We are writing to the Status register and setting the read start
            //  to address 0x100. This is a read value command.
            int i = 2;
            // Packet 2 carries the read start address 0x100 into the register.
            m_IoBufr.data[i++].dataVal = readRegister;
            
            // Read enabling. This also includes the write enabling for
            //  the address we just set.
            m_IoBufr.data[i].cmdVal = 0x81b;      // Packet is 8 bits wide, Read from serial bus, Latch Next Address, Sample on Clock
            m_IoBufr.data[i++].dataVal = 0ul;

            // Enables the read-enable input and clocks in the address that we
            // integron during the previous command.
            m_IoBufr.data[i].cmdVal = 0x109b;      
            // Packet 4 sends the read address again so that reply words 4 and 5 repeat words 2 and
            // 3.
            m_IoBufr.data[i++].dataVal = readRegister;

            m_IoBufr.data[i].cmdVal = 0x81b;
            m_IoBufr.data[i].dataVal = 0;
            
            // Final buffer setup is done in the vread()
            // method where the SerialAddressBuffer manger is passed
            // a buffer pointer and retrieves commands from it.    

        }// protected void SetupIoBuffer()

        protected override void vread(out byte rtrn)
        {
            ushort value;
            // Narrow reads take the low byte of the 16-bit result, so the 0x8800 failure value
            // reads as 0x00.
            vread(out value);
            rtrn = (byte)value;
            return;

        }// protected override void vread(out byte)	

        protected override void vread(out uint rtrn)
        {
            ushort value;
            vread(out value);
            rtrn = value;
            return;

        }// protected override void vread(out uint)	

        protected override void vread(out ulong rtrn)
        {
            ushort value;
            vread(out value);
            rtrn = value;
            return;

        }// protected override void vread(out ulong)	

        protected override void vread(out ushort rtrn)
        {
            const int maxLoopKnt = 10;
            const int dataByteWidth = 8;
            const int loByteMask = 0xFF;
            const int badReturn = 0x8800;

            // The reply buffer is 6 words = 12 bytes, matching the 2 * Length byte count passed
            // below.
            ushort[] IoBufr = new ushort[6];

            int ii = 0;
            do
            {
                try
                {
                    SetupBlockingIo();
                    BufferMgr.ReadWait(m_IoBufr,
                                       m_IoBufr.Size,
                                       IoBufr, (uint)(2 * IoBufr.Length),
                                       BufferIoCtrl,
                                       InfiniteWait);

                }
                catch (Exception e)
                {
                    // A failed read rebuilds the shared buffer and is passed on to the caller.
                    SetupIoBuffer();
                    SerialAddressBufferMgr.TimeStampRuntimeError("DS1722Address.vRead, " + e.Message);
                }

                // Check for the consistancy of the two
                if (((IoBufr[2] & loByteMask) == (IoBufr[4] & loByteMask))
                    && ((IoBufr[3] & loByteMask) == (IoBufr[5] & loByteMask)))
                {
                    // Consistant
                    // Bust out of loop
                    break;
                }

            } while (++ii < maxLoopKnt); // do

            if (ii < maxLoopKnt)
            {
                // The result takes the full MSB word shifted up by 8 and ORs in the low byte of
                // the LSB word; e.g. MSB 0x19 and LSB 0x80 give 0x1980.
                rtrn = (ushort)((IoBufr[3] << dataByteWidth) | (IoBufr[2] & loByteMask));
            }
            else
            {
                // 0x8800 marks ten mismatched reads in a row.
                rtrn = badReturn;
            }

            return;

        }// protected override void vread(out ushort)	

        // We have no need to write to the register! Get out.
        //
        // Write to the register of interest
        //
        protected override void vwrite(byte value)
        {
            return;
        }// protected override void vwrite(byte)

        protected override void vwrite(uint value)
        {
            return;
        }// protected override void vwrite(uint)

        protected override void vwrite(ulong value)
        {
            return;
        }// protected override void vwrite(ulong)

        protected override void vwrite(ushort value)
        {
            return;
        }// protected override void vwrite(ushort)

        // Data Members
        //
        private SpieDataBuffer<WordPack> m_IoBufr;

        /// <summary>
        /// These class constants duplicate the locals in vread and the buffer setup, which use
        /// their own copies.
        /// </summary>
        const int ReadRegister = 0x100;
        const int FirstLSB = 2;
        const int FirstMSB = 3;
        const int SecndLSB = 4;
        const int SecndMSB = 5;
        const int ReadPackets = 6;
        
        const int MaxLoopKnt = 10;

        const int DataByteWidth = 8;
        const int DataWordWidth = 16;
        const int LoByteMask = 0xFF;
        const int BadReturn = 0x8800;

    }// class DS1722Address


}// namespace HwMgr.Addresses.Serial
