/*
 * Maps business objects to web models and back.
 */
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.WebModel;

/// <summary>
/// FixtureControlStatusToWeb copies the fixture's control sources and preset codes. It then lists
/// one (function id, value) pair per single function of the personality, skipping ids in
/// hiddenFunctions (none when it is null) and using 0 where the modifier has no value.
/// </summary>
public static class Transform
{
    /// <summary>
    /// The fixture's visible functions with their current values
    /// </summary>
    public static WebFixtureControlStatus FixtureControlStatusToWeb(FixtureControlData data, int fixtureInstanceId, ICollection<string>? hiddenFunctions) => new()
    {
        FixtureInstanceId = fixtureInstanceId,
        ModifierControlledBy = data.ModifierControlledBy,
        ModifierPresetCode = data.ModifierPresetCode,
        IntensityControlledBy = data.IntensityControlledBy,
        IntensityPresetCode = data.IntensityPresetCode,
        ColorControlledBy = data.ColorControlledBy,
        ColorPresetCode = data.ColorPresetCode,
        CustomControlledBy = data.CustomControlledBy,
        CustomPresetCode = data.CustomPresetCode,
        EffectControlledBy = data.EffectControlledBy,
        EffectPresetCode = data.EffectPresetCode,
        SelectedEffectId = data.SelectedEffectId,
        EffectDimmer = data.EffectDimmer,
        Modifiers = data.Personality.GetSingleFunctions()
            .Where(f => hiddenFunctions == null || !hiddenFunctions.Contains(f.Id))
            .Select(f => (f.Id, data.Modifier.GetValue(f) ?? 0))
            .ToList(),
    };

    /// <summary>
    /// ApiId and LastConnect go out to the web, but Api below never writes them back.
    /// </summary>
    public static ApiModel ApiToWeb(Api api) => new()
    {
        ApiId = api.ApiId,
        Name = api.Name,
        RemoteControl = api.RemoteControl,
        Approved = api.Approved,
        LastConnect = api.LastConnect,
    };

    /// <summary>
    /// The stored account with the fields the web may change taken from the model
    /// </summary>
    public static Api Api(ApiModel model, Api existing)
    {
        // Changes and returns the passed-in instance itself; no new Api is created.
        existing.Name = model.Name;
        existing.RemoteControl = model.RemoteControl;
        existing.Approved = model.Approved;
        return existing;
    }
}
