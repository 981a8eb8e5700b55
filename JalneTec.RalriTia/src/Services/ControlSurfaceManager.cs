using JalneTec.RalriTia.Interfaces;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The active bank of each control surface, kept in the storage manager's state
/// </summary>
public class ControlSurfaceManager : IControlSurfaceManager
{
    private readonly ILogger log;
    private readonly IServerOperations serverOperations;
    private readonly IServiceProvider serviceProvider;

    public ControlSurfaceManager(ILoggerFactory loggerFactory, IServerOperations serverOperations, IServiceProvider serviceProvider)
    {
        log = loggerFactory.CreateLogger<ControlSurfaceManager>();
        this.serverOperations = serverOperations;
        this.serviceProvider = serviceProvider;
    }

    private StorageManager StorageManager => (StorageManager)serviceProvider.GetRequiredService<IStorageManager>();

    /// <summary>
    /// A bank index the surface doesn't have is refused.
    /// </summary>
    public async Task SetActiveBank(int controlSurfaceId, int bankIndex)
    {
        var surface = await serverOperations.GetControlSurface(controlSurfaceId);
        if (surface == null || bankIndex < 0 || bankIndex >= surface.Banks.Count)
        {
            log.LogWarning("Control surface {ControlSurfaceId} has no bank {BankIndex}", controlSurfaceId, bankIndex);
            return;
        }
        StorageManager.ControlSurfaceActiveBanks[controlSurfaceId] = bankIndex;
        StorageManager.TriggerWebClientUpdate();
    }

    /// <summary>
    /// Goes to the next bank, from the last back to the first.
    /// </summary>
    public async Task AdvanceToNextBank(int controlSurfaceId)
    {
        var surface = await serverOperations.GetControlSurface(controlSurfaceId);
        if (surface == null || surface.Banks.Count == 0)
            return;
        var current = StorageManager.ControlSurfaceActiveBanks.TryGetValue(controlSurfaceId, out var index) ? index : 0;
        await SetActiveBank(controlSurfaceId, (current + 1) % surface.Banks.Count);
    }
}
