/*
 * Wraps a loaded snapshot player as a timeline cue. Preload loads the player and clamps its
 * maximum duration. It then binds the event's three dimmers to the player's dimmers, sets up the
 * fades, resumes playback at the trigger time and signals preload. TriggerAsync waits for that
 * signal and, if a player was loaded, applies the optional exclusion callback; it does not start
 * playback itself. The nested Instance passes stop, pause, resume and clock-offset calls on to the
 * player, and it signals finished once the player reports that it has finished or moved to the
 * next cue.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio
{
    public class TimelineEventSnapshotCue : DimmableTimelineEvent, ITimelineEventHasPreload
    {
        private readonly Func<Task<StaticPlayer>> loader;

        public TimelineEventMainTypes MainType => TimelineEventMainTypes.Cue;

        public Action<ICuePlayer, Contract.IFader?, Milliseconds?>? ApplyExclusion { get; set; }

        public TimelineEventSnapshotCue(string name, Func<Task<StaticPlayer>> loader) : this(loader)
        {
            Name = name;
        }

        public TimelineEventSnapshotCue(Func<Task<StaticPlayer>> loader)
        {
            this.loader = loader;
        }

        public ITimelinePreloadInstance CreateInstance()
        {
            return new Instance();
        }

        public async Task Preload(ITimelinePreloadInstance preloadInstance, Milliseconds triggerMS, ITimelineInstance timelineInstance, Milliseconds scrubOffset)
        {
            if (preloadInstance is not Instance inst)
            {
                throw new ArgumentException("Invalid preload instance", nameof(preloadInstance));
            }

            StaticPlayer player;
            try
            {
                player = await loader();
            }
            catch
            {
                // A failed load still completes preload, so the trigger finishes the event at once.
                inst.PreloadComplete();
                throw;
            }

            // The player keeps the shorter limit: an instance limit of 5000 replaces a player
            // limit of 8000 or a missing one, but not a limit of 3000.
            if ((inst.MaxDurationMS != null) && ((player.MaxDurationMS == null) || (inst.MaxDurationMS < player.MaxDurationMS)))
            {
                player.MaxDurationMS = inst.MaxDurationMS;
            }

            // Both statuses end the event, but finished is signalled only after the player's
            // completion wait returns.
            player.PlaybackActive.Where(x => (x == PlayerStatuses.Finished) || (x == PlayerStatuses.MovedToNext)).Subscribe(v =>
            {
                player.WaitForCompletion();
                inst.InternalFinished();
            });

            // The instance drops these subscriptions when disposed.
            inst.Subscriptions.Add(Dimmer.Subscribe(v => player.ControllerDimmer = v));
            inst.Subscriptions.Add(EventDimmer.Subscribe(v => player.CueDimmer = v));
            inst.Subscriptions.Add(ControllerFadeDimmer.Subscribe(v => player.ControllerFadeDimmer = v));

            Dimmer.OnNextCurrent();
            EventDimmer.OnNextCurrent();
            ControllerFadeDimmer.OnNextCurrent();

            // Player is set before preload is signalled, so TriggerAsync, which waits on that
            // signal, reads it only once it is in place.
            inst.Player = player;

            Milliseconds? fadeInDuration = FadeInDuration;
            // Fades at or below the minimum duration count as no fade, for fade-in as well as
            // fade-out.
            if (fadeInDuration != null && fadeInDuration.Value > Consts.MinimumFadeDuration)
            {
                player.AddFadeInDimmer(null, fadeInDuration.Value);
            }
            //Set the fade out immediately so it has the right ending dimmer
            //to fade from.
            if (FadeOutDuration != null && FadeOutDuration.Value > Consts.MinimumFadeDuration)
            {
                player.SetFadeOut(FadeOutDuration.Value);
            }
            player.DataOperator.Subscribe(
                v => timelineInstance.TriggerDataOperation(v));

            // Playback is resumed during preload with the trigger time and any clock offset
            // already held on the instance, and TriggerAsync does not resume it again.
            player.ResumePlayback(false, triggerMS, preloadInstance.MasterClockOffset);
            inst.PreloadComplete();
        }

        public Task TriggerAsync(ITimelinePreloadInstance preloadInstance, Milliseconds timestampMS, Milliseconds scrubOffset)
        {
            if (preloadInstance is not Instance inst)
            {
                throw new ArgumentException("Invalid preload instance", nameof(preloadInstance));
            }

            // This blocks the calling thread until Preload has set the player or has failed to
            // load it.
            inst.WaitForPreload();

            StaticPlayer? player = inst.Player;
            // No player means the load threw, so the event finishes straight away and exclusion is
            // skipped.
            if (player == null)
            {
                inst.InternalFinished();
                return Task.CompletedTask;
            }

            ApplyExclusion?.Invoke(player, null, null);

            return Task.CompletedTask;
        }

        string ITimelineEventHasPreload.Name => Name;
        int ITimelineEventHasPreload.Track => Track;

        public class Instance : ITimelinePreloadInstance, ITimelineEventBackground, IDisposable
        {
            private readonly System.Threading.ManualResetEvent preloadEvent = new(false);
            private readonly System.Threading.ManualResetEvent finished = new(false);

            public StaticPlayer? Player { get; internal set; }

            public System.Threading.WaitHandle PreloadWaitHandle => preloadEvent;

            public System.Threading.ManualResetEvent Finished => finished;

            public Milliseconds MasterClockMS
            {
                // With no player loaded, the clock reads zero.
                get { return Player?.MasterClock ?? Milliseconds.Zero; }
            }

            public Milliseconds? MasterClockOffset { get; set; }

            public Milliseconds? MaxDurationMS { get; set; }

            internal CompositeDisposable Subscriptions { get; } = new();

            internal void InternalFinished() => finished.Set();
            internal void PreloadComplete() => preloadEvent.Set();

            internal void WaitForPreload() => preloadEvent.WaitOne();

            public void Dispose()
            {
                // Finished is signalled before teardown, so waiters are released before the
                // subscriptions and the player are disposed.
                InternalFinished();
                Subscriptions.Dispose();
                Player?.Dispose();
            }

            public void Stop()
            {
                // Stop halts only the player; finished is not signalled here.
                Player?.StopPlayback();
            }

            public void SetMasterClockOffset(Milliseconds masterClockOffset)
            {
                MasterClockOffset = masterClockOffset;
                Player?.SetMasterClockOffset(masterClockOffset);
            }

            public void Pause()
            {
                Player?.Pause();
            }

            public void Resume()
            {
                Player?.Resume();
            }
        }
    }
}
