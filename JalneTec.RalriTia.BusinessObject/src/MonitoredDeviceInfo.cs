/*
 * A monitored device's id, required device key, optional name and enabled flag.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class MonitoredDeviceInfo
    {
        public int MonitoredDeviceId { get; set; }
        public string DeviceKey { get; set; } = null!;
        public string? Name { get; set; }
        public bool Enabled { get; set; }
    }
}
