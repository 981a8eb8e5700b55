/*
 * Device kinds for discovery; Unknown, with value 0, is the only member.
 */
namespace JalneTec.WelvaLio.Contract
{
    public enum DiscoverDeviceTypes
    {
        Unknown,
    }
}
