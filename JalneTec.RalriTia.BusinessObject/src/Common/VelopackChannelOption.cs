/*
 * Immutable pairing of an update channel name with its description.
 */
namespace JalneTec.RalriTia.Common
{
    public record VelopackChannelOption(string Channel, string Description);
}
