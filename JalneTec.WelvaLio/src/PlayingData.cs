/*
 * Immutable record of one playing item, as built by OperationStatus.StartPlaying; Started is
 * stamped in UTC when the object is created.
 */
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

/// <summary>
/// One cue, timeline or sound that is playing.
/// </summary>
public class PlayingData
{
    public PlayingDataTypes Type { get; init; }

    public int InternalId { get; init; }

    public string? Code { get; init; }

    public string? Name { get; init; }

    public Milliseconds? DurationMS { get; init; }

    public bool HasLight { get; init; }

    public bool HasSound { get; init; }

    public bool IsFixture { get; init; }

    public string? PlayerId { get; init; }

    public DateTime Started { get; init; } = DateTime.UtcNow;
}
