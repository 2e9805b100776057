/*
 * A subclass of NLog's Logger that adds no members.
 */
using NLog;

namespace EGoogleContactsReplicator
{
    public class ELogger : NLog.Logger
    {
    }
}
