/*
 * External control definition that extends HiddenControl with display fields (name, description,
 * icon, color), a confirm flag, an optional switch timeout and a level mute link. Enabled starts
 * true.
 */
namespace JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl
{
    public class Control : HiddenControl
    {
        public bool Enabled { get; set; } = true;
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Icon { get; set; }
        public bool Confirm { get; set; }
        public int? SwitchTimeoutSeconds { get; set; }
        public string? Color { get; set; }
        public string? LevelMuteControlId { get; set; }
        public bool? UnmuteOnLevelChange { get; set; }
    }
}
