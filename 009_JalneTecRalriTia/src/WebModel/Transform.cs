using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.WebModel;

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
}
