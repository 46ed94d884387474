// Stand-in for the physics framework's logging facade (Agilent.Physics.Logging), which is not
// available here. Only the members the library calls exist; messages go to System.Diagnostics
// tracing.
using System.Diagnostics;

namespace Agilent.Physics.Logging
{
    /// <summary>
    /// Static trace facade: Trace writes through a TraceSource, PostToLog writes an event-log style
    /// entry to the same source.
    /// </summary>
    public static class PhysicsTrace
    {
        /// <summary>
        /// Signature of the handlers told about a change of the trace level.
        /// </summary>
        public delegate void TraceLevelMonitor(SourceLevels level);

        private static readonly TraceSource m_Source = new TraceSource("Agilent.Physics", SourceLevels.All);

        /// <summary>
        /// Raised when the trace level changes.
        /// </summary>
        public static event TraceLevelMonitor TraceLevelChanged;

        /// <summary>
        /// Writes one trace message of the given type.
        /// </summary>
        public static void Trace(TraceEventType type, string message)
        {
            m_Source.TraceEvent(type, 0, message);
        }

        /// <summary>
        /// Posts a message meant for the system log; the entry type maps onto the trace type.
        /// </summary>
        public static void PostToLog(EventLogEntryType type, string message)
        {
            TraceEventType traceType = TraceEventType.Information;
            if (type == EventLogEntryType.Error || type == EventLogEntryType.FailureAudit)
            {
                traceType = TraceEventType.Error;
            }
            else if (type == EventLogEntryType.Warning)
            {
                traceType = TraceEventType.Warning;
            }
            m_Source.TraceEvent(traceType, 0, message);
        }
    }
}
