/*
 * A peripheral built from a discovered network device, always with a Network connection.
 */
using JalneTec.WelvaLio.Contract;

namespace JalneTec.RalriTia.BusinessObject
{
    public class PeripheralDevice
    {
        public PeripheralDevice(DiscoverDevice device)
        {
            // The long name is used, and the short name only when the long name is null.
            Name = device.LongName ?? device.ShortName;
            Connection = PeripheralDeviceConnections.Network;
            // Null when the discovered device has no IP address.
            Address = device.IPAddress?.ToString();
        }

        public string? Name { get; set; }
        public PeripheralDeviceConnections Connection { get; set; }
        public string? Address { get; set; }
    }
}
