/*
 * Host details about the device: supervisor and OS versions, device name, VPN enabled and
 * connected flags, tags and the app commit id.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class HostInfo
    {
        public string? SupervisorVersion { get; set; }

        public string? OSVersion { get; set; }

        public string? DeviceName { get; set; }

        public bool VpnEnabled { get; set; }

        public bool VpnConnected { get; set; }

        public IDictionary<string, string>? Tags { get; set; }

        public string? AppCommitId { get; set; }
    }
}
