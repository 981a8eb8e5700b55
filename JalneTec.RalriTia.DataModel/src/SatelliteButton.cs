/*
 * One button of a satellite at ButtonIndex, holding each link as both an id and an object; the
 * trigger action and the appearance are optional, since their ids are nullable.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class SatelliteButton
    {
        public int SatelliteButtonId { get; set; }
        public int SatelliteId { get; set; }
        public Satellite? Satellite { get; set; }
        public int ButtonIndex { get; set; }
        public int? TriggerActionId { get; set; }
        public TriggerAction? TriggerAction { get; set; }
        public int? ButtonAppearanceId { get; set; }
        public ButtonAppearance? ButtonAppearance { get; set; }
    }
}
