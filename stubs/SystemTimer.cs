// Stand-in for the physics framework's system timer (Agilent.Physics.Timing), which is not
// available here. Only the member the library calls exists.
using System;
using System.Threading;

namespace Agilent.Physics.Timing
{
    /// <summary>
    /// Blocking waits.
    /// </summary>
    public static class SystemTimer
    {
        /// <summary>
        /// Blocks the calling thread for the given number of seconds.
        /// </summary>
        public static void Tarry(double seconds)
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
        }
    }
}
