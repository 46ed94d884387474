/*
 * Drives an M25P40 flash over SBUS by reusing AT45DB642DEepromAddress with an EepromM25P40 part
 * and replacing the write, status and completion steps. Each single command is sent as a
 * three-pack buffer (header, address and direction pack carrying the bit width, command in
 * data[2]) with a blocking write. Init must run first: it wakes the part, enables writes and
 * writes a zero status byte. A data write reads the whole chip, patches the image, bulk-erases and
 * writes the full image back, then waits by polling the status register.
 */
using HwMgr.Addresses.Serial;
using HwMgr.Devices;
using Agilent.Physics.Timing;
using System;
using System.Linq;

namespace HwMgr.Addresses.Eeprom
{
	/// <summary>
	/// This class implements interactions with a Numonyx M25P40 PEROM.
	/// It generalizes other parts derived from EepromPart that we support.
	/// </summary>
    [XmlType("M25P40")]
    [SimulationType(typeof(M25P40VirtualEepromAddress))]
    public class M25P40EepromAddress : AT45DB642DEepromAddress
    {
        public M25P40EepromAddress(HardwareDevice devIn, System.Threading.EventWaitHandle abortHandle)
            : base(devIn, abortHandle, new EepromM25P40())
        {
            // These base-class fields are set after the base constructor runs, so they take the
            // place of any value it gave them.
            adrsBits = 24;
            m_CommandMultiplier = 1;
            m_PageDivider = 4;
        }

        /// <summary>
		/// Pick up the settings from a parameterized instantiation.
		/// If that is not available, access the embedded C# constants.
		/// </summary>
        public override void Init()
        {
            // The pause count converts 5e-3 s into SBUS delay operations at DevSpeed. WriteEnable
            // is sent before WriteStatus(0) writes a zero status byte.
            AddressInit();

            // pauses for >1000 volle cycles because of flash memory speed
            pauseCount = (ushort)SerialAddress.SBusDelayCount(5e-3, DevSpeed);

            /* Release the flash memory if necessary */
            ReleaseFromPowerDown();
            WriteEnable();
            WriteStatus(0);
        }

        protected virtual void ReleaseFromPowerDown()
        {
            // Only an EepromM25P40 part has a release code, so for any other part this method
            // sends nothing.
            if (m_Part is EepromM25P40)
            {
                using (SpieDataBuffer<WordPack> spiWrite = new SpieDataBuffer<WordPack>(3))
                {
                    SetupHeader(spiWrite, 3);

                    // With CmdWidth 8, the address pack announces an 8-bit transfer, which is just
                    // the command code in data[2].
                    SetupAddressAndDirection(spiWrite, (ushort)m_Part.CmdWidth, false, false);

                    spiWrite.data[2].dataVal = (ushort)((EepromM25P40)(m_Part)).ReleaseCmd;

                    SetupBlockingIo();
                    try
                    {
                        BufferMgr.WriteWait(spiWrite, spiWrite.Size, BufferIoCtrl, -1);
                    }
                    catch (Exception e)
                    {
                        SerialAddressBufferMgr.TimeStampRuntimeError("M25P40EepromAddress.WriteDisable, " + e.Message);
                    }
                }
            }
        }

        protected virtual void WriteEnable()
        {
            using (SpieDataBuffer<WordPack> spiWrite = new SpieDataBuffer<WordPack>(3))
            {
                SetupHeader(spiWrite, 3);

                SetupAddressAndDirection(spiWrite, (ushort)m_Part.CmdWidth, false, false);

                spiWrite.data[2].dataVal = (ushort)m_Part.WriteEnableCmd;

                SetupBlockingIo();
                try
                {
                    BufferMgr.WriteWait(spiWrite, spiWrite.Size, BufferIoCtrl, -1);
                }
                catch (Exception e)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("M25P40EepromAddress.WriteEnable, " + e.Message);
                }
            }
        }

        protected virtual void BulkErase()
        {
            // The write enable is sent first, even when the part is not an EepromM25P40 and no
            // erase follows.
            WriteEnable();

            if (m_Part is EepromM25P40)
            {
                using (SpieDataBuffer<WordPack> spiWrite = new SpieDataBuffer<WordPack>(3))
                {
                    SetupHeader(spiWrite, 3);

                    SetupAddressAndDirection(spiWrite, (ushort)m_Part.CmdWidth, false, false);

                    spiWrite.data[2].dataVal = (ushort)((EepromM25P40)(m_Part)).BulkEraseCmd;

                    SetupBlockingIo();

                    try
                    {
                        BufferMgr.WriteWait(spiWrite, spiWrite.Size, BufferIoCtrl, -1);
                        // WaitForWriteDone runs only if WriteWait returned without throwing.
                        WaitForWriteDone();
                    }
                    catch (Exception e)
                    {
                        SerialAddressBufferMgr.TimeStampRuntimeError("M25P40EepromAddress.BulkErase, " + e.Message);
                    }
                }
            }
        }

        #region EepromAddress interface implementation

        protected override void WriteData(int byteCount, byte[] srcPtr, int startOffset)
        {
            // Every data write erases the whole chip first, so the chip is read before the erase
            // and written back whole, with the new data in its range.
            byte[] image = new byte[m_Part.MaxByteAdrs + 1];
            // For example, writing 4 bytes at offset 100 reads all 524288 bytes, copies
            // srcPtr[0..3] into image[100..103], erases the chip and rewrites everything, so every
            // call costs a full read, erase and write whatever byteCount is.
            read(image.Length, image, 0);
            Buffer.BlockCopy(srcPtr, 0, image, startOffset, byteCount);
            BulkErase();
            // base.WriteData receives the whole image from offset 0, not the caller's range.
            base.WriteData(image.Length, image, 0);
        }

        protected override void WaitForWriteDone()
        {
            byte present = 0;

            do
            {
                // The 5 ms wait comes before the first status read, so even an idle part costs at
                // least one pause.
                SystemTimer.Tarry(5e-3);
                present = ReadStatus();

                // Only bit 0 is tested: a status of 0x03 keeps polling, while 0x02 ends the loop.
                // The loop has no count limit and ends only when bit 0 reads zero.
                present &= 1;
            }
            while (0 != present);
        }

        protected override void WriteStatus(byte value)
        {
            using (SpieDataBuffer<WordPack> spiWrite = new SpieDataBuffer<WordPack>(3))
            {
                SetupHeader(spiWrite, 3);

                // The width is CmdWidth + 8 = 16 because the status byte follows the command in
                // the same word. With WriteStatusCmd 1 and value 0, data[2] is (1 << 8) | 0 = 256.
                SetupAddressAndDirection(spiWrite, (ushort)(m_Part.CmdWidth + 8), false, false);

                spiWrite.data[2].dataVal = (ushort)((m_Part.WriteStatusCmd << 8) | value);

                SetupBlockingIo();
                try
                {
                    BufferMgr.WriteWait(spiWrite, spiWrite.Size, BufferIoCtrl, -1);
                }
                catch (Exception e)
                {
                    SerialAddressBufferMgr.TimeStampRuntimeError("M25P40EepromAddress.WriteStatus, " + e.Message);
                }
            }
        }

        #endregion
    }
}
