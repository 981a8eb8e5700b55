/*
 * Holds one 512-byte level buffer per universe and stages copies of them through the stager.
 * SetBackgroundDmx stores each universe with its channel offset applied. ResumePlayback resets the
 * clocks and stages the levels at time zero. With a maximum duration, it also stages a closing
 * frame, queues end of data and starts a task that ends the cue.
 */
using System.Buffers;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio;

/// <summary>
/// Plays fixed DMX levels per universe until stopped or until its maximum duration.
/// </summary>
public class StaticPlayer(ILoggerFactory loggerFactory, StreamScheduler scheduler, int playerId, int? internalCueId)
    : BaseCuePlayer(loggerFactory, scheduler, playerId, internalCueId, "Static")
{
    private readonly Dictionary<int, byte[]> backgroundData = [];

    public void SetBackgroundDmx(int cosmosId, byte[] dmxData, int channelOffset, Milliseconds? maxDurationMS)
    {
        // Short data is zero-padded to 512 bytes; longer data is cut.
        var data = new byte[512];
        dmxData.AsSpan(0, Math.Min(512, dmxData.Length)).CopyTo(data);
        StreamStager.ApplyChannelOffset(data, data.Length, channelOffset);
        backgroundData[cosmosId] = data;
        ChannelOffset = channelOffset;
        // The last call sets the duration and the offset for all universes.
        MaxDurationMS = maxDurationMS;
    }

    /// <summary>
    /// Stages the levels: they repeat every period; with a maximum duration a last frame and the
    /// end of data follow at that time.
    /// </summary>
    public void ResumePlayback(bool cancelFaders, Milliseconds localClockOffset, Milliseconds? masterClockOffset = null)
    {
        if (cancelFaders)
            stager.CancelFaders();
        stager.ResetPlayerClock(localClockOffset);
        stager.SetMasterClockOffset(masterClockOffset);
        Stage(Milliseconds.Zero);
        if (MaxDurationMS != null)
        {
            // The last frame goes out one period before the end, e.g. 10000 - 25 = 9975.
            Stage(MaxDurationMS.Value - scheduler.PeriodMS);
            stager.QueueEndOfData();
            Task.Run(() =>
            {
                // Ends the cue only when end of data is signalled first (index 0), not when the
                // cue completes.
                if (WaitHandle.WaitAny([stager.EndOfData, completed]) == 0)
                    End(PlayerStatuses.Ended);
            });
        }

        stager.Disabled = false;
        stager.Paused = false;
        playbackActive.OnNext(PlayerStatuses.Playing);
    }

    private void Stage(Milliseconds timestampMS)
    {
        foreach (var (cosmosId, data) in backgroundData)
        {
            // Each staged universe gets its own rented copy, which is handed to the stager.
            var owner = MemoryPool<byte>.Shared.Rent(512);
            data.CopyTo(owner.Memory);
            stager.StageData(timestampMS, cosmosId, owner, FrameDataOperations.Play, null, SyncModes.Loose, PriorityOverride, 0, ZoneId);
        }

        stager.QueueStagedData();
    }

    public override void JumpToPosition(Milliseconds positionMS)
    {
    }
}
