namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// The modifiers that together drive a fixture: intensity, colour, custom values and effect.
    /// </summary>
    public class FixtureDriver
    {
        public LightIntensityModifier IntensityModifier { get; set; } = new();
        public ColorModifier ColorModifier { get; set; } = new();
        public CustomModifier CustomModifier { get; set; } = new();
        public EffectModifier EffectModifier { get; set; } = new();
    }
}
