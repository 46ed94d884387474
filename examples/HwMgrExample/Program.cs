/*
 * Builds the hardware manager from the device file named by the first argument, prints the build
 * errors and the names of all latches and EEPROM latches, then writes the parsed value to the
 * latch named by the second argument and prints it beside what the latch then reads. It ends by
 * printing each board header, returning 1 when fewer than three arguments are given or the latch
 * is not found, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using HwMgr;
using HwMgr.Devices;
using HwMgr.Latches;

namespace HwMgrExample
{
    /// <summary>
    /// Builds a device file in simulation, lists its latches, writes one latch and reads it back,
    /// then lists the board headers.
    /// Usage: HwMgrExample DEVICE_FILE LATCH VALUE (VALUE is decimal, or hex with 0x).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: HwMgrExample DEVICE_FILE LATCH VALUE");
                return 1;
            }

            HardwareManager manager = HardwareManager.Instance;
            manager.Build(args[0], new string[0], true, null, 0);

            // Build errors are only listed; the run goes on with whatever latches were built.
            Console.WriteLine("Errors: {0}", manager.ErrorList.Count);
            foreach (string error in manager.ErrorList)
            {
                Console.WriteLine("  " + error);
            }

            Console.WriteLine("Latches:");
            foreach (Latch latch in manager.Latches)
            {
                Console.WriteLine("  " + latch.Name);
            }
            Console.WriteLine("EEPROM latches:");
            foreach (EepromLatch latch in manager.EepromLatches)
            {
                Console.WriteLine("  " + latch.Name);
            }

            Latch target = manager.GetLatch(args[1]);
            if (target == null)
            {
                Console.WriteLine("No latch named " + args[1]);
                return 1;
            }
            // Only a lowercase 0x prefix selects hex, so "0x1F" and "31" both give 31.
            ulong value = args[2].StartsWith("0x") ? Convert.ToUInt64(args[2].Substring(2), 16)
                                                   : UInt64.Parse(args[2]);
            target.Value = value;
            // Value is read again after the write, so the printout shows what the latch holds next
            // to what was sent.
            Console.WriteLine("{0}: set 0x{1:X}, read 0x{2:X}", target.Name, value, target.Value);

            Console.WriteLine("Board headers:");
            List<ManagedEepromHeader> headers = manager.GetEepromHeaders();
            // A null list prints nothing after the heading.
            if (headers != null)
            {
                foreach (ManagedEepromHeader header in headers)
                {
                    Console.WriteLine("  {0} bus {1} slot {2} sub {3} {4} id {5}: {6}", header.LatchName, header.Bus,
                                      header.Slot, header.SubAddress, header.AssemblyName, header.HardwareIdString,
                                      header.HeaderString);
                }
            }
            return 0;
        }
    }
}
