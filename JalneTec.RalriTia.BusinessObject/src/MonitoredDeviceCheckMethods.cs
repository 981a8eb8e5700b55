/*
 * Ways to check a monitored device: ping, Art-Net poll or USB presence.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum MonitoredDeviceCheckMethods
    {
        Unknown,
        Ping,
        ArtNetPoll,
        UsbPresence,
    }
}
