// Replaces the network adapter description of Haukcode.Network.
using System.Net;
using System.Net.NetworkInformation;

namespace Haukcode.Network;

public class NetworkAdapter
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public NetworkInterfaceType Type { get; set; }

    public IList<IPAddress> AllIpv4Addresses { get; set; } = new List<IPAddress>();
}
