/*
 * Describes a serial data buffer header in sequential layout for marshalling: packet count and
 * size, two flags each marshalled as a one-byte bool, and a baud rate.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace HwMgr.Addresses
{
    [SuppressMessage ("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Scope = "type", Target = "HwMgr.Addresses.SpieDataHeader")]
    [StructLayout (LayoutKind.Sequential)]
    public struct SpieDataHeader
    {
        public int packetCount;
        public int packetSize;
        [MarshalAs (UnmanagedType.U1)]
        public bool useDTL;
        [MarshalAs (UnmanagedType.U1)]
        public bool useDSCKL;
        public uint baudRate;
    }
}
