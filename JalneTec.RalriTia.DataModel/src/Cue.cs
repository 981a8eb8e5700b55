/*
 * Entity for a cue. Code, Name, OnlyAdmin, SoundId and ContentHash are columns, and
 * Transform.CueToDb serializes the full cue into Value.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class Cue : ICodeRecord
    {
        public int CueId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public bool OnlyAdmin { get; set; }
        public int? SoundId { get; set; }
        public string? ContentHash { get; set; }
        public string? Value { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? Deleted { get; set; }
        public int? CreatedUserId { get; set; }
    }
}
