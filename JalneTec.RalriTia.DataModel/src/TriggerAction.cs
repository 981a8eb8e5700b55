/*
 * Holds type, mode and play code strings plus loop, fade durations, dimmer scale, volume and
 * target surface and bank, all nullable so any of them may stay unset; RunToCompletion alone is a
 * plain bool.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class TriggerAction
    {
        public int TriggerActionId { get; set; }
        public string? Type { get; set; }
        public string? Mode { get; set; }
        public string? PlayCode { get; set; }
        public int? Loop { get; set; }
        public int? FadeInDurationMS { get; set; }
        public int? FadeOutDurationMS { get; set; }
        public double? DimmerScale { get; set; }
        public double? Volume { get; set; }
        public bool RunToCompletion { get; set; }
        public int? TargetControlSurfaceId { get; set; }
        public int? TargetBankIndex { get; set; }
    }
}
