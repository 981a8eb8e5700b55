// Replaces the network adapter listing of Haukcode.Network.
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Haukcode.Network;

public static class Utils
{
    /// <summary>
    /// The machine's Ethernet and wireless adapters with their IPv4 addresses; with onlyUp, only those that are up.
    /// </summary>
    public static IList<NetworkAdapter> GetCommonAdapters(bool onlyUp)
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(x => x.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
            .Where(x => !onlyUp || x.OperationalStatus == OperationalStatus.Up)
            .Select(x => new NetworkAdapter
            {
                Id = x.Id,
                Name = x.Name,
                Type = x.NetworkInterfaceType,
                AllIpv4Addresses = x.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address)
                    .ToList()
            })
            .ToList();
    }
}
