/*
 * Treats any write as a command to put the device into a safe state: the written value is ignored,
 * and a fixed 3-word frame with zero data is sent and waited on. Reads never touch the hardware
 * and always return 0.
 */
using System;

using HwMgr.Devices;
using MS16 = System.UInt16;
using MS32 = System.UInt32;
using MS64 = System.UInt64;
using System.Xml.Serialization;

namespace HwMgr.Addresses.Serial
{
    [XmlType("SafeState")]
    class SafeStateAddress : SerialAddress
    {
        public SafeStateAddress(HardwareDevice deviceIn, System.Threading.EventWaitHandle abortHandle) : base(deviceIn, abortHandle)
        {
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.WriteOnly; }
        }

        #region protected functions
        /// <summary>
        /// Reports 0 with no I/O, whatever was last written.
        /// </summary>
        protected override void vread(out byte rtrn)
        {
            rtrn = 0;
        }

        protected override void vread(out MS16 rtrn)
        {
            rtrn = 0;
        }

        protected override void vread(out MS32 rtrn)
        {
            rtrn = 0;
        }

        protected override void vread(out MS64 rtrn)
        {
            rtrn = 0;
        }

        protected override void vwrite(byte value)
        {
            this.setSafeState();
        }

        protected override void vwrite(UInt16 value)
        {
            this.setSafeState();
        }

        protected override void vwrite(MS32 value)
        {
            this.setSafeState();
        }

        protected override void vwrite(UInt64 value)
        {
            this.setSafeState();
        }
        #endregion

        /// <summary>
        /// Uses WordPack rather than LongPack and passes width 1 to SetupAddressAndDirection; index
        /// 2 is zeroed before the header is built.
        /// </summary>
        private void setSafeState()
        {
            using (SpieDataBuffer<WordPack> pdata = new SpieDataBuffer<WordPack>(3))
            {
                this.SetupAddressAndDirection<WordPack>(pdata, 1, false, false);
                pdata.data[2].dataVal = 0;
                this.SetupHeader<WordPack>(pdata, 3);
                SetupBlockingIo();
                try
                {
                    // Uses WriteWait after SetupBlockingIo instead of WriteNoWait. Exceptions are
                    // logged with a time stamp and not rethrown, so callers cannot tell whether
                    // the safe state was sent.
                    BufferMgr.WriteWait(pdata, pdata.Size, BufferIoCtrl, -1);
                }
                catch (System.Exception exc)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("SafeStateAddress.setSafeState, " + exc.Message);
                }
            }
        }
    }
}
