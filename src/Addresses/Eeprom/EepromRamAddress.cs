using HwMgr.Addresses.Serial;
using HwMgr.Devices;
using System;

namespace HwMgr.Addresses.Eeprom
{
    /// <summary>
    /// This is the base class for Serial Address classes that support interaction with EEPROM.
    /// It keeps the EEPROM content in a RAM image sized by the EEPROM part.
    /// </summary>
    public class EepromRamAddress : EepromAddress
    {
        private readonly EepromPart eeProm;
        private byte[] data;

        protected EepromRamAddress(HardwareDevice devIn, System.Threading.EventWaitHandle abortHandle, EepromPart part)
            : base(devIn, abortHandle)
        {
            eeProm = part;
            // The RAM image holds one byte for each address, 0..MaxByteAdrs.
            data = new byte[eeProm.MaxByteAdrs + 1];
        }

        public override int MaxAddress { get { return eeProm.MaxByteAdrs; } }

        public override void write(int byteCount, byte[] srcPtr, int startOffset)
        {
            // The source is read from index 0 and written at startOffset in the image;
            // out-of-range copies throw.
            System.Buffer.BlockCopy(srcPtr, 0, data, startOffset, byteCount);
        }

        public override void read(int byteCount, byte[] trgtPtr, int startOffset)
        {
            // Data is read from startOffset in the image into the target starting at index 0.
            System.Buffer.BlockCopy(data, startOffset, trgtPtr, 0, byteCount);
        }
    }
}
