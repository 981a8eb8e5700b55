/*
 * Settings for one network interface: DHCP, or a static address with a netmask prefix length such
 * as 24 and a gateway, plus an optional host name override.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class NetworkInterfaceSettings
    {
        public string? InterfaceName { get; set; }

        public bool UseDHCP { get; set; }

        public string? Address { get; set; }

        public int NetmaskLength { get; set; }

        public string? Gateway { get; set; }

        public string? OverrideHostName { get; set; }
    }
}
