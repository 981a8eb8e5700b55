/*
 * Plays a sound as a timeline event. Preload loads an ISoundPlayer through the loader, passing it
 * the instance's duration limit. It wires the player's done signal to the instance and keeps the
 * player's volume equal to the product of the three dimmers. TriggerAsync waits for preload, then
 * sets the pan and an optional silent start, and calls Play with the loop count, the fades and the
 * scrub offset. The nested Instance passes stop, pause and resume on to the player, and it stores
 * the master clock offset without applying it.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio
{
    public class TimelineEventSound : DimmableTimelineEvent, ITimelineEventHasPreload
    {
        private readonly Func<Milliseconds?, Task<ISoundPlayer>> loader;
        private readonly int loop;

        public double Pan { get; set; }

        public TimelineEventMainTypes MainType => TimelineEventMainTypes.Sound;

        public TimelineEventSound(string name, Func<Milliseconds?, Task<ISoundPlayer>> loader, int loop = 1) : this(loader, loop)
        {
            Name = name;
        }

        public TimelineEventSound(Func<Milliseconds?, Task<ISoundPlayer>> loader, int loop = 1)
        {
            this.loader = loader;
            this.loop = loop;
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

            ISoundPlayer? player;
            try
            {
                // The limit is handed to the loader, and nothing in this method clamps the player
                // afterwards.
                player = await loader(inst.MaxDurationMS);
            }
            catch
            {
                // A failed load still completes preload, so the trigger finishes the event at once.
                inst.PreloadComplete();
                throw;
            }

            // A null player is not treated as an error: preload still completes, and the trigger
            // then finishes the event at once.
            if (player is not null)
            {
                player.DonePlayingObservable.Subscribe(_ => inst.InternalFinished());

                // All three dimmers feed a single volume, so a change to any one of them
                // recalculates the product. The instance drops these subscriptions when disposed.
                inst.Subscriptions.Add(Dimmer.Subscribe(v => SetVolume(player)));
                inst.Subscriptions.Add(EventDimmer.Subscribe(v => SetVolume(player)));
                inst.Subscriptions.Add(ControllerFadeDimmer.Subscribe(v => SetVolume(player)));

                Dimmer.OnNextCurrent();
                EventDimmer.OnNextCurrent();
                ControllerFadeDimmer.OnNextCurrent();

                inst.Player = player;
            }

            inst.PreloadComplete();
        }

        private void SetVolume(ISoundPlayer player)
        {
            // For example, 0.8 × 0.5 × 1 gives a volume of 0.4, and any dimmer at 0 silences the
            // sound.
            player.Volume = Dimmer.Value * EventDimmer.Value * ControllerFadeDimmer.Value;
        }

        public Task TriggerAsync(ITimelinePreloadInstance preloadInstance, Milliseconds timestampMS, Milliseconds scrubOffset)
        {
            if (preloadInstance is not Instance inst)
            {
                throw new ArgumentException("Invalid preload instance", nameof(preloadInstance));
            }

            // Blocks until Preload signals, so Player is read only after preload has set it or
            // given up.
            inst.WaitForPreload();

            ISoundPlayer? player = inst.Player;
            if (player == null)
            {
                inst.InternalFinished();
                return Task.CompletedTask;
            }

            Milliseconds? fadeInDuration = FadeInDuration;
            // With a fade-in above the minimum, the player starts at dimmer 0 so the fade rises
            // from silence; shorter fades skip this step but are still passed to Play.
            if (fadeInDuration != null && fadeInDuration.Value > Consts.MinimumFadeDuration)
            {
                player.SetInitialDimmer(0);
            }
            player.Pan = Pan;
            // loop defaults to 1, and the scrub offset here is the trigger's argument rather than
            // a value stored on the instance.
            player.Play(loop, fadeInDuration, FadeOutDuration, scrubOffset);

            return Task.CompletedTask;
        }

        string ITimelineEventHasPreload.Name => Name;
        int ITimelineEventHasPreload.Track => Track;

        public class Instance : ITimelinePreloadInstance, ITimelineEventBackground, IDisposable
        {
            private readonly System.Threading.ManualResetEvent preloadEvent = new(false);
            private readonly System.Threading.ManualResetEvent finished = new(false);

            public ISoundPlayer? Player { get; internal set; }

            public System.Threading.WaitHandle PreloadWaitHandle => preloadEvent;

            public System.Threading.ManualResetEvent Finished => finished;

            public Milliseconds MasterClockMS
            {
                // Always zero for a sound instance, whatever the player is doing.
                get { return Milliseconds.Zero; }
            }

            public Milliseconds? MasterClockOffset { get; set; }

            public Milliseconds? MaxDurationMS { get; set; }

            internal CompositeDisposable Subscriptions { get; } = new();

            internal void InternalFinished() => finished.Set();
            internal void PreloadComplete() => preloadEvent.Set();

            internal void WaitForPreload() => preloadEvent.WaitOne();

            public void Dispose()
            {
                // Finished is signalled first, so waiters are released before the subscriptions
                // and the player are disposed.
                InternalFinished();
                Subscriptions.Dispose();
                Player?.Dispose();
            }

            public void Stop()
            {
                Player?.StopPlayback();
            }

            public void SetMasterClockOffset(Milliseconds masterClockOffset)
            {
                // The offset is only stored here and is not passed on to the player.
                MasterClockOffset = masterClockOffset;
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
