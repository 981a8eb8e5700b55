using System.Diagnostics;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Metronome driven by a <see cref="Stopwatch" /> timer.
///
/// A background <see cref="Task" /> sleeps coarsely and then spin-waits (yielding) until each
/// beat is due, publishing <see cref="BeatEvent" /> objects on <see cref="Beats" />.
/// Tempo changes and taps cancel the current beat run and start a new one anchored on the
/// updated interval.
/// </summary>
public class MetronomeManager : IMetronomeManager, IAsyncDisposable
{
    // ── Constants ──────────────────────────────────────────────────────────────

    private const double MinBpm = 20;
    private const double MaxBpm = 400;
    private const int TimeSignatureNumerator = 4;
    private const int MaxTapHistory = 8;

    // ── State ──────────────────────────────────────────────────────────────────

    private readonly ILogger log;
    private readonly Subject<BeatEvent> beatsSubject = new();
    private CancellationTokenSource? outerCts;
    private volatile CancellationTokenSource? loopCts;
    /// <summary>
    /// Stopwatch ticks per beat: at 120 BPM with a 10 MHz Stopwatch frequency this is 0.5 s ×
    /// 10,000,000 = 5,000,000 ticks. Read and written through Interlocked because the beat loop
    /// reads it from another thread.
    /// </summary>
    private long intervalTicks; // packed bpm → Stopwatch ticks
    private int beatNumber;
    private bool isRunning;
    private double latencyMs = 0; // -500..+500 ms output compensation
    private double currentBpm = 120;

    private readonly List<long> tapTimestamps = new();
    private readonly object tapLock = new();

    public IObservable<BeatEvent> Beats => beatsSubject.AsObservable();

    public double CurrentBpm => currentBpm;
    public bool IsRunning => isRunning;
    public double LatencyMs
    {
        get => latencyMs;
        set => latencyMs = Math.Clamp(value, -500, 500);
    }

    // ── Construction / DI ──────────────────────────────────────────────────────

    public MetronomeManager(ILogger<MetronomeManager> logger)
    {
        log = logger;
        intervalTicks = BpmToTicks(currentBpm);
        // The metronome runs from construction onward; callers never need to call Start first.
        Start();
    }

    // ── Public API ─────────────────────────────────────────────────────────────

    public void SetBpm(double bpm)
    {
        // Out-of-range values are ignored silently rather than clamped, so the tempo stays
        // unchanged.
        if (bpm < MinBpm || bpm > MaxBpm) return;
        currentBpm = bpm;
        Interlocked.Exchange(ref intervalTicks, BpmToTicks(bpm));
        if (isRunning) Rephase(); // re-anchor on the new interval immediately
    }

    public void Tap()
    {
        var now = Stopwatch.GetTimestamp();
        double? calculatedBpm = null;

        lock (tapLock)
        {
            // A tap after a pause longer than the slowest tempo's beat starts a new tempo, so older
            // taps leave the average.
            if (tapTimestamps.Count > 0 && now - tapTimestamps[^1] > BpmToTicks(MinBpm))
                tapTimestamps.Clear();
            tapTimestamps.Add(now);
            // Only the last MaxTapHistory taps count, so the average follows tempo changes instead
            // of the whole session.
            if (tapTimestamps.Count > MaxTapHistory)
                tapTimestamps.RemoveAt(0);

            if (tapTimestamps.Count >= 2)
            {
                // Average inter-tap interval in Stopwatch ticks
                var avgTicksPerInterval =
                    (double)(tapTimestamps[^1] - tapTimestamps[0]) / (tapTimestamps.Count - 1);
                var avgMs = avgTicksPerInterval * 1000.0 / Stopwatch.Frequency;
                calculatedBpm = 60_000.0 / avgMs;
            }
        }

        // A single tap, or taps implying a tempo outside MinBpm..MaxBpm, leaves the tempo
        // unchanged but still re-anchors the beat on this tap.
        if (calculatedBpm is { } bpm && bpm >= MinBpm && bpm <= MaxBpm)
        {
            currentBpm = bpm;
            Interlocked.Exchange(ref intervalTicks, BpmToTicks(bpm));
        }

        if (isRunning)
            Rephase(); // re-anchor the beat run on the tap
        else
            Start();
    }

    public void Start()
    {
        if (isRunning) return;
        log.LogInformation("Metronome starting at {Bpm:F1} BPM", currentBpm);
        isRunning = true;
        outerCts = new CancellationTokenSource();
        var outerToken = outerCts.Token;
        _ = Task.Run(() => RunBeatLoop(outerToken));
    }

    public void Stop()
    {
        if (!isRunning) return;
        log.LogInformation("Metronome stopping");
        isRunning = false;
        // Cancelling the outer token also cancels the linked per-iteration token, so the loop
        // leaves both levels.
        outerCts?.Cancel();
        outerCts = null;
        // loopCts, if still set, is cleaned up by Rephase/RunBeatLoop respectively.
    }

    // ── Internal loop ──────────────────────────────────────────────────────────

    private void Rephase()
    {
        // Cancels only the current beat iteration (not the outer loop). The outer loop
        // then starts a new iteration with the updated interval.
        var cts = Interlocked.Exchange(ref loopCts, null);
        // Taking the source with Exchange ensures only one caller cancels and disposes a given
        // iteration source.
        cts?.Cancel();
        cts?.Dispose();
    }

    private async Task RunBeatLoop(CancellationToken outerToken)
    {
        while (!outerToken.IsCancellationRequested)
        {
            // ── Each iteration = one uninterrupted beat-run ────────────────────
            // When Rephase fires, the iteration is cancelled and the outer loop starts a new one,
            // anchored at the current time with the updated interval.
            // Each new run restarts the bar, so the first beat fired is beat 1.
            beatNumber = 0;
            using var iterCts = CancellationTokenSource.CreateLinkedTokenSource(outerToken);
            loopCts = iterCts;
            var iterToken = iterCts.Token;

            // A new iteration waits one full interval from now, so a tap or tempo change puts the
            // next beat one interval later.
            var nextBeatAt = Stopwatch.GetTimestamp() + Interlocked.Read(ref intervalTicks);
            // Lets the coarse Task.Delay end early when the iteration is cancelled, without
            // passing the token into Delay and catching its exception.
            var canceledTask = WhenCanceled(iterToken);

            while (!iterToken.IsCancellationRequested)
            {
                // Outgoing packets should take latencyMs to travel from us to the fixtures.
                // Positive latency means DMX should arrive early, so our Stopwatch anchor shifts backward.
                var fireAt = nextBeatAt - (long)(latencyMs / 1000.0 * Stopwatch.Frequency);
                var remainingMs = (double)(fireAt - Stopwatch.GetTimestamp()) * 1000.0 / Stopwatch.Frequency;

                // Coarse sleep: hand the bulk off to the OS scheduler while the Stopwatch
                // still has meaningful time remaining.
                if (remainingMs > 5) await Task.WhenAny(Task.Delay((int)(remainingMs - 4)), canceledTask);

                // Spin-wait for the last few ms, yielding each iteration so other tasks
                // can run between checks.
                while (Stopwatch.GetTimestamp() < fireAt && !iterToken.IsCancellationRequested)
                    await Task.Yield();

                // If this iteration was cancelled before the beat fires, exit cleanly
                // (outer loop will start the next iteration with the updated interval).
                if (iterToken.IsCancellationRequested) break;

                // Advance to next beat before firing.
                nextBeatAt += Interlocked.Read(ref intervalTicks);
                // Cycles 1,2,3,4,1…; beat 1 is the downbeat forwarded to web clients.
                beatNumber = beatNumber % TimeSignatureNumerator + 1;

                beatsSubject.OnNext(new BeatEvent(beatNumber, (int)Math.Round(currentBpm), DateTimeOffset.UtcNow));
            }

            // Clears the reference so a later Rephase does not cancel a source that the using
            // block has already disposed; a newer loop's source is left in place.
            Interlocked.CompareExchange(ref loopCts, null, iterCts);
        }
    }

    private static Task WhenCanceled(CancellationToken token)
    {
        // With an already-cancelled token a completed task is returned at once, so no registration
        // is made.
        if (token.IsCancellationRequested) return Task.CompletedTask;
        // Continuations run asynchronously so cancelling a token does not run the beat loop inline
        // on the canceller's thread.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        token.Register(() => tcs.TrySetResult());
        return tcs.Task;
    }

    private static long BpmToTicks(double bpm) => (long)(60.0 / bpm * Stopwatch.Frequency);

    // ── IAsyncDisposable ───────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        Stop();
        // Subscribers get completion before the subject is disposed; Stop comes first so the loop
        // stops publishing.
        beatsSubject.OnCompleted();
        beatsSubject.Dispose();
        await Task.CompletedTask;
    }
}
