/*
 * An OSC client's id, name, address and port.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class OscClient
    {
        public int OscClientId { get; set; }
        public string? Name { get; set; }
        public string? Address { get; set; }
        public int Port { get; set; }
    }
}
