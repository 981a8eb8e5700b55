namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// A cue that uses a sound
    /// </summary>
    public class SoundLink
    {
        public int CueId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
    }
}
