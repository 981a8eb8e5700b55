/*
 * A named, typed record with a settings string and its list of buttons; Buttons starts as an empty
 * list, so a new object can take buttons without a null check.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class Satellite : IRecord
    {
        public int SatelliteId { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
        public string? SettingsValue { get; set; }
        public List<SatelliteButton> Buttons { get; set; } = new();
        public DateTimeOffset Created { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public DateTimeOffset? Deleted { get; set; }
        public int? CreatedUserId { get; set; }
    }
}
