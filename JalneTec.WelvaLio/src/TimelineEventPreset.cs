/*
 * Runs a start callback when the event triggers, and later calls a stop callback with an optional
 * fade. The stop comes when the duration limit runs out, when the controller fade dimmer drops
 * below 1, or when the instance is stopped. Preload works out the effective limit, and marks the
 * instance to skip its trigger if the scrub position is already past that limit. TriggerAsync
 * awaits the start callback and then arms the timed stop on a detached task. The nested Instance
 * holds the per-run state, and its stopped flag lets the stop callback run at most once.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

public class TimelineEventPreset : DimmableTimelineEvent, ITimelineEventHasPreload
{
	public TimelineEventMainTypes MainType => TimelineEventMainTypes.Preset;

	private readonly Func<Task> startAction;
	private readonly Action<Milliseconds?> stopAction;

	public TimelineEventPreset(string name, Func<Task> startAction, Action<Milliseconds?> stopAction)
	{
		Name = name;
		this.startAction = startAction;
		this.stopAction = stopAction;
	}

	public Milliseconds? MaxDurationMS { get; set; }

	public ITimelinePreloadInstance CreateInstance()
	{
		return new Instance(stopAction);
	}

	public Task Preload(ITimelinePreloadInstance preloadInstance, Milliseconds triggerMS,
		ITimelineInstance timelineInstance, Milliseconds scrubOffset)
	{
		if (preloadInstance is not Instance inst)
		{
			throw new ArgumentException("Invalid preload instance", nameof(preloadInstance));
		}

		// Negative scrub offsets are clamped to zero, so the skip test and the later duration
		// subtraction can only shorten the run.
		inst.ScrubOffset = scrubOffset > Milliseconds.Zero ? scrubOffset : Milliseconds.Zero;

		Milliseconds? eventMaxDuration = inst.MaxDurationMS;
		// The effective limit is the smaller of the instance's and the event's limits, and either
		// may be absent; for example, 10000 on the instance and 8000 on the event gives 8000.
		if ((MaxDurationMS != null) &&
		    ((!eventMaxDuration.HasValue) || (MaxDurationMS.Value < eventMaxDuration.Value)))
		{
			eventMaxDuration = MaxDurationMS;
		}

		// Scrubbed to or past the limit, nothing is left to play: the trigger is marked to skip,
		// and preload and finished are both signalled so no waiter hangs. With a limit of 8000, a
		// scrub of 8000 skips.
		if (eventMaxDuration.HasValue && (inst.ScrubOffset >= eventMaxDuration.Value))
		{
			inst.SkipTrigger = true;
			inst.PreloadComplete();
			inst.InternalFinished();
			return Task.CompletedTask;
		}

		Milliseconds? fadeOutDuration = FadeOutDuration;
		// Any controller fade below full stops the look once, with the event's fade-out; later
		// values are ignored by the stopped flag. The instance drops the subscription when disposed.
		inst.Subscriptions.Add(ControllerFadeDimmer.Subscribe(v =>
		{
			if (v < 1)
			{
				inst.StopWithFade(fadeOutDuration);
			}
		}));

		inst.PreloadComplete();
		return Task.CompletedTask;
	}

	public async Task TriggerAsync(ITimelinePreloadInstance preloadInstance, Milliseconds timestampMS, Milliseconds scrubOffset)
	{
		if (preloadInstance is not Instance inst)
		{
			throw new ArgumentException("Invalid preload instance", nameof(preloadInstance));
		}

		// Setting the event again is harmless, and it releases any waiter even if Preload never
		// ran for this instance.
		inst.PreloadComplete();

		if (inst.SkipTrigger)
		{
			return;
		}

		await startAction();

		Milliseconds? durationMs = inst.MaxDurationMS;
		if ((MaxDurationMS != null) &&
		    ((!durationMs.HasValue) || (MaxDurationMS.Value < durationMs.Value)))
		{
			durationMs = MaxDurationMS;
		}

		// Time already scrubbed past is taken off the limit; with 8000 and a scrub of 3000, 5000
		// remains.
		if (durationMs.HasValue && (inst.ScrubOffset > Milliseconds.Zero))
		{
			durationMs -= inst.ScrubOffset;
		}

		if (durationMs.HasValue && (durationMs.Value > Milliseconds.Zero))
		{
			Milliseconds? fadeOutDuration = FadeOutDuration;
			int delayMs = (int)durationMs.Value.InternalValue;
			// A fade-out above the minimum is started early so that it ends at the limit: 5000
			// remaining with a 2000 fade waits 3000, then fades for 2000. A fade longer than the
			// time left clamps the delay to 0.
			if (fadeOutDuration != null && fadeOutDuration.Value > Consts.MinimumFadeDuration)
			{
				delayMs = Math.Max(0, delayMs - (int)fadeOutDuration.Value.InternalValue);
			}

			CancellationToken ct = inst.DurationCancellationToken;
			// Cancelling the token through Stop or Dispose ends the wait without calling stop.
			_ = Task.Run(async () =>
			{
				try { await Task.Delay(delayMs, ct); inst.StopWithFade(fadeOutDuration); }
				catch (OperationCanceledException) { }
			}, ct);
		}
	}

	string ITimelineEventHasPreload.Name => Name;
	int ITimelineEventHasPreload.Track => Track;

	public class Instance : ITimelinePreloadInstance, ITimelineEventBackground, IDisposable
	{
		private readonly Action<Milliseconds?> stopAction;
		private bool stopped;

		public WaitHandle PreloadWaitHandle => preloadEvent;
		public ManualResetEvent Finished => finished;
		public Milliseconds MasterClockMS => Milliseconds.Zero;
		public Milliseconds? MasterClockOffset { get; set; }

		public Milliseconds ScrubOffset { get; set; } = Milliseconds.Zero;

		public Milliseconds? MaxDurationMS { get; set; }
		public bool SkipTrigger { get; set; }

		internal CompositeDisposable Subscriptions { get; } = new();

		public CancellationToken DurationCancellationToken => durationCts.Token;

		private readonly ManualResetEvent preloadEvent = new(false);
		private readonly ManualResetEvent finished = new(false);
		private readonly CancellationTokenSource durationCts = new();

		public Instance(Action<Milliseconds?> stopAction)
		{
			this.stopAction = stopAction;
		}

		internal void PreloadComplete() => preloadEvent.Set();
		internal void InternalFinished() => finished.Set();

		internal void StopWithFade(Milliseconds? fadeDuration)
		{
			// Only the first caller flips the flag and calls the stop callback, whether that
			// caller is the timer, the dimmer or Stop.
			if (Interlocked.Exchange(ref stopped, true))
			{
				return;
			}

			stopAction(fadeDuration);
		}

		public void Stop()
		{
			// Cancel throws once Dispose has disposed the source, so a Stop after Dispose still
			// stops and signals finished.
			try { durationCts.Cancel(); }
			catch (ObjectDisposedException) { }
			StopWithFade(null);
			InternalFinished();
		}

		public void Dispose()
		{
			try { durationCts.Cancel(); }
			catch (ObjectDisposedException) { }
			durationCts.Dispose();
			Subscriptions.Dispose();
			InternalFinished();
		}

		public void SetMasterClockOffset(Milliseconds masterClockOffset) => MasterClockOffset = masterClockOffset;
		public void Pause() { }
		public void Resume() { }
	}
}
