/*
 * Defines the audio manager surface: sound loading, initialization, device listing, master volume
 * and mute, and player control. Subclasses set the protected available flag. The virtual members
 * default to having no players, so IsPlaying is false and the stop and fade calls do nothing
 * unless overridden.
 */
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio;

/// <summary>
/// Base of the audio managers; without a device it holds no sound players.
/// </summary>
public abstract class BaseAudioManager(ILogger log)
{
    protected readonly ILogger log = log;
    protected bool available;
    /// <summary>
    /// Starts false; no member of this class pushes a new value into it, and OutputActive exposes
    /// it read-only.
    /// </summary>
    private readonly SubjectWithValue<bool> outputActive = new(false);

    public bool Available => available;

    public IObservableWithValue<bool> OutputActive => outputActive.AsObservableWithValue();

    public abstract ISoundPlayer? LoadSound(string fullSoundFilename, int? internalSoundId, string code, string name,
        double initialVolume, Milliseconds syncItemOffset, double volumeAdjustment = 1, Speakers speakers = Speakers.None, int? syncItemLoop = null, Milliseconds? inPoint = null,
        Milliseconds? outPoint = null, Milliseconds? maxDuration = null, bool restartAtNewInstance = false);

    public abstract void Initialize(bool disableAudio, string deviceId, int frequency, bool hasAudioBoard);

    /// <summary>
    /// With includeDefault the list holds one entry, at index 0 with id "default"; otherwise the
    /// list is empty.
    /// </summary>
    public virtual IList<AudioDevice> GetAudioDevices(bool includeDefault) =>
        includeDefault ? [new AudioDevice { Index = 0, Id = "default", Name = "Default" }] : [];

    public abstract double MasterVolume { get; set; }

    public abstract bool MasterMute { get; set; }

    public virtual ISoundPlayer? GetSoundPlayer(int internalSoundId) => null;

    /// <summary>
    /// True only when a player exists for the id and is active; a null player gives false.
    /// </summary>
    public bool IsPlaying(int internalSoundId) => GetSoundPlayer(internalSoundId)?.IsActive == true;

    public virtual void StopAllPlayers(int? exceptPlayerId = null)
    {
    }

    public virtual void FadeOutAllPlayers(Milliseconds fadeOutDuration, int? exceptPlayerId = null)
    {
    }
}
