using System;
using System.Threading;
using HwMgr.Addresses.Usb;
using HwMgr.Devices;

namespace HwMgr.Addresses.Eeprom
{
    /// <summary>
    /// EEPROM behind the SCPI interface of a WinUSB controller. Each "SYST:RD addr?" request
    /// returns one block of up to MAX_PACKET_SIZE bytes starting at addr, so a read is made of
    /// block requests. The size element gives the EEPROM size in bytes. No controller command
    /// writes the memory, so it is read-only here.
    /// </summary>
    public class WinUsbEepromBlockAddress : WinUsbAddress, IEepromAddress
    {
        /// <summary>
        /// Highest byte offset, Size - 1, set in Init.
        /// </summary>
        protected int m_EeMaxAddress;

        public WinUsbEepromBlockAddress(HardwareDevice devIn, EventWaitHandle abortHandle)
            : base(devIn, abortHandle)
        {
        }

        public override AccessType DefaultAccess
        {
            get { return AccessType.ReadOnly; }
        }

        public virtual int MaxAddress
        {
            get { return m_EeMaxAddress; }
        }

        /// <summary>
        /// A USB device has no bus slot; 0 as for the other USB EEPROM addresses.
        /// </summary>
        public virtual int SlotValue
        {
            get { return 0; }
        }

        public EepromAddress.BusType AddressBusType
        {
            get { return EepromAddress.BusType.Usb; }
        }

        public override void Init()
        {
            base.Init();
            m_EeMaxAddress = (int)Size - 1;
        }

        public virtual EepromAddress.Status GetStatus()
        {
            return EepromAddress.Status.StatusDefault;
        }

        /// <summary>
        /// Reads byteCount bytes from startOffset into trgtPtr from index 0, one block request at
        /// a time. A failed or empty reply throws, so the latch reports the read as failed.
        /// </summary>
        public virtual void read(int byteCount, byte[] trgtPtr, int startOffset)
        {
            byte[] block = new byte[MAX_PACKET_SIZE];
            int done = 0;
            while (done < byteCount)
            {
                string command = String.Format("SYST:RD {0:X}?", startOffset + done);
                int bytesRead;
                if (!m_UsbDevice.Send(command, command.Length, m_WritePipe, m_AbortHandle)
                    || !m_UsbDevice.Receive(block, MAX_PACKET_SIZE, out bytesRead, m_ReadPipe, m_AbortHandle)
                    || (bytesRead <= 0))
                {
                    throw new HardwareManagerException(String.Format("WinUsbEepromBlockAddress::read failed at offset {0:X}", startOffset + done));
                }
                int count = Math.Min(bytesRead, byteCount - done);
                Buffer.BlockCopy(block, 0, trgtPtr, done, count);
                done += count;
            }
        }

        public virtual void write(int byteCount, byte[] srcPtr, int startOffset)
        {
            throw new NotSupportedException("WinUsbEepromBlockAddress::write, the EEPROM is read-only over WinUSB");
        }

        /// <summary>
        /// EEPROM contents go through read; a single-value read gives 0 as EepromAddress does.
        /// </summary>
        protected override void doRead(out ulong rtrn)
        {
            rtrn = 0;
        }

        protected override void doWrite(ulong value)
        {
            throw new NotSupportedException("WinUsbEepromBlockAddress::doWrite, the EEPROM is read-only over WinUSB");
        }
    }
}
