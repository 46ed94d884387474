// Stand-in for the physics framework's polled delay timer (Agilent.Physics.Timing), which is not
// available here. Only the members the library calls exist; the timer really measures time.
using System.Diagnostics;

namespace Agilent.Physics.Timing
{
    /// <summary>
    /// A polled timer: SetDelay starts a delay, DelayDone tells whether it has run out.
    /// </summary>
    public class DelayTimer
    {
        private readonly Stopwatch m_Watch = new Stopwatch();
        private double m_DelaySeconds;

        /// <summary>
        /// Creates a timer whose delay has already run out.
        /// </summary>
        public DelayTimer()
        {
            SetDelay(0);
        }

        /// <summary>
        /// Creates a timer and starts a delay of the given length.
        /// </summary>
        public DelayTimer(double seconds)
        {
            SetDelay(seconds);
        }

        /// <summary>
        /// Starts a new delay of the given length from now.
        /// </summary>
        public void SetDelay(double seconds)
        {
            m_DelaySeconds = seconds;
            m_Watch.Restart();
        }

        /// <summary>
        /// Pushes the end of the running delay out by the given time.
        /// </summary>
        public void ExtendDelay(double seconds)
        {
            m_DelaySeconds += seconds;
        }

        /// <summary>
        /// True once the delay has passed.
        /// </summary>
        public bool DelayDone()
        {
            return m_Watch.Elapsed.TotalSeconds >= m_DelaySeconds;
        }
    }
}
