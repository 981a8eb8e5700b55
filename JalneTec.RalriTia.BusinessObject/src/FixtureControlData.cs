/*
 * Pairs a Personality with a FixtureModifier. For the modifier as a whole and for each of its
 * intensity, color, custom and effect parts, it records a ControlledBy value and an optional
 * preset code. The effect part also carries the selected effect id and a dimmer. Personality and
 * Modifier are declared non-null but start null, so they must be assigned before they are read.
 */
using JalneTec.PresetData.Types.Fixture;

namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// A fixture under control: its personality, its modifier and what controls each part of it
    /// </summary>
    public class FixtureControlData
    {
        public Personality Personality { get; set; } = null!;
        public FixtureModifier Modifier { get; set; } = null!;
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
    }
}
