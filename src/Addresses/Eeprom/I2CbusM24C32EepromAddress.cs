using System;
using System.Threading;
using Agilent.Physics.Timing;
using HwMgr.Addresses.I2C;
using HwMgr.Addresses.Pci;
using HwMgr.Devices;

namespace HwMgr.Addresses.Eeprom
{
    [XmlType ("M24C32Eeprom")]
    [SimulationType (typeof (HwMgr.Addresses.Eeprom.M24C32VirtualEepromAddress))]
    public class I2CbusM24C32EepromAddress : EepromAddress
    {
        protected const int SlaveAddressMask = 7;
        protected const int WritePageByteLen = 32;
        /// <summary>
        /// 160 is the fixed upper bits of the bus address byte; the three chip-select bits come
        /// from SlaveAddressMask.
        /// </summary>
        protected const int AddressByteMask = 160;
        protected const int MaxNumBytes = 4096;

        public I2CbusM24C32EepromAddress (HardwareDevice hdwIn, EventWaitHandle abortHandle)
            : base (hdwIn, abortHandle) {
            m_Device = hdwIn;
            // Default bus clock of 400 kHz; the xml busfreq property can override it before Init
            // runs.
            m_BusFreq = 400000;
        }

        //
        // Setup the properties from the xml file.
        //
        PciOffset m_WriteOffset;
        PciOffset m_ReadOffset;
        int m_WriteAddress;
        int m_ReadAddress;
        int m_SlaveAddress;
        int m_BusFreq;
        I2CbusMaster m_I2Cbus;
        HardwareDevice m_Device;

        [XmlProperty ("writeoffset")]
        public PciOffset WriteOffset {
            get { return m_WriteOffset; }
            set { m_WriteOffset = value; }
        }

        [XmlProperty ("readoffset")]
        public PciOffset ReadOffset {
            get { return m_ReadOffset; }
            set { m_ReadOffset = value; }
        }

        [XmlProperty ("writeaddress")]
        public int WriteAddress {
            get { return m_WriteAddress; }
            set { m_WriteAddress = value; }
        }

        [XmlProperty ("readaddress")]
        public int ReadAddress {
            get { return m_ReadAddress; }
            set { m_ReadAddress = value; }
        }

        [XmlProperty ("slaveaddress")]
        public int SlaveAddress {
            get { return m_SlaveAddress; }
            set { m_SlaveAddress = value; }
        }

        [XmlProperty ("busfreq")]
        public int BusFreq {
            get { return m_BusFreq; }
            set { m_BusFreq = value; }
        }

        public override int MaxAddress {
            // Highest valid byte offset, so 4095 for a 4096-byte part.
            get { return MaxNumBytes - 1; }
        }

        protected virtual int PageSize {
            get { return WritePageByteLen; }
        }

        #region IAddress Members

        // ---------------------------------------------
        // Initialize - Called to initialize the object
        // ---------------------------------------------
        public override void Init () {
            // set the address offset and control bytes
            base.Init ();

            // The bus master is built here rather than in the constructor because the xml
            // properties are only set after construction.
            HardwareDevice hdw = m_Device;
            if (hdw is SerialDevice) {
                // The timing argument is a quarter clock period, e.g. 400000 Hz gives 1 / 1600000
                // s, about 0.625 us.
                m_I2Cbus = new Addresses.I2C.I2CbusMasterILB (m_SerialDevice, (ushort) m_WriteAddress, (ushort) m_ReadAddress, ((1.0 / (4.0 * m_BusFreq))), false, m_SetSpeed, DevSpeed, m_AbortEvent);
            }
            else if (hdw is PciDevice) {
                m_I2Cbus = new Addresses.I2C.I2CbusMasterPCI (m_Device as PciDevice, (int) m_WriteOffset.Value, (int) m_ReadOffset.Value, ((1.0 / (4.0 * m_BusFreq))), true, (int) Size);
            }
            hdw = null;
        }

        #endregion

        #region IEepromAddress Members

        public override void write (int byteCount, byte[] trgtPtr, int startOffset) {

            // Implementation of an eprom sequential write
            // Specifications of I2C Protocol say only first write will contain extra bytes based on
            //		clock rate... the next write will be a "junk" write which will just throw away any excess bytes.

            // Calculate the number of bytes to the page boundry

            int bytesToWrite = PageSize - (startOffset % PageSize);
            // Index into trgtPtr, kept apart from startOffset, which is the chip address.
            int currentOffset = 0;
            m_I2Cbus.SetupI2Cbus ();
            try { 
                // Loop through the buffer copying to the hardware
                while (byteCount > 0) {
                    // Detect if the total size goes past a page boundry,
                    //		If so throttle down the number of bytes to be on a proper page boundry

                    if (bytesToWrite > byteCount)
                        bytesToWrite = byteCount;

                    // write the page
                    doWrite (new ArraySegment<byte> (trgtPtr, currentOffset, bytesToWrite), (ushort) startOffset);

                    // advance the pointer n the buffer, offset to entire buffer, and the byte count to write
                    currentOffset += bytesToWrite;
                    startOffset += bytesToWrite;
                    byteCount -= bytesToWrite;

                    // force the next write to be the entire write page.
                    bytesToWrite = PageSize;
                    // The chip ignores the bus while it commits a page, so the next page must wait
                    // for it to acknowledge again.
                    pollForAck ();
                }
            } catch {
                // On any failure release the bus with a stop and shut the driver down before
                // rethrowing, so the next call starts clean.
                m_I2Cbus.SendStop ();
                m_I2Cbus.ShutdownI2Cbus ();
                throw;
            }

            // The process has completed, shutdown the driver
            m_I2Cbus.ShutdownI2Cbus ();
        }

        /// <summary>
        /// Random read: a dummy write sets the internal address, then a repeated start switches to
        /// read. Data always lands from trgtPtr[0]; byteCount must be at least 1 or trgtPtr[-1]
        /// throws.
        /// </summary>
        public override void read (int byteCount, byte[] trgtPtr, int startOffset) {
            m_I2Cbus.SetupI2Cbus ();
            try { 
                m_I2Cbus.SendStart ();
                // Read takes the chip-select bits from Control, while write and polling use
                // m_SlaveAddress.
                m_I2Cbus.SendByte ((byte)(AddressByteMask | I2CbusMaster.SlaveAddress ((Control & SlaveAddressMask)) | 0));
                m_I2Cbus.ReceiveAck ();
                // Two address bytes, high first; a 12-bit offset needs both.
                m_I2Cbus.SendByte ((byte)((ushort) startOffset >> 8));
                m_I2Cbus.ReceiveAck ();
                m_I2Cbus.SendByte ((byte)(startOffset));
                m_I2Cbus.ReceiveAck ();

                // Send start a second time and then we are read to read off the data 
                m_I2Cbus.SendStart ();
                m_I2Cbus.SendByte ((byte)(AddressByteMask | I2CbusMaster.SlaveAddress ((Control & SlaveAddressMask)) | 1));
                m_I2Cbus.ReceiveAck ();
                // Every byte but the last is acknowledged so the chip keeps sending.
                for (int l = 0; l < (byteCount - 1); l++) {
                    trgtPtr [l] = m_I2Cbus.GetByte ();
                    m_I2Cbus.SendAck ();
                }
                trgtPtr [byteCount - 1] = m_I2Cbus.GetByte ();

                // send a null ack to mark the end of the read
                m_I2Cbus.NullAck ();
                // The last byte is not acknowledged, which tells the chip the read is over before
                // the stop.
                m_I2Cbus.SendStop ();
            } catch {
                m_I2Cbus.SendStop ();
                m_I2Cbus.ShutdownI2Cbus ();
                throw;
            }
            m_I2Cbus.ShutdownI2Cbus ();
        }

        #endregion

        #region Eeprom private methods

        /// <summary>
        /// Sends one page write. The segment must not cross a page boundary, or the chip wraps
        /// within the page and overwrites its start.
        /// </summary>
        private void doWrite (ArraySegment<byte> srcPtr, ushort startAddress) {
            m_I2Cbus.SendStart ();
            m_I2Cbus.SendByte ((byte)(AddressByteMask | I2CbusMaster.SlaveAddress ((m_SlaveAddress & SlaveAddressMask)) | 0));
            m_I2Cbus.ReceiveAck ();
            m_I2Cbus.SendByte ((byte)(startAddress >> 8));
            m_I2Cbus.ReceiveAck ();
            m_I2Cbus.SendByte ((byte)(startAddress));
            m_I2Cbus.ReceiveAck ();
            for (int l = 0; l < srcPtr.Count; l++) {
                m_I2Cbus.SendByte (srcPtr.Array [l + srcPtr.Offset]);
                m_I2Cbus.ReceiveAck ();
			
            }
            m_I2Cbus.SendStop ();

        }

        /// <summary>
        /// Sends the address byte until the chip acknowledges. A failure after the 1 ms timer has
        /// expired stops retrying and returns without raising an error.
        /// </summary>
        private void pollForAck () {

            // Poll the I2C-bus for the Ack bit of the previous write operation
            bool tryAgain;
            bool firstFailCheck = false;
            DelayTimer PollTimeoutTimer = new DelayTimer (1);

            // Allow 1 ms of time before aborting this operation
            do {
                tryAgain = false;
                try {
                    m_I2Cbus.SendStart ();
                    m_I2Cbus.SendByte ((byte)(AddressByteMask | I2CbusMaster.SlaveAddress ((m_SlaveAddress & SlaveAddressMask)) | 0));
                    m_I2Cbus.ReceiveAck ();
                } catch {
                    // Retry only while no failure has yet come after the timeout.
                    if (!firstFailCheck)
                        tryAgain = true;
                    if (PollTimeoutTimer.DelayDone ())
                        firstFailCheck = true;
                }
            } while (tryAgain);
        }

        #endregion
    }
}
