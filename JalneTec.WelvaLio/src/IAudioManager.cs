/*
 * Declares the audio operations the engine calls: set up the output with Initialize, load sound
 * files into players under an internal id, then look up, stop or fade those players, next to
 * master volume and mute and helpers that read or convert sound files.
 */
using Haukcode.Reactive.Linq;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

public interface IAudioManager
{
    bool Available { get; }

    IObservableWithValue<bool> OutputActive { get; }

    double MasterVolume { get; set; }

    bool MasterMute { get; set; }

    void Initialize(bool disableAudio, string deviceId, int frequency, bool hasAudioBoard);

    IList<AudioDevice> GetAudioDevices(bool includeDefault);

    /// <summary>
    /// A null result means no player was created for the file.
    /// </summary>
    ISoundPlayer? LoadSound(string fullSoundFilename, int? internalSoundId, string code, string name,
        double initialVolume, Milliseconds syncItemOffset, double volumeAdjustment = 1, Speakers speakers = Speakers.None, int? syncItemLoop = null, Milliseconds? inPoint = null,
        Milliseconds? outPoint = null, Milliseconds? maxDuration = null, bool restartAtNewInstance = false);

    ISoundPlayer? GetSoundPlayer(int internalSoundId);

    bool IsPlaying(int internalSoundId);

    void StopAllPlayers(int? exceptPlayerId = null);

    void FadeOutAllPlayers(Milliseconds fadeOutDuration, int? exceptPlayerId = null);

    SoundData GetDataFromSound(string filename);

    void ConvertToFLAC(string inputFile, string outputFile);
}
