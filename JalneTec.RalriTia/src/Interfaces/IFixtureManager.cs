/*
 * Contract for the component that owns live fixture output. Callers load fixtures with
 * UpdateFixtures, push manual modifiers or preset and ambient states into it, and stop or clear
 * those by preset code. They read back the combined state and the control data for each fixture.
 */
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// The fixtures under control: their modifiers, presets, ambient states and DMX
/// </summary>
public interface IFixtureManager
{
    Task UpdateFixtures();
    void UpdateFixtureProfile(FixtureProfile fixtureProfile);
    void UpdateFixtureModifier(int? fixtureInstanceId, FixtureModifier fixtureModifier, string source, bool preserveMode);
    Task<FixtureState> ResolveEntriesAsync(FixtureState? entries);
    Task FadeToStateAsync(Milliseconds duration, FixtureState state, Preset preset);
    Task ApplyAmbientAsync(Milliseconds duration, FixtureState state, Preset preset);
    void ClearAmbientState(Milliseconds duration, string presetCode);
    IEnumerable<string> GetActiveAmbientPresetCodes();
    IEnumerable<string> GetActiveTempPresetCodes();
    void StopPreset(string presetCode, Milliseconds? fadeOutDuration = null);
    FixtureState GetFixtureState();
    FixtureControlData GetFixtureControlData(int fixtureInstanceId);
    IEnumerable<(FixtureInstance Instance, FixtureControlData ControlData)> GetAllFixtureControlDataWithInstances();
    bool HasActiveFixtureControl();
    /// <summary>
    /// Signalled after control changes, so a consumer can wait on it instead of polling;
    /// SignalFixtureControlChanged sets it by hand.
    /// </summary>
    WaitHandle FixtureControlChangedHandle { get; }
    void SignalFixtureControlChanged();
}
