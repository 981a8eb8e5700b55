/*
 * Holds the live state of every fixture and drives DMX output from it. UpdateFixtures loads
 * instances, profiles and zones, rebuilds the fixture table under lockObject, and on its first
 * call starts the fixture player with WriteDmx as the realtime callback. Manual changes, preset
 * fades and ambient states each set per-category owners and start a stepped fade of the fixture's
 * modifier. StopPreset and ClearAmbientState hand categories back to the newest ambient state that
 * holds them. Each change sets an auto-reset event that consumers wait on, and preset changes push
 * the active code lists to PortOperationManager.
 */
using JalneTec.PresetData.Types.Fixture;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The fixtures under control. Each fixture has one live modifier that is written to the DMX
/// output every frame; intensity, colour and custom values are each controlled by hand, by a
/// preset or by an ambient preset. State keys are fixture codes, zone codes or "" (all fixtures).
/// </summary>
public class FixtureManager : IFixtureManager
{
    /// <summary>
    /// Fade tick in milliseconds. A fade shorter than one tick is applied at once, so a 20 ms
    /// duration jumps straight to the target.
    /// </summary>
    private const int FadeStepMS = 25;

    /// <summary>
    /// Runtime record for one fixture. Modifier is created once and only changed in place, so the
    /// control data and WriteDmx always read the same object. Fade holds the source of the running
    /// fade so that a newer fade can cancel it.
    /// </summary>
    private sealed class Fixture
    {
        public required FixtureInstance Instance;
        public FixtureProfile? Profile;
        public Personality? Personality;
        public readonly FixtureModifier Modifier = new();
        /// <summary>
        /// Assigned by SetPersonality, which UpdateFixtures runs for every fixture before the table
        /// is used.
        /// </summary>
        public FixtureControlData Control = null!;
        public CancellationTokenSource? Fade;
    }

    private readonly ILogger log;
    private readonly IServerOperations serverOperations;
    private readonly PortOperationManager portOperationManager;
    private readonly IServiceProvider serviceProvider;
    /// <summary>
    /// Guards fixtures, profiles, zoneIds, ambientStates and the control records.
    /// </summary>
    private readonly object lockObject = new();
    /// <summary>
    /// Auto-reset: each Set releases one waiter and then resets, so several signals before a wait
    /// collapse into one.
    /// </summary>
    private readonly AutoResetEvent fixtureControlChanged = new(false);
    /// <summary>
    /// Kept in the order applied. Re-applying a preset moves it to the end, and Release takes the
    /// last match, so the most recent ambient state wins.
    /// </summary>
    private readonly List<(string Code, FixtureState State)> ambientStates = [];
    /// <summary>
    /// Keyed by FixtureInstanceId and replaced whole in UpdateFixtures rather than edited.
    /// </summary>
    private Dictionary<int, Fixture> fixtures = [];
    private Dictionary<int, FixtureProfile> profiles = [];
    /// <summary>
    /// Zone code to zone id; Resolve searches it by value to find a fixture's zone code.
    /// </summary>
    private Dictionary<string, int> zoneIds = [];
    /// <summary>
    /// Set once the player has been started with WriteDmx; later updates restart the player
    /// instead.
    /// </summary>
    private bool outputStarted;

    public FixtureManager(ILoggerFactory loggerFactory, IServerOperations serverOperations, PortOperationManager portOperationManager, IServiceProvider serviceProvider)
    {
        log = loggerFactory.CreateLogger<FixtureManager>();
        this.serverOperations = serverOperations;
        this.portOperationManager = portOperationManager;
        this.serviceProvider = serviceProvider;
    }

    public WaitHandle FixtureControlChangedHandle => fixtureControlChanged;

    public void SignalFixtureControlChanged() => fixtureControlChanged.Set();

    /// <summary>
    /// All three lists are fetched before the lock is taken, because C# does not allow an await
    /// inside a lock block.
    /// </summary>
    public async Task UpdateFixtures()
    {
        var instances = await serverOperations.ListFixtureInstances();
        var profileList = await serverOperations.ListFixtureProfiles();
        var zones = await serverOperations.ListZones();
        lock (lockObject)
        {
            // ToDictionary throws on a duplicate profile id or zone code, so these lists must be
            // unique.
            profiles = profileList.ToDictionary(x => x.FixtureProfileId);
            zoneIds = zones.ToDictionary(x => x.Code, x => x.ZoneId);
            var updated = new Dictionary<int, Fixture>();
            foreach (var instance in instances)
            {
                // A fixture that stays keeps its modifier and control state
                var fixture = fixtures.GetValueOrDefault(instance.FixtureInstanceId) ?? new Fixture { Instance = instance };
                // The instance is replaced even on reuse, so WriteDmx sees a changed universe or
                // start channel.
                fixture.Instance = instance;
                updated[instance.FixtureInstanceId] = fixture;
            }
            // Fixtures missing from the new list are dropped, because only listed instances went
            // into updated.
            fixtures = updated;
            // Personalities are recomputed after profiles is replaced, since SetPersonality looks
            // profiles up by id.
            foreach (var fixture in fixtures.Values)
                SetPersonality(fixture);
        }
        log.LogInformation("{Count} fixtures under control", fixtures.Count);

        var fixturePlayer = portOperationManager.FixturePlayer;
        // A fixture counts as enabled only if its profile was found and gave a personality.
        fixturePlayer.HasAnyEnabledFixtures = fixtures.Values.Any(x => x.Personality != null);
        // The first call starts realtime output with WriteDmx; later calls only restart the
        // player, so the callback is registered once.
        if (!outputStarted)
        {
            outputStarted = true;
            fixturePlayer.PlayRealtime(WriteDmx);
        }
        else
            portOperationManager.RestartFixturePlayer();
        SignalFixtureControlChanged();
    }

    /// <summary>
    /// Adds or replaces one profile and refreshes the personality of every fixture using it;
    /// SetPersonality carries their control records over.
    /// </summary>
    public void UpdateFixtureProfile(FixtureProfile fixtureProfile)
    {
        lock (lockObject)
        {
            profiles[fixtureProfile.FixtureProfileId] = fixtureProfile;
            foreach (var fixture in fixtures.Values.Where(x => x.Instance.FixtureProfileId == fixtureProfile.FixtureProfileId))
                SetPersonality(fixture);
        }
        SignalFixtureControlChanged();
    }

    private void SetPersonality(Fixture fixture)
    {
        // A missing profile id, an unknown profile or an unmatched personality name leaves
        // Personality null. WriteDmx then skips the fixture, and the control data gets an empty
        // Personality.
        var profile = fixture.Profile = fixture.Instance.FixtureProfileId is int id ? profiles.GetValueOrDefault(id) : null;
        fixture.Personality = profile?.GetPersonality(fixture.Instance.PersonalityName ?? string.Empty);
        // A new record replaces the old one every time, so a record fetched earlier through
        // GetFixtureControlData is no longer the live one. The fields below carry the control
        // state across.
        var control = new FixtureControlData { Personality = fixture.Personality ?? new Personality(), Modifier = fixture.Modifier };
        if (fixture.Control != null)
        {
            control.ModifierControlledBy = fixture.Control.ModifierControlledBy;
            control.ModifierPresetCode = fixture.Control.ModifierPresetCode;
            control.IntensityControlledBy = fixture.Control.IntensityControlledBy;
            control.IntensityPresetCode = fixture.Control.IntensityPresetCode;
            control.ColorControlledBy = fixture.Control.ColorControlledBy;
            control.ColorPresetCode = fixture.Control.ColorPresetCode;
            control.CustomControlledBy = fixture.Control.CustomControlledBy;
            control.CustomPresetCode = fixture.Control.CustomPresetCode;
            control.EffectControlledBy = fixture.Control.EffectControlledBy;
            control.SelectedEffectId = fixture.Control.SelectedEffectId;
            control.EffectDimmer = fixture.Control.EffectDimmer;
        }
        fixture.Control = control;
    }

    /// <summary>
    /// Writes every fixture's modifier into its universe, scaled by the player's dimmer and the
    /// fixture's zone dimmer.
    /// </summary>
    private void WriteDmx(long position, double dimmer)
    {
        // Looked up through the service provider on every frame. If none is registered,
        // serverState is null and every zone dimmer is 1.0.
        var serverState = serviceProvider.GetService<IStorageManager>()?.CurrentStateChanged.Value;
        foreach (var fixture in fixtures.Values)
        {
            if (fixture.Personality == null)
                continue;
            // Example: a player dimmer of 0.8 and a zone dimmer of 0.5 write the modifier at 0.4.
            // Fixtures without a zone use 1.0.
            var zoneDimmer = fixture.Instance.ZoneId is int zoneId && serverState != null ? serverState.GetZoneDimmer(zoneId) : 1.0;
            var buffer = portOperationManager.FixturePlayer.GetWriteBuffer(fixture.Instance.Universe);
            // Profile is non-null here, since SetPersonality only sets a Personality from a
            // profile it found.
            fixture.Profile!.PopulateDmxData(buffer, fixture.Instance.StartChannel, fixture.Personality, fixture.Modifier, dimmer * zoneDimmer, fixture.Instance);
        }
    }

    /// <summary>
    /// A null fixtureInstanceId applies the modifier to every fixture.
    /// </summary>
    public void UpdateFixtureModifier(int? fixtureInstanceId, FixtureModifier fixtureModifier, string source, bool preserveMode)
    {
        log.LogDebug("Fixture control of {FixtureInstanceId} from {Source}", fixtureInstanceId, source);
        lock (lockObject)
        {
            foreach (var fixture in fixtures.Values.Where(x => fixtureInstanceId == null || x.Instance.FixtureInstanceId == fixtureInstanceId))
            {
                // The running fade is cancelled first; both its loop and its final SetFrom check
                // the token.
                fixture.Fade?.Cancel();
                fixture.Modifier.SetFrom(fixtureModifier);
                // With preserveMode the values change but each category keeps its owner and preset
                // code. Otherwise all three categories become Manual with no preset code.
                if (!preserveMode)
                {
                    foreach (var category in new[] { ModifierCategory.LightIntensity, ModifierCategory.Color, ModifierCategory.Custom })
                        SetControl(fixture, category, ControlledBy.Manual, null);
                }
            }
        }
        SignalFixtureControlChanged();
    }

    /// <summary>
    /// Expands the entries to one per fixture code: an entry for a fixture wins over one for its
    /// zone, which wins over the one for all fixtures (""). Keys that name neither are dropped.
    /// </summary>
    public Task<FixtureState> ResolveEntriesAsync(FixtureState? entries)
    {
        // Dimmer values pass through untouched. A null entries gives a state with null modifier
        // maps and empty ZoneDimmers.
        var resolved = new FixtureState
        {
            MasterDimmer = entries?.MasterDimmer,
            EffectDimmer = entries?.EffectDimmer,
            ZoneDimmers = entries?.ZoneDimmers ?? new(),
        };
        if (entries == null)
            return Task.FromResult(resolved);
        lock (lockObject)
        {
            resolved.IntensityModifiers = Resolve(entries.IntensityModifiers);
            resolved.ColorModifiers = Resolve(entries.ColorModifiers);
            resolved.CustomModifiers = Resolve(entries.CustomModifiers);
        }
        return Task.FromResult(resolved);
    }

    private Dictionary<string, T>? Resolve<T>(Dictionary<string, T>? entries)
    {
        if (entries == null)
            return null;
        var result = new Dictionary<string, T>();
        foreach (var fixture in fixtures.Values)
        {
            // Finds the fixture's zone code by reverse lookup. If there is no match, or the
            // fixture has no zone, Key is null and only the fixture entry and the all-fixtures
            // entry can apply.
            var zoneCode = zoneIds.FirstOrDefault(x => x.Value == fixture.Instance.ZoneId).Key;
            // Example: with entries {"": A, "Z1": B, "F3": C}, fixture F3 in zone Z1 gets C, any
            // other fixture in Z1 gets B, and every other fixture gets A.
            if (entries.TryGetValue(fixture.Instance.Code, out var value) ||
                (zoneCode != null && entries.TryGetValue(zoneCode, out value)) ||
                entries.TryGetValue(string.Empty, out value))
                result[fixture.Instance.Code] = value;
        }
        // Keys are fixture codes only; a fixture that no entry matches is absent from the result,
        // not given a default.
        return result;
    }

    public Task FadeToStateAsync(Milliseconds duration, FixtureState state, Preset preset)
    {
        // A null preset counts as manual control with no code. Ambient presets are marked Ambient
        // here, but unlike in ApplyAmbientAsync they are not added to ambientStates and they
        // override manual control.
        var controlledBy = preset == null ? ControlledBy.Manual : preset.IsAmbient ? ControlledBy.Ambient : ControlledBy.Preset;
        lock (lockObject)
        {
            foreach (var fixture in fixtures.Values)
            {
                // Target starts from the current modifier, so values the state does not hold for
                // this fixture fade to what they already are.
                var target = Target(fixture, state, out var categories);
                foreach (var category in categories)
                    SetControl(fixture, category, controlledBy, preset?.Code);
                // Fixtures the state does not mention keep their owners and any running fade.
                if (categories.Count > 0)
                    StartFade(fixture, target, duration);
            }
        }
        // Runs outside the lock; the getters it calls take the lock themselves.
        UpdatePresetCodes();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The ambient state lies under manual and preset control: it shows on the parts of fixtures
    /// nothing else controls, and they go back to it when released.
    /// </summary>
    public Task ApplyAmbientAsync(Milliseconds duration, FixtureState state, Preset preset)
    {
        lock (lockObject)
        {
            // Applying the same preset code again replaces its earlier state and moves it to the
            // end of the list.
            ambientStates.RemoveAll(x => x.Code == preset.Code);
            ambientStates.Add((preset.Code, state));
            foreach (var fixture in fixtures.Values)
            {
                Target(fixture, state, out var categories);
                // Categories held by manual control or a preset are left alone and fall back to
                // this state when released. For example, a fixture whose colour is held by a
                // preset gets only the ambient intensity.
                categories.RemoveAll(x => GetControl(fixture, x) is ControlledBy.Manual or ControlledBy.Preset);
                if (categories.Count == 0)
                    continue;
                foreach (var category in categories)
                    SetControl(fixture, category, ControlledBy.Ambient, preset.Code);
                // Target is computed again on the filtered state so that only the freed categories
                // change; the first call's result would also change the held ones.
                StartFade(fixture, Target(fixture, FilterState(state, categories), out _), duration);
            }
        }
        UpdatePresetCodes();
        return Task.CompletedTask;
    }

    public void ClearAmbientState(Milliseconds duration, string presetCode)
    {
        lock (lockObject)
        {
            // The state is removed before Release, so the categories it owned fall back to an
            // older ambient state that holds them, or else to off.
            ambientStates.RemoveAll(x => x.Code == presetCode);
            Release(ControlledBy.Ambient, presetCode, duration);
        }
        UpdatePresetCodes();
    }

    /// <summary>
    /// Releases what the preset controls, back to the ambient state or else to off.
    /// </summary>
    public void StopPreset(string presetCode, Milliseconds? fadeOutDuration = null)
    {
        // A null fade-out duration releases at once, because Zero is shorter than one fade step.
        lock (lockObject)
            Release(ControlledBy.Preset, presetCode, fadeOutDuration ?? Milliseconds.Zero);
        UpdatePresetCodes();
    }

    private void Release(ControlledBy controlledBy, string presetCode, Milliseconds duration)
    {
        // Builds one target for each fixture from its live modifier, overwrites only the released
        // categories, then runs a single fade for all of them.
        foreach (var fixture in fixtures.Values)
        {
            var target = new FixtureModifier(fixture.Modifier);
            var released = false;
            foreach (var category in new[] { ModifierCategory.LightIntensity, ModifierCategory.Color, ModifierCategory.Custom })
            {
                // Only categories held by this kind of control with this exact preset code are
                // released; the same code under another kind of control is kept.
                if (GetControl(fixture, category) != controlledBy || GetPresetCode(fixture, category) != presetCode)
                    continue;
                released = true;
                // The newest ambient state that holds this fixture and category wins; when none
                // does, the default tuple has a null State.
                var ambient = ambientStates.LastOrDefault(x => Holds(x.State, fixture, category));
                // With no ambient state, the category fades to a new FixtureModifier's values for
                // it.
                var categoryTarget = ambient.State == null ? new FixtureModifier() : Target(fixture, FilterState(ambient.State, [category]), out _);
                // ambient.Code is null when no ambient state matched, so the preset code is
                // cleared along with the owner.
                SetControl(fixture, category, ambient.State == null ? ControlledBy.None : ControlledBy.Ambient, ambient.Code);
                CopyCategory(categoryTarget, target, category);
            }
            if (released)
                StartFade(fixture, target, duration);
        }
    }

    /// <summary>
    /// Keeps the maps of the chosen categories and nulls the rest; dimmers are not copied, since
    /// Target reads only the three maps.
    /// </summary>
    private static FixtureState FilterState(FixtureState state, ICollection<ModifierCategory> categories) => new()
    {
        IntensityModifiers = categories.Contains(ModifierCategory.LightIntensity) ? state.IntensityModifiers : null,
        ColorModifiers = categories.Contains(ModifierCategory.Color) ? state.ColorModifiers : null,
        CustomModifiers = categories.Contains(ModifierCategory.Custom) ? state.CustomModifiers : null,
    };

    /// <summary>
    /// The fixture's modifier with the values the state holds for it; categories tells which.
    /// </summary>
    private static FixtureModifier Target(Fixture fixture, FixtureState state, out List<ModifierCategory> categories)
    {
        var code = fixture.Instance.Code;
        var target = new FixtureModifier(fixture.Modifier);
        categories = [];
        // The == true test treats a null map and a missing code alike: the category is skipped.
        if (state.IntensityModifiers?.TryGetValue(code, out var intensity) == true)
        {
            target.Intensity = intensity.Intensity;
            categories.Add(ModifierCategory.LightIntensity);
        }
        if (state.ColorModifiers?.TryGetValue(code, out var color) == true)
        {
            target.Red = color.Red;
            target.Green = color.Green;
            target.Blue = color.Blue;
            target.Amber = color.Amber;
            target.White = color.White;
            target.CoolWhite = color.CoolWhite;
            target.WarmWhite = color.WarmWhite;
            target.UltraViolet = color.UltraViolet;
            categories.Add(ModifierCategory.Color);
        }
        if (state.CustomModifiers?.TryGetValue(code, out var custom) == true)
        {
            // The dictionary is copied, so later changes to the modifier do not alter the state
            // passed in.
            target.Others = new Dictionary<string, double>(custom.Values);
            categories.Add(ModifierCategory.Custom);
        }
        return target;
    }

    /// <summary>
    /// True when the state has an entry for the fixture's code in that one category; Release uses
    /// it to pick an ambient fallback.
    /// </summary>
    private static bool Holds(FixtureState state, Fixture fixture, ModifierCategory category)
    {
        Target(fixture, FilterState(state, [category]), out var categories);
        return categories.Count > 0;
    }

    /// <summary>
    /// Copies one category's values from source to target; for Custom the whole Others dictionary
    /// is replaced with a copy.
    /// </summary>
    private static void CopyCategory(FixtureModifier source, FixtureModifier target, ModifierCategory category)
    {
        switch (category)
        {
            case ModifierCategory.LightIntensity:
                target.Intensity = source.Intensity;
                break;
            case ModifierCategory.Color:
                (target.Red, target.Green, target.Blue, target.Amber) = (source.Red, source.Green, source.Blue, source.Amber);
                (target.White, target.CoolWhite, target.WarmWhite, target.UltraViolet) = (source.White, source.CoolWhite, source.WarmWhite, source.UltraViolet);
                break;
            case ModifierCategory.Custom:
                target.Others = new Dictionary<string, double>(source.Others);
                break;
        }
    }

    /// <summary>
    /// Fades the fixture's live modifier to the target in steps; a new fade on the fixture ends
    /// the one before.
    /// </summary>
    private void StartFade(Fixture fixture, FixtureModifier target, Milliseconds duration)
    {
        // Any running fade is cancelled, even when the new change is instant.
        fixture.Fade?.Cancel();
        if (duration.InternalValue < FadeStepMS)
        {
            // Below one step, and for Zero, the target is set at once.
            fixture.Modifier.SetFrom(target);
            SignalFixtureControlChanged();
            return;
        }
        // The task keeps this source, so it still sees its own cancellation after fixture.Fade
        // points to a newer fade.
        var cts = fixture.Fade = new CancellationTokenSource();
        // Channel ids to fade are the upper-cased first-range function of each channel in a
        // default modifier's personality, plus every custom key on either the live or the target
        // modifier.
        var ids = new HashSet<string>(new FixtureModifier().GetPersonality().Channels.Select(x => x.Ranges[0].Function.ToString().ToUpper()));
        ids.UnionWith(fixture.Modifier.Others.Keys);
        ids.UnionWith(target.Others.Keys);
        // Each entry gives a start value, a destination value and a setter.
        var faderData = fixture.Modifier.GetFaderData(target, ids);
        _ = Task.Run(async () =>
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Progress p is elapsed time divided by duration, not a step count, so a slow tick
            // does not stretch the fade. Example: with a 1000 ms duration and 250 ms elapsed, p is
            // 0.25, so a value going from 0 to 1 is set to 0.25.
            for (var p = 0.0; p < 1 && !cts.IsCancellationRequested; p = clock.Elapsed.TotalMilliseconds / duration.InternalValue)
            {
                foreach (var (value, destinationValue, set) in faderData)
                    set(value + (destinationValue - value) * p);
                await Task.Delay(FadeStepMS);
            }
            // The loop stops before p reaches 1, so the target is set exactly at the end. A
            // cancelled fade leaves its last step in place.
            if (!cts.IsCancellationRequested)
                fixture.Modifier.SetFrom(target);
            // Signals even after cancellation, so waiters are woken either way.
            SignalFixtureControlChanged();
        });
    }

    /// <summary>
    /// Any category other than intensity or colour is treated as Custom, here and in GetPresetCode
    /// and SetControl.
    /// </summary>
    private static ControlledBy GetControl(Fixture fixture, ModifierCategory category) => category switch
    {
        ModifierCategory.LightIntensity => fixture.Control.IntensityControlledBy,
        ModifierCategory.Color => fixture.Control.ColorControlledBy,
        _ => fixture.Control.CustomControlledBy,
    };

    private static string? GetPresetCode(Fixture fixture, ModifierCategory category) => category switch
    {
        ModifierCategory.LightIntensity => fixture.Control.IntensityPresetCode,
        ModifierCategory.Color => fixture.Control.ColorPresetCode,
        _ => fixture.Control.CustomPresetCode,
    };

    /// <summary>
    /// Also records this change as ModifierControlledBy and ModifierPresetCode, so those two always
    /// follow the category set last.
    /// </summary>
    private static void SetControl(Fixture fixture, ModifierCategory category, ControlledBy controlledBy, string? presetCode)
    {
        var control = fixture.Control;
        switch (category)
        {
            case ModifierCategory.LightIntensity:
                (control.IntensityControlledBy, control.IntensityPresetCode) = (controlledBy, presetCode);
                break;
            case ModifierCategory.Color:
                (control.ColorControlledBy, control.ColorPresetCode) = (controlledBy, presetCode);
                break;
            default:
                (control.CustomControlledBy, control.CustomPresetCode) = (controlledBy, presetCode);
                break;
        }
        (control.ModifierControlledBy, control.ModifierPresetCode) = (controlledBy, presetCode);
    }

    /// <summary>
    /// Pushes both preset code lists to the port manager and signals a control change; it runs
    /// after every preset or ambient change.
    /// </summary>
    private void UpdatePresetCodes()
    {
        portOperationManager.UpdateActiveTempPresetCodes(GetActiveTempPresetCodes().ToList());
        portOperationManager.UpdateActiveAmbientPresetCodes(GetActiveAmbientPresetCodes().ToList());
        SignalFixtureControlChanged();
    }

    public IEnumerable<string> GetActiveAmbientPresetCodes()
    {
        lock (lockObject)
            return ambientStates.Select(x => x.Code).ToList();
    }

    /// <summary>
    /// The (not ambient) presets that still control a part of any fixture
    /// </summary>
    public IEnumerable<string> GetActiveTempPresetCodes()
    {
        lock (lockObject)
        {
            // A preset code is listed once, however many categories or fixtures it controls.
            return fixtures.Values.SelectMany(f => new[] { ModifierCategory.LightIntensity, ModifierCategory.Color, ModifierCategory.Custom }
                    .Where(c => GetControl(f, c) == ControlledBy.Preset).Select(c => GetPresetCode(f, c)!))
                .Distinct().ToList();
        }
    }

    /// <summary>
    /// Ambient and None owners do not count; only manual or preset control in some category does.
    /// </summary>
    public bool HasActiveFixtureControl()
    {
        lock (lockObject)
            return fixtures.Values.Any(f => f.Control.IntensityControlledBy is ControlledBy.Manual or ControlledBy.Preset ||
                f.Control.ColorControlledBy is ControlledBy.Manual or ControlledBy.Preset ||
                f.Control.CustomControlledBy is ControlledBy.Manual or ControlledBy.Preset);
    }

    /// <summary>
    /// Takes a snapshot from the live modifiers. Custom values are copied, so the result does not
    /// change with later fades.
    /// </summary>
    public FixtureState GetFixtureState()
    {
        lock (lockObject)
        {
            var state = new FixtureState { IntensityModifiers = [], ColorModifiers = [], CustomModifiers = [], IntensityControlledBy = [], ColorControlledBy = [], CustomControlledBy = [], FixtureEffectIds = [] };
            foreach (var fixture in fixtures.Values)
            {
                var (code, m, control) = (fixture.Instance.Code, fixture.Modifier, fixture.Control);
                state.IntensityModifiers[code] = new LightIntensityModifier { Intensity = m.Intensity, PresetCode = control.IntensityPresetCode };
                state.ColorModifiers[code] = new ColorModifier { Red = m.Red, Green = m.Green, Blue = m.Blue, Amber = m.Amber, White = m.White, CoolWhite = m.CoolWhite, WarmWhite = m.WarmWhite, UltraViolet = m.UltraViolet, PresetCode = control.ColorPresetCode };
                state.CustomModifiers[code] = new CustomModifier { Values = new Dictionary<string, double>(m.Others), PresetCode = control.CustomPresetCode };
                state.IntensityControlledBy[code] = control.IntensityControlledBy;
                state.ColorControlledBy[code] = control.ColorControlledBy;
                state.CustomControlledBy[code] = control.CustomControlledBy;
                // Only fixtures with a selected effect get an entry in FixtureEffectIds.
                if (control.SelectedEffectId is int effectId)
                    state.FixtureEffectIds[code] = effectId;
            }
            return state;
        }
    }

    /// <summary>
    /// Returns the live control record, not a copy; an unknown id throws KeyNotFoundException.
    /// </summary>
    public FixtureControlData GetFixtureControlData(int fixtureInstanceId)
    {
        lock (lockObject)
            return fixtures[fixtureInstanceId].Control;
    }

    /// <summary>
    /// ToList runs inside the lock, so the list is not affected by later table swaps, though the
    /// records in it are still the live ones.
    /// </summary>
    public IEnumerable<(FixtureInstance Instance, FixtureControlData ControlData)> GetAllFixtureControlDataWithInstances()
    {
        lock (lockObject)
            return fixtures.Values.Select(x => (x.Instance, x.Control)).ToList();
    }
}
