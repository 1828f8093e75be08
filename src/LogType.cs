/*
 * Names the kind of log an event log entry belongs to.
 */
namespace DalnoVan.Logging.EventLogging
{
    public enum LogType
    {
        NetworkLog,
        EMail
    }
}
