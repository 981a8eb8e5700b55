/*
 * Entity for a fixture instance, with optional links to a FixtureProfile and a Zone through
 * nullable keys and navigations. Transform keeps both keys as columns and the remaining settings
 * in Value.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class FixtureInstance : ICodeRecord
    {
        public int FixtureInstanceId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public int? FixtureProfileId { get; set; }
        public FixtureProfile? FixtureProfile { get; set; }
        public int? ZoneId { get; set; }
        public Zone? Zone { get; set; }
        public string? Value { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? Deleted { get; set; }
        public int? CreatedUserId { get; set; }
    }
}
