using System;
using System.Linq;
using System.Xml.Linq;
using System.Threading;
using HwMgr.Devices;
using HwMgr.IoControlCodes;



/////////////////////////////////////////////////////////
//
//    The Bus Synchronization Address class.
//
namespace HwMgr.Addresses.Serial
{
    // Note that this address is not an address replacement
    // for HwMgr.Address.[]. It is meant to run in addition
    // to those classes to pick up tasks related to
    // bus synchronization.
    [XmlType("BusSync")]
    [SimulationType(typeof(RamAddress))]
    [SimulationPropertySet("InitialValue", 1u)]
    public class BusSyncAddress : SerialAddress
    {
        /// <summary>
        /// The abort handle is accepted but never passed on; the base always gets null.
        /// </summary>
        public BusSyncAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, null)
        {
        }



        // Address access conversions 
        // Bus Syncing address will act like a standard
        public override AccessType DefaultAccess
        {
            // Reads and writes are both allowed because either one triggers the same synchronizing
            // bus command.
            get
            {
                return AccessType.ReadWrite;
            }
        }


        ////////////////////////////////////////////
        // Functions
        //
        public override int Ctrl(int function,ref object data)
        {
            // The rtrn is the number of bytes processed
            // For read functions, this is equal the the
            //  number of bytes in data (function argument)
            //  parameter.
            // For write functions, this is equal to the
            //  number of bytes in the data (function argument)
            //  parameter.

            // A function return value of zero will indicate a failure.

            int rtrn = function;

            /////////////////////////////////////////////
            // Data Buffering command
            //
            switch (function)
            {
                // Lower the flag that tells the ILB manager
                //  to send general SB2 commands as blocking
                // The ILB Manager should be set up to track blocking slave
                //  addesses and block the thread during associated
                //  address accesses.
                case GlobalControl.IlbBufferEnable:
                    {
                        // Buffering mode belongs to the buffer manager, not to this address, so it
                        // affects every address that shares that manager.
                        BufferMgr.EnableBuffer();
                    }// SET_BUFFERED_ON
                    break;

                // Lower the flag that tells the ILB manager
                //  to send general SB2 commands as buffered
                case GlobalControl.IlbBufferDisable:
                    {
                        BufferMgr.DisableBuffer();
                    }// SET_BUFFERED_OFF
                    break;

                // Return the count of commands sent to the Ilb
                //  manager of that thread 
                //  per packet, the count is 2*8 bytes (control-word pairs)
                // + 2*2**8 bytes (control-address pairs)
                // + variable*8 (data bytes)
                case GlobalControl.IlbBufferQuery:
                    {
                        // The result here is a byte count from the buffer manager, not the
                        // function code that rtrn starts out holding.
                        rtrn = BufferMgr.BytesUsed();
                    }// GET_OPAQUE_BYTE_COUNT
                    break;


                ///////////////////////////////////////////////////////////////////////
                ///
                /// Special commands to clear the master latches: SX and AU

                // These functions are implicitly talking about the 4-port version of the card.
                // We need to split this up for the 16-port version.

                // Capital X. Just middle bank of 256D access
                case (int)SERIAL_IOCTRL.CLEAR_MASTER_RESET:
                    {
                        // Reads back 4 * 53 = 212 bytes of reply for the single-bank reset.
                        rtrn = readIlbCtrl(function, ref data, 4 * 53);
                    }// CLEAR_MASTER_RESET
                    break;

                // Lower case x. All banks of 256D access
                case (int)SERIAL_IOCTRL.CLEAR_MASTER_RESET_ALL_BANKS:
                // The all-bank reset and the port reset each write 4 bytes of caller data and
                // expect no reply.
                case (int)SERIAL_IOCTRL.SURGICAL_PORT_MASTER_RESET:
                    {
                        rtrn = writeIlbCtrl(function, data, 4);
                    }// CLEAR_MASTER_RESET
                    break;

                // Under development. By itself don't use.
                case (int)SERIAL_IOCTRL.CLEAR_MASTER_RESET_ALL_BANKS_HIGH:
                // These take the same 4-byte write path as the all-bank reset; only the function
                // code differs.
                case (int)SERIAL_IOCTRL.CLEAR_MASTER_RESET_ALL_BANKS_MIDDLE:
                case (int)SERIAL_IOCTRL.CLEAR_MASTER_RESET_ALL_BANKS_LOW:
                    {
                        rtrn = writeIlbCtrl(function, data, 4);
                    }// CLEAR_MASTER_RESET
                    break;

                // Capital X. Just middle bank of 256D access
                // Lower case x. All banks of 256D access
                case (int)SERIAL_IOCTRL.CLEAR_MASTER_LOCKUP:
                // The lockup clears each read back 2 bytes.
                case (int)SERIAL_IOCTRL.CLEAR_MASTER_LOCKUP_ALL_BANKS:
                case (int)SERIAL_IOCTRL.SURGICAL_PORT_MASTER_LOCKUP:
                    {
                        rtrn = readIlbCtrl(function, ref data, 2);
                    }// CLEAR_MASTER_LOCKUP
                    break;

                // The mid/low variant reads twice the normal lockup reply, 2 * 2 = 4 bytes.
                case (int)SERIAL_IOCTRL.CLEAR_MASTER_LOCKUP_ALL_BANKS_MIDLOW:
                    {
                        rtrn = readIlbCtrl(function, ref data, 2 * 2);
                    }// CLEAR_MASTER_LOCKUP
                    break;

                // Any other function code goes to the base class, so new codes added here must
                // come before this case.
                default:
                    {
                        // For the cases above, a return of 0 means the call failed, because the
                        // helpers start rtrn at 0 and keep it there when the buffer manager
                        // throws.
                        rtrn = base.Ctrl(function, ref data);
                    }// default:
                    break;

            }// switch (function
                        
            return (rtrn);

        }// public override int Ctrl(int function,ref object data)


        /////////////////////////////////////////////
        // Virtual Functions



        // Write to the bus.
        //
        protected override void vwrite(byte value)
        {
            // Execute the blocking-io that we handle for bus synchronization
            // 22 January 2009
            doBlockedIo();

            // The written value is ignored; any write only starts the blocking sync.
            return;

        }// protected override void vwrite(byte)


        protected override void vwrite(ushort value)
        {
            // Execute the blocking-io that we handle for bus synchronization
            // 22 January 2009
            doBlockedIo();

            return;

        }// protected override void vwrite(ushort)


        //////////////////////////////
        // The service function 
        protected override void vwrite(uint value)
        {
            // Execute the blocking-io that we handle for bus synchronization
            // 22 January 2009
            doBlockedIo();

            return;

        }// protected override void vwrite()


        //////////////////////////////
        // The service function 
        protected override void vwrite(ulong value)
        {
            // Execute the blocking-io that we handle for bus synchronization
            // 22 January 2009
            doBlockedIo();

            return;

        }// protected override void vwrite()



        // Read from the bus.
        //
        protected override void vread(out byte rtrn)
        {
            // if we have to wait, return 1
            // else return 0
            if (doBlockedIo())
            {
                // doBlockedIo always returns true, so every read width gives 1.
                rtrn = 1;
            }
            else
            {
                rtrn = 0;
            }

            return;

        }// protected override void vread() 

        protected override void vread(out ushort rtrn)
        {
            // if we have to wait, return 1
            // else return 0
            if (doBlockedIo())
            {
                rtrn = 1;
            }
            else
            {
                rtrn = 0;
            }
            return;

        }// protected override void vread() 


            //// The service function 
        protected override void vread(out uint rtrn)
        {
            // if we have to wait, return 1
            // else return 0
            if (doBlockedIo())
            {
                rtrn = 1;
            }
            else
            {
                rtrn = 0;
            }
            return;

        }// protected override void vread()


            //// The service function 
        protected override void vread(out ulong rtrn)
        {
            // if we have to wait, return 1
            // else return 0
            if (doBlockedIo())
            {
                rtrn = 1;
            }
            else
            {
                rtrn = 0;
            }
            return;

        }// protected override void vread()


        //////////////////////////////////////////////////////////////
        ////
        // Helper Functions
        //
        //

        //////////////////////////////////////////////////////////////
        // doBlocked() -
        //   This function does that SB2 command for this address object
        //  which causes the buffer manager associated with this thread
        //  to block until all commands in the buffer are done.
        //
        // Arguments: None
        //
        // Return value: true
        //
        // Algorithm
        //  The doBlockedIo() function must ensure that the SpieDataBufer
        // is properly setup and initialized.
        private bool doBlockedIo()
        {
            // The one-word buffer is disposed once the blocking write returns or fails.
            using (SpieDataBuffer<WordPack> bufr
                = new SpieDataBuffer<WordPack>(1))
            {
                // The code fixes 2062 as the single command word; the data word goes out as zero.
                bufr.data[0].cmdVal = 2062;      // Packet is 8 bits wide, Read from ILB, Latch Next Address, Sample on Clock
                bufr.data[0].dataVal = 0ul;

                // One word packet
                SetupHeader(bufr, 1);
                
                // Blocking must be set up before the wait call, or the write would not hold the
                // thread until the buffer drains.
                SetupBlockingIo();
                try
                {
                    // A timeout of -1 waits with no time limit.
                    BufferMgr.WriteWait(bufr, bufr.Size, BufferIoCtrl, -1);
                }
                catch (Exception e)
                {
                    // Errors are logged and swallowed, so the caller still sees success.
                    SerialAddressBufferMgr.TimeStampRuntimeError("BusSyncAddress::doBlockedIo, " + e.Message);
                }
            }

            return (true);

        }//uint doBlockedIo()

        private int readIlbCtrl(int function,ref object data,uint bytes)
        {
            int rtrn = 0;

            // Set up blocking first so the ioctl waits for earlier buffered commands to finish.
            SetupBlockingIo();
            try
            {
                // This is a read-control function.
                rtrn = BufferMgr.IoCtrlWait((uint)function,
                                                        null, 0,
                                                        data, bytes,
                                                        BufferIoCtrl, -1);
            }
            catch (Exception e)
            {
                SerialAddressBufferMgr.TimeStampRuntimeError("BusSyncAddress::readIlbCtrl, " + e.Message);
            }

            return (rtrn);

        }// readIlbCrtl()

        private int writeIlbCtrl(int function, object data, uint bytes)
        {
            int rtrn = 0;

            SetupBlockingIo();

            try
            {
                // This is a write-control function.
                rtrn = BufferMgr.IoCtrlWait((uint)function,
                                                        data, bytes,
                                                        null, 0,
                                                        BufferIoCtrl, -1);
            }
            catch (Exception e)
            {
                SerialAddressBufferMgr.TimeStampRuntimeError("BusSyncAddress::writeIlbCtrl, " + e.Message);
            }

            return (rtrn);

        }// writeIlbCrtl()


        ///////////////////////////////////////////////////////////////////////////////////////////
        /// END BusSyncAddress
        ///

    }// public class BusSyncAddress : SerialAddress
}// namespace HwMgr.Addresses.Serial
