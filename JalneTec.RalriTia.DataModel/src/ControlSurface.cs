/*
 * Entity for a control surface with an optional OscClient link and its banks, sections and
 * assignments. The three collections start as empty lists, so they are not null when a query
 * leaves them unloaded.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class ControlSurface : IRecord
    {
        public int ControlSurfaceId { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
        public string? SettingsValue { get; set; }
        public int? OscClientId { get; set; }
        public OscClient? OscClient { get; set; }
        public List<ControlSurfaceBank> Banks { get; set; } = new();
        public List<ControlSurfaceSection> Sections { get; set; } = new();
        public List<ControlSurfaceAssignment> Assignments { get; set; } = new();
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? Deleted { get; set; }
        public int? CreatedUserId { get; set; }
    }
}
