/*
 * Contract for self-updating through Velopack. Every release query or apply call takes a channel
 * name, and GetEffectiveChannel derives that name from the configured one.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalneTec.RalriTia.BusinessObject.Interfaces
{
    public interface IVelopackUpdateService
    {
        bool IsSupportedPlatform { get; }
        bool IsInstalled { get; }
        string CurrentVersion { get; }
        string GetEffectiveChannel(string configuredChannel);
        Task<IList<Release>> GetReleasesAsync(string channel);
        Task ApplyReleaseAsync(string channel, long releaseId);
        Task<bool> ApplyLatestIfAvailableAsync(string channel);
    }
}
