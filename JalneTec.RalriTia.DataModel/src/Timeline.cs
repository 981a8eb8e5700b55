/*
 * A coded, named timeline with an admin-only flag and its list of events, which starts empty on a
 * new object, along with a string value and the usual timestamp and creator fields.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class Timeline : ICodeRecord
    {
        public int TimelineId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public bool OnlyAdmin { get; set; }
        public List<TimelineEvent> Events { get; set; } = new();
        public string? Value { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? Deleted { get; set; }
        public int? CreatedUserId { get; set; }
    }
}
