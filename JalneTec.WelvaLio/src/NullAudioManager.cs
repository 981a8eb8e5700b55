using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio;

/// <summary>
/// NullAudioManager class is for disable audio
/// </summary>
public class NullAudioManager(ILoggerFactory loggerFactory) : BaseAudioManager(loggerFactory.CreateLogger<NullAudioManager>()), IAudioManager
{
    private readonly ILoggerFactory loggerFactory = loggerFactory;

    /// <summary>
    /// Load sound, not supported
    /// </summary>
    /// <returns>Returns <see langword="null"/> as this is NullAudioManager</returns>
    public override ISoundPlayer LoadSound(string fullSoundFilename, int? internalSoundId, string code, string name,
        double initialVolume, Milliseconds syncItemOffset, double volumeAdjustment = 1, Speakers speakers = Speakers.None, int? syncItemLoop = null, Milliseconds? inPoint = null,
        Milliseconds? outPoint = null, Milliseconds? maxDuration = null, bool restartAtNewInstance = false) => null;

    /// <summary>
    /// Disable audio by set available to false.
    /// </summary>
    /// <param name="disableAudio">Not used</param>
    /// <param name="deviceId">Not used</param>
    /// <param name="frequency">Not used</param>
    /// <param name="hasAudioBoard">Not used</param>
    public override void Initialize(bool disableAudio, string deviceId, int frequency, bool hasAudioBoard)
    {
        log.LogInformation("Initializing NullAudioManager");

        // Clearing the available flag tells the base manager that no audio output exists, whatever
        // arguments were passed.
        available = false;
    }

    /// <summary>
    /// Not supported
    /// </summary>
    /// <param name="filename">Not used</param>
    /// <returns>Nothing, always throws</returns>
    /// <exception cref="NotSupportedException">There is no way to get sound data without audio device</exception>
    public SoundData GetDataFromSound(string filename) => throw new NotSupportedException();

    /// <summary>
    /// Not supported
    /// </summary>
    /// <param name="inputFile">Not used</param>
    /// <param name="outputFile">Not used</param>
    /// <exception cref="NotSupportedException">Convert to WAV is not allowed when audio disabled</exception>
    public void ConvertToWAV(string inputFile, string outputFile) => throw new NotSupportedException();

    /// <summary>
    /// Not supported
    /// </summary>
    /// <param name="inputFile">Not used</param>
    /// <param name="outputFile">Not used</param>
    /// <exception cref="NotSupportedException">Convert to FLAC is not allowed when audio is disabled</exception>
    public void ConvertToFLAC(string inputFile, string outputFile) => throw new NotSupportedException();

    /// <summary>
    /// Get the id/name tuple for all the audio output devices of the system.
    /// </summary>
    /// <param name="includeDefault">Include the default device</param>
    /// <returns>The audio devices from the base audio manager</returns>
    public override IList<AudioDevice> GetAudioDevices(bool includeDefault)
    {
        // Devices still come from the base manager, so they can be listed even when audio is
        // disabled.
        return base.GetAudioDevices(includeDefault);
    }

    /// <inheritdoc />
    public override double MasterVolume
    {
        // Volume always reads full and writes are ignored, since no sound plays.
        get => 1;
        set { }
    }

    /// <inheritdoc />
    public override bool MasterMute
    {
        get => false;
        set { }
    }
}
