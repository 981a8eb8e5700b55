/*
 * Web copy of one fixture's control state.
 */
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.WebModel;

/// <summary>
/// One fixture under control, as the web clients show it
/// </summary>
public class WebFixtureControlStatus
{
    public int FixtureInstanceId { get; set; }
    /// <summary>
    /// Each area (modifier, intensity, color, custom, effect) carries who controls it and a
    /// nullable preset code.
    /// </summary>
    public ControlledBy ModifierControlledBy { get; set; }
    public string? ModifierPresetCode { get; set; }
    public ControlledBy IntensityControlledBy { get; set; }
    public string? IntensityPresetCode { get; set; }
    public ControlledBy ColorControlledBy { get; set; }
    public string? ColorPresetCode { get; set; }
    public ControlledBy CustomControlledBy { get; set; }
    public string? CustomPresetCode { get; set; }
    public ControlledBy EffectControlledBy { get; set; }
    public string? EffectPresetCode { get; set; }
    public int? SelectedEffectId { get; set; }
    public double EffectDimmer { get; set; }
    /// <summary>
    /// Filled by Transform.FixtureControlStatusToWeb with (function id, value) pairs.
    /// </summary>
    public List<(string Id, double Value)> Modifiers { get; set; } = [];
}
