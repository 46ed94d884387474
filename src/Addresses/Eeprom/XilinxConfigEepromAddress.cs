/*
 * Shifts JTAG data to and from a configuration EEPROM over a serial bus through the EEPROM read
 * and write signature, whose third argument here is a bit count rather than an offset. Both
 * directions build their words with FormatXmitBuffer, which walks the byte array from its last
 * byte downward into 16-bit packs after two leading setup packs. A write of four bytes with a zero
 * bit count is a timed pause instead of a shift. Bus errors in either direction are logged, not
 * rethrown.
 */
using System;
using System.Threading;
using HwMgr.Addresses.Serial;
using HwMgr.Devices;

namespace HwMgr.Addresses.Eeprom
{
    [XmlType ("XilinxConfigEeprom")]
    [SimulationType (typeof (XilinxConfigEepromVirtualAddress))]
    public class XilinxConfigEepromAddress : EepromAddress
    {
        #region private fields

        private int m_MaxByteCount;

        #endregion

        #region public fields

        public const int XILINXCONFIGEEPROM_MAXBYTES = 7000;

        #endregion

        #region private constants

        protected const int ExitTdiLen = 1;
        protected const int JTAGcmdLen = 1;
        protected const int JTAGcmdWidth = 2;
        protected const int OneMHz = 1000000;

        #endregion

        #region constructor

        public XilinxConfigEepromAddress (HardwareDevice hdwIn, EventWaitHandle abortHandle) : base (hdwIn, null) {
            // The limit is ten times XILINXCONFIGEEPROM_MAXBYTES, 70000, and MaxAddress returns it
            // unchanged.
            m_MaxByteCount = XilinxConfigEepromAddress.XILINXCONFIGEEPROM_MAXBYTES * 10;
        }

        #endregion

        #region properties

        public override int MaxAddress {
            get { return m_MaxByteCount; }
        }

        #endregion

        #region SerialDevice IEepromAddress Members

        /// <summary>
        /// Reads back one 16-bit word per pack sent and fills jtagData from its last index
        /// downward; a negative bit count throws ArgumentException.
        /// </summary>
        public override void read (int byteCount, byte[] jtagData, int jtagDataBitCount) {
            if (jtagDataBitCount >= 0) {
                SpieDataBuffer<WordPack> readBuffer;
                int numPacks, dataBytes;
                FormatXmitBuffer (byteCount, jtagData, jtagDataBitCount, out readBuffer, out numPacks, out dataBytes);

                ushort[] byteValues = new ushort[numPacks];
                SetupBlockingIo ();
                try {
                    // The receive length is in bytes, two per pack; on failure the error is logged
                    // and jtagData is left untouched.
                    BufferMgr.ReadWait (readBuffer, readBuffer.Size, byteValues, (uint) (numPacks * 2), BufferIoCtrl, -1);
                } catch (Exception ex) {
                    byteValues = null;
                    readBuffer = null;

                    // On error, get out of the read command gracefully
                    // Log the error.
                    SerialAddressBufferMgr.TimeStampRuntimeError ("XilinxConfigEepromAddress::read, " + ex.Message);
                    return;
                }

                // parse the readback buffer
                int byteIdx = byteCount - 1; // start at the end of the returned data
                int bufIdx = 2; // first two returns are bogus
                jtagData [byteIdx--] = (byte) byteValues [bufIdx++];

                // Each later word gives its low byte and, while dataBytes stays positive after its
                // decrement, its high byte too. Example: 16 bits and byteCount 5 give dataBytes 2
                // and six packs; word 2 fills index 4, word 3 fills 3 and 2, words 4 and 5 fill 1
                // and 0.
                for (int k = 3; k < numPacks; k++) {
                    jtagData [byteIdx--] = (byte) byteValues [bufIdx];
                    if (0 < --dataBytes) {
                        jtagData [byteIdx--] = (byte) (byteValues [bufIdx] >> 8);
                        --dataBytes;
                    }
                    bufIdx++;
                }

                // clean out the write buffer to make sure there is no residue command errors
                byteValues = null;
                readBuffer = null;
                return;
            }
            throw new ArgumentException ("XilinxConfigEepromAddress::read");
        }

        public override void write (int byteCount, byte[] jtagData, int jtagDataBitCount) {
            if ((jtagDataBitCount == 0) && (4 == byteCount)) {
                // The first four bytes as an Int32 divided by 1e6 give the pause passed to
                // DoSbusDelay, scaled by 1e6/DevSpeed below OneMHz: 2000 gives 0.002, or 0.004 at
                // a DevSpeed of 500000.
                double sleep = (double) (BitConverter.ToInt32 (jtagData, 0) / 1e+06);
                // adjust for sbus rate
                if (OneMHz > DevSpeed)
                    sleep *= (1e+06 / DevSpeed);
                DoSbusDelay (sleep, false);
                return;
            }
            if (jtagDataBitCount >= 0) {
                SpieDataBuffer<WordPack> writeBuffer;
                int numPacks, dataBytes;
                FormatXmitBuffer (byteCount, jtagData, jtagDataBitCount, out writeBuffer, out numPacks, out dataBytes);

                // transmit the data.  clear the xmit buffer after sending
                // it will be rebuilt later, before it's next use.
                try {
                    // The packs are sent without waiting; a send failure is only logged, so the
                    // caller sees no error.
                    BufferMgr.WriteNoWait (writeBuffer, writeBuffer.Size);
                } catch (Exception ex) {
                    // On error, get out of the read command gracefully
                    // Log the error.
                    SerialAddressBufferMgr.TimeStampRuntimeError ("XilinxConfigEepromAddress::write, " + ex.Message);
                }
                return;
            }
            throw new ArgumentException ("XilinxConfigEepromAddress::write");
        }

        /// <summary>
        /// With dataBytes = ceil(bits/8) and irByteCount = byteCount - dataBytes, numPacks is 2 +
        /// ceil(dataBytes/2) + irByteCount. Example: 40 bits and byteCount 8 give dataBytes 5,
        /// three data packs and numPacks 8; jtagData[7] goes to word 2, bytes 6 to 2 to the data
        /// packs, bytes 1 and 0 to the instruction packs.
        /// </summary>
        private void FormatXmitBuffer (int byteCount, byte[] jtagData, int jtagDataBitCount, out SpieDataBuffer<WordPack> ioBuf, out int numPacks, out int dataBytes) {
            System.UInt16 tmpByte;

            // convert the data in the byte array to a writeable buffer
            dataBytes = (jtagDataBitCount + 7) / 8;
            int irByteCount = (byteCount - dataBytes);
            int dByteCount = byteCount - 1;
            int dPackCount = (dataBytes + (JTAGcmdWidth - 1)) / JTAGcmdWidth;
            numPacks = JTAGcmdWidth + dPackCount + irByteCount;

            ioBuf = new SpieDataBuffer<WordPack> (numPacks);
            SetupHeader (ioBuf, numPacks);
            SetupAddressAndDirection (ioBuf, JTAGcmdWidth, false, false);

            // wieth 2, eip is Write Issue register, clear error bits
            int bufIdx = 2;
            if (0 >= irByteCount--) {
                ioBuf = null;
                throw new ArgumentException ("XilinxConfigEepromAddress::formatXmitBuffer");
            }
            ioBuf.data [bufIdx].dataVal = jtagData [dByteCount--];
            if (dPackCount > 0) {
                // Full packs carry 16 bits, 0x10 in the command's high byte; subtracting 16 per
                // pack leaves 1 to 16 bits for the final pack's high byte, which takes a second
                // byte only above 8.
                for (int ii = 1; ii < dPackCount; ii++) {
                    bufIdx++;
                    ioBuf.data [bufIdx].cmdVal = 0x10BB;
                    jtagDataBitCount -= 16;
                    ioBuf.data [bufIdx].dataVal = jtagData [dByteCount--];
                    tmpByte = jtagData [dByteCount--];
                    tmpByte <<= 8;
                    ioBuf.data [bufIdx].dataVal |= tmpByte;
                }
                bufIdx++;
                ioBuf.data [bufIdx].cmdVal = (ushort) ((jtagDataBitCount << 8) | (0x1B | 0x20));
                ioBuf.data [bufIdx].dataVal = jtagData[dByteCount--];
                if (jtagDataBitCount > 8) {
                    tmpByte = jtagData [dByteCount--];
                    tmpByte <<= 8;
                    ioBuf.data [bufIdx].dataVal |= tmpByte;
                }
            }

            // Setup the Instruction register
            if (0 < irByteCount--) {
                bufIdx++;
                ioBuf.data [bufIdx].cmdVal = (2 << 8) | 0x1B;
                ioBuf.data [bufIdx].dataVal = jtagData[dByteCount--];

                // The instruction section needs irByteCount to start at 3; 1 skips it, 2 or more
                // than 3 ends here in ArgumentException, and 0 or less already threw above.
                if ((irByteCount -= 1) != 0) {
                    ioBuf = null;
                    throw new ArgumentException ("XilinxConfigEepromAddress::formatXmitBuffer");
                }
                bufIdx++;
                ioBuf.data [bufIdx].cmdVal = (1 << 8) | (0x1B | 0x20);
                ioBuf.data [bufIdx].dataVal = jtagData [dByteCount];
            }
        }

        #endregion
    }
}
