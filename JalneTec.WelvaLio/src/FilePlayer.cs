/*
 * Plays a recorded file through the stager. LoadFile attaches the input reader and its timing.
 * RestartPlayback rewinds the reader, may arm a fade-out mark, and starts a long-running worker
 * that waits on the returned event. The worker reads one frame each time the buffer has room,
 * holding readLock, and stages each universe with the channel offset applied. When the reader runs
 * out, it queues end-of-data and waits for the stager to drain before ending the cue.
 * JumpToPosition takes the same lock, so a seek never interleaves with a frame read.
 */
using System.Buffers;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio;

/// <summary>
/// Plays a cue file: a worker reads frames from the input reader and stages them while the
/// stager has room.
/// </summary>
public class FilePlayer(ILoggerFactory loggerFactory, StreamScheduler scheduler, int playerId, int? internalCueId)
    : BaseCuePlayer(loggerFactory, scheduler, playerId, internalCueId, "File")
{
    /// <summary>
    /// Held while a frame is read and staged and while seeking, so the reader and the send queue
    /// change together.
    /// </summary>
    private readonly Lock readLock = new();
    private IInputReader? inputReader;
    private Milliseconds? fadeOutDuration;
    private Func<IFader, ILinkedFader?>? fadeInOthers;
    private Milliseconds periodMS;
    private IDisposable? fadeOutTrigger;

    public void LoadFile(IInputReader inputReader, Milliseconds? filePeriodMS, Milliseconds maxDurationMS, int channelOffset)
    {
        this.inputReader = inputReader;
        ChannelOffset = channelOffset;
        // Zero or negative means no maximum, so DurationMS falls back to the reader's play
        // duration.
        MaxDurationMS = maxDurationMS > Milliseconds.Zero ? maxDurationMS : null;
        // The file's own period if it has one, else the scheduler's; used to time the end of the
        // fade-out.
        periodMS = filePeriodMS ?? scheduler.PeriodMS;
        stager.SetSourcePeriodMS(filePeriodMS);
    }

    /// <summary>
    /// With a duration, the cue fades out that long before its end while others fade in, linked to its fade.
    /// </summary>
    public void SetFadeOut(Milliseconds? fadeOutDuration, Func<IFader, ILinkedFader?> fadeInOthers)
    {
        // A null or too-short duration turns the fade-out off, because a lifted comparison with
        // null is false.
        this.fadeOutDuration = fadeOutDuration > Consts.MinimumFadeDuration ? fadeOutDuration : null;
        this.fadeInOthers = fadeInOthers;
    }

    public void ClearFadeOut()
    {
        fadeOutDuration = null;
        fadeOutTrigger?.Dispose();
    }

    /// <summary>
    /// Rewinds the reader and starts the worker; it stages frames once the returned event is set.
    /// </summary>
    public ManualResetEvent? RestartPlayback(bool cancelFaders, bool bounce, int loop, Milliseconds localClockOffset, Milliseconds? startPos)
    {
        if (inputReader == null)
            return null;

        if (cancelFaders)
            stager.CancelFaders();
        Loop = loop;
        inputReader.Rewind(true, bounce, loop, startPos);
        stager.ResetPlayerClock(localClockOffset);
        stager.SetMasterClockOffset(null);
        // Only a single pass with a known length has a fixed end to fade toward.
        if (fadeOutDuration != null && loop == 1 && DurationMS != null)
        {
            // Position on the restarted timeline, e.g. 60000 - 5000 - 10000 = 45000 when starting
            // 10 s in.
            var fadeAt = DurationMS.Value - fadeOutDuration.Value - (startPos ?? Milliseconds.Zero);
            stager.AddMarkTrigger(fadeAt, 0);
            fadeOutTrigger = stager.DataOperator.Subscribe(x =>
            {
                if (x.Operation == TriggerDataOperations.MarkTrigger && x.Position == fadeAt)
                    ThreadPool.QueueUserWorkItem(_ => FadeOutNow(fadeAt));
            });
        }

        // The worker waits on this before reading, so the caller decides when staging begins.
        var start = new ManualResetEvent(false);
        Task.Factory.StartNew(() => Worker(start), TaskCreationOptions.LongRunning);
        stager.Disabled = false;
        stager.Paused = false;
        playbackActive.OnNext(PlayerStatuses.Playing);
        return start;
    }

    private void FadeOutNow(Milliseconds fadeAt)
    {
        var duration = fadeOutDuration!.Value;
        // The cue's last frame (a period before its end) goes out up to a period early, so the fade reaches 0 by then
        var fader = AddFader("CUE_INTENSITY", null, fadeAt + duration - periodMS * 2.0 - NonLoopPositionMS.GetValueOrDefault(), p => ControllerFadeDimmer = p, ControllerFadeDimmer, 0, () => SyncItem?.FadeOut(duration));
        // The fader is handed on so other cues can link their fade-in to it.
        fadeInOthers?.Invoke(fader);
    }

    private async Task Worker(ManualResetEvent start)
    {
        using var waiter = stager.GetEventWaiter(Id);
        waiter.WaitUntilAnyEvent(start, completed);
        try
        {
            while (!completed.WaitOne(0))
            {
                // Blocks until the stager has room or the cue completes.
                waiter.WaitUntilAnyEvent(stager.FillBuffer, completed);
                InputFrame? frame;
                lock (readLock)
                {
                    // Checked again under the lock, so a stop that arrives during the wait never
                    // reads another frame.
                    if (completed.WaitOne(0))
                        return;
                    frame = inputReader!.GetFrame().Result;
                    if (frame == null)
                    {
                        stager.QueueEndOfData();
                        break;
                    }

                    foreach (var data in frame.DmxData)
                    {
                        // Each universe gets its own rented block, which passes to the stager. The
                        // 512-byte copy zero-pads short data before the offset shifts the
                        // channels.
                        var owner = MemoryPool<byte>.Shared.Rent(512);
                        var buffer = new byte[512];
                        data.Data.AsSpan(0, Math.Min(512, data.Data.Length)).CopyTo(buffer);
                        StreamStager.ApplyChannelOffset(buffer, buffer.Length, ChannelOffset);
                        buffer.CopyTo(owner.Memory);
                        stager.StageData(frame.TimestampMS, data.UniverseId, owner, frame.Operation, null, SyncModes.Loose, PriorityOverride, frame.LoopCount, ZoneId);
                    }

                    stager.QueueStagedData();
                }
            }

            // After the reader runs dry, waits for the stager to send the last queued data before
            // reporting the cue as ended.
            await Task.Run(() => WaitHandle.WaitAny([stager.EndOfData, completed]));
            End(PlayerStatuses.Ended);
        }
        catch (Exception ex)
        {
            // Any failure in reading or staging stops the cue rather than ending it normally.
            log.LogError(ex, "File player {PlayerId} failed: {Message}", Id, ex.Message);
            End(PlayerStatuses.Stopped);
        }
    }

    /// <summary>
    /// A maximum duration overrides the file's own play duration.
    /// </summary>
    public override Milliseconds? DurationMS => MaxDurationMS ?? inputReader?.PlayDurationMS;

    public override void JumpToPosition(Milliseconds positionMS)
    {
        lock (readLock)
        {
            // Frames queued before the jump are dropped and the player clock restarts.
            stager.ClearSendQueue(null);
            inputReader?.JumpToPosition(positionMS);
            stager.ResetPlayerClock();
            stager.SetMasterClockOffset(null);
        }
    }

    public override void StopAtCompletion() => inputReader?.StopAtCompletion();

    public override void SetLastUsedLoopCount(int loopCount) => inputReader?.SetLastUsedLoopCount(loopCount);

    /// <summary>
    /// Ends the cue as if its data ran out (after a fade-out).
    /// </summary>
    public void EndPlaybackEarly() => End(PlayerStatuses.Ended);

    public void InternalUnloadFile()
    {
        (inputReader as IDisposable)?.Dispose();
        // With no reader, RestartPlayback returns null.
        inputReader = null;
    }
}
