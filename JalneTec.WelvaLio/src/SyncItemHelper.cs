/*
 * Forwards player events to an optional sync item: a data operation with its position, or a pause
 * or resume chosen from the player status, with every other status ignored. A null item makes each
 * call do nothing, and an exception thrown by the item is logged instead of reaching the caller.
 */
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio;

/// <summary>
/// Passes player events on to a sync item (a sound player kept in step), logging its failures.
/// </summary>
public class SyncItemHelper
{
    public void TriggerSyncItem(ILogger log, ISyncItem? syncItem, Milliseconds position, TriggerDataOperations operation)
    {
        Run(log, syncItem, s => s.DataOperation(position, operation));
    }

    public void TriggerSyncItem(ILogger log, ISyncItem? syncItem, PlayerStatuses status)
    {
        if (status == PlayerStatuses.Paused)
            Run(log, syncItem, s => s.Pause());
        else if (status == PlayerStatuses.Playing)
            Run(log, syncItem, s => s.Resume());
    }

    private static void Run(ILogger log, ISyncItem? syncItem, Action<ISyncItem> action)
    {
        if (syncItem == null)
            return;

        try
        {
            action(syncItem);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Exception in sync item: {Message}", ex.Message);
        }
    }
}
