/*
 * Names what the client was doing when an event log entry was written.
 */
namespace DalnoVan.Logging.EventLogging
{
    public enum LogAction
    {
        CommunicationWithServer,
        EMail
    }
}
