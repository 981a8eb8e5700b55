using JalneTec.RalriTia.BusinessObject.Interfaces;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The menus' calls in the form the IO and config managers offer them.
/// </summary>
public static class ManagerExtensions
{
    public static Task SetCurrentDate(this IIoManager ioManager, DateOnly date)
    {
        ioManager.SetSystemDateTime(date.ToDateTime(TimeOnly.FromDateTime(DateTime.Now)));
        return Task.CompletedTask;
    }

    public static Task SetCurrentTime(this IIoManager ioManager, TimeOnly time)
    {
        ioManager.SetSystemDateTime(DateOnly.FromDateTime(DateTime.Now).ToDateTime(time));
        return Task.CompletedTask;
    }

    public static Task<bool> SetNetworkSettings(this IIoManager ioManager) => ioManager.ApplyProposedNetworkSettings();

    /// <summary>
    /// Saves the current host config and hands it to the managers.
    /// </summary>
    public static Task SetHostConfig(this IConfigManager configManager)
    {
        configManager.SaveHostConfig();
        configManager.UpdateManagers();
        return Task.CompletedTask;
    }
}
