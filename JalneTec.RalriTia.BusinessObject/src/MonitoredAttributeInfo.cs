/*
 * A monitored attribute's id, required device key, optional name and enabled flag.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class MonitoredAttributeInfo
    {
        public int MonitoredAttributeId { get; set; }
        public string DeviceKey { get; set; } = null!;
        public string? Name { get; set; }
        public bool Enabled { get; set; }
    }
}
