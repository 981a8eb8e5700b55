/*
 * Wraps Velopack's UpdateManager. Each call builds a fresh manager for the feed and the chosen
 * channel, using the default channel when none is set, and allows downgrades, so the target may be
 * older than the running version. Listing and applying both check for an update first. A copy that
 * is not installed gets an empty list when listing and an exception when applying a given release.
 * A listed release is matched to the one being applied by an id built from its version.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Updates an app installed by Velopack from the release feed; a copy not installed by Velopack
/// (no VelopackApp has set the locator, as here) reports IsInstalled false and offers no releases.
/// </summary>
public class VelopackUpdateService(ILogger<VelopackUpdateService> logger) : IVelopackUpdateService
{
    private const string FeedUrl = "https://downloads.example/velopack";
    private const string DefaultChannel = "stable";

    private UpdateManager GetManager(string? channel) =>
        new(new SimpleWebSource(FeedUrl), new UpdateOptions { ExplicitChannel = GetEffectiveChannel(channel), AllowVersionDowngrade = true });

    public bool IsSupportedPlatform => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();

    /// <summary>
    /// The &amp;&amp; chain stops before any manager is built on an unsupported platform or when no
    /// locator is set.
    /// </summary>
    public bool IsInstalled => IsSupportedPlatform && VelopackLocator.IsCurrentSet && GetManager(null).IsInstalled;

    /// <summary>
    /// Empty when the app is not installed or when the manager reports no version.
    /// </summary>
    public string CurrentVersion => IsInstalled ? GetManager(null).CurrentVersion?.ToString() ?? string.Empty : string.Empty;

    public string GetEffectiveChannel(string? configuredChannel) => string.IsNullOrEmpty(configuredChannel) ? DefaultChannel : configuredChannel;

    public async Task<IList<Release>> GetReleasesAsync(string channel)
    {
        // At most one release is listed, the full release the check targets. None is listed when
        // the app is not installed or the check finds no update.
        var update = IsInstalled ? await GetManager(channel).CheckForUpdatesAsync() : null;
        if (update == null)
            return [];

        var asset = update.TargetFullRelease;
        // The id comes from the version, so 2.3.4 gives 2,003,004. The channel is given back as
        // the effective one, so a null channel reads as the default.
        return [new Release { Id = ReleaseId(asset), Version = asset.Version.ToString(), Channel = GetEffectiveChannel(channel), ReleaseNotes = asset.NotesMarkdown ?? string.Empty }];
    }

    public async Task ApplyReleaseAsync(string channel, long releaseId)
    {
        var manager = GetManager(channel);
        var update = IsInstalled ? await manager.CheckForUpdatesAsync() : null;
        // The check is repeated here, so an id listed earlier fails if the feed's target has
        // changed since then.
        if (update == null || ReleaseId(update.TargetFullRelease) != releaseId)
            throw new InvalidOperationException($"Release {releaseId} is not available on channel {GetEffectiveChannel(channel)}");

        await ApplyAsync(manager, update);
    }

    public async Task<bool> ApplyLatestIfAvailableAsync(string channel)
    {
        var manager = GetManager(channel);
        var update = IsInstalled ? await manager.CheckForUpdatesAsync() : null;
        if (update == null)
            return false;

        await ApplyAsync(manager, update);
        return true;
    }

    private async Task ApplyAsync(UpdateManager manager, UpdateInfo update)
    {
        logger.LogInformation("Updating to {Version}", update.TargetFullRelease.Version);
        await manager.DownloadUpdatesAsync(update);
        // ApplyUpdatesAndRestart ends the process to install the update, so no code after it can
        // be counted on to run.
        manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
    }

    // Velopack's releases have no number: the id is made from the version
    private static long ReleaseId(VelopackAsset asset) =>
        asset.Version.Major * 1_000_000L + asset.Version.Minor * 1_000L + asset.Version.Patch;
}
