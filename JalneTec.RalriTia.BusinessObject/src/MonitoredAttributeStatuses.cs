/*
 * Health states for a monitored attribute; Unknown is the zero default.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum MonitoredAttributeStatuses
    {
        Unknown,
        Healthy,
        Drifted,
        Disconnected,
        OutOfRange,
        Missing,
    }
}
