/*
 * Collects bus-related constants: a 32-word buffer length, state masks, three flag bits and a
 * default clock of 33 MHz. Every state mask fits within the 0x1F field, and the flag bits 0x20,
 * 0x40 and 0x80 lie above it without overlapping.
 */
using System;

namespace HwMgr.Addresses
{
    public class PcsBits
    {
        public const Int32 BufWordLen      = 32;
        public const Int32 BusPcsMask      = 0x1F;
        public const Int32 BusIdleMask     = 0xF;
        public const Int32 BusSlctMask     = 0xE;
        public const Int32 BusCtrlMask     = 0xD;
        public const Int32 BusDataMask     = 0x1B;
        public const Int32 BusDataMaskNoXclk = 0x0B;
        public const Int32 BusDirMask      = 0x20;
        public const Int32 BusPauseMask    = 0x40;
        public const Int32 BusContMask     = 0x80;

        public const Int32 DefClockFreq    = 33000000;
    }
}
