/*
 * Writes warnings through Trace.TraceWarning to whatever trace listeners are configured.
 */
using System.Diagnostics;

namespace DalnoVan.Logging
{
    public static class LoggerService
    {
        public static void LogWarning(string message)
        {
            Trace.TraceWarning(message);
        }
    }
}
