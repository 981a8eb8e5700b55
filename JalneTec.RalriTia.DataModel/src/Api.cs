/*
 * Entity for an API client row: its name, ApiKey and ClientKey, a nullable approval, the
 * remote-control flag, last connection time and the shared audit columns.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class Api : IRecord
    {
        public int ApiId { get; set; }
        public string? Name { get; set; }
        public string? ApiKey { get; set; }
        public string? ClientKey { get; set; }
        public bool? Approved { get; set; }
        public bool RemoteControl { get; set; }
        public DateTimeOffset? LastConnect { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? Deleted { get; set; }
        public int? CreatedUserId { get; set; }
    }
}
