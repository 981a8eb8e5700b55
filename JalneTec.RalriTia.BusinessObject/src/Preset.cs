namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// Entries holds the preset's modifiers per zone label, as a FixtureState.
    /// </summary>
    public class Preset
    {
        public int PresetId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
        public bool IsAmbient { get; set; }
        public FixtureState? Entries { get; set; }
    }
}
