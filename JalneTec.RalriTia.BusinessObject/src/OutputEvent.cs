/*
 * An output event's settings, with a helper that turns Address into an IPAddress for sending.
 */
using System.Net;

namespace JalneTec.RalriTia.BusinessObject
{
    public class OutputEvent
    {
        public int OutputEventId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
        public bool Enabled { get; set; }
        public OutputEventTypes Type { get; set; }
        public string? Address { get; set; }
        public int Port { get; set; }
        public string? Payload { get; set; }
        public int UniverseId { get; set; }

        /// <summary>
        /// Address as an IP, resolving a host name to its first address; null when neither works.
        /// </summary>
        public IPAddress? GetDestinationAsIP()
        {
            if (string.IsNullOrEmpty(Address))
                return null;
            // A literal IPv4 or IPv6 address is returned without any lookup.
            if (IPAddress.TryParse(Address, out var ip))
                return ip;
            try
            {
                // A blocking DNS lookup that keeps only the first address, which may be IPv4 or
                // IPv6. An empty answer gives null.
                return Dns.GetHostAddresses(Address).FirstOrDefault();
            }
            catch (System.Net.Sockets.SocketException)
            {
                // Only socket errors are turned into null here; other exceptions still propagate.
                return null;
            }
        }
    }
}
