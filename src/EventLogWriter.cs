/*
 * Writes error and warning entries as single Trace lines holding the type and action, the message
 * and the exception. Nothing goes to a Windows event log.
 */
using System;
using System.Diagnostics;

namespace DalnoVan.Logging.EventLogging
{
    /// <summary>
    /// Writes the client's event log entries to System.Diagnostics.Trace.
    /// </summary>
    public static class EventLogWriter
    {
        public static void WriteError(string message, Exception exception, LogAction action, LogType type)
        {
            // A null exception formats as empty text.
            Trace.TraceError("{0}/{1}: {2} {3}", type, action, message, exception);
        }

        public static void WriteWarning(string message, Exception exception, LogAction action, LogType type)
        {
            Trace.TraceWarning("{0}/{1}: {2} {3}", type, action, message, exception);
        }
    }
}
