/*
 * Settings of a triggered action: type, mode, what to play, loop, optional fades and an optional
 * target surface and bank; dimmer scale and volume default to 1.0.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class TriggerActionBase
    {
        public TriggerActionTypes Type { get; set; }
        public TriggerActionMode Mode { get; set; }
        public string? PlayCode { get; set; }
        public int Loop { get; set; }
        public int? FadeInDurationMS { get; set; }
        public int? FadeOutDurationMS { get; set; }
        public double DimmerScale { get; set; } = 1.0;
        public double Volume { get; set; } = 1.0;
        public bool RunToCompletion { get; set; }
        public int? TargetControlSurfaceId { get; set; }
        public int? TargetBankIndex { get; set; }
    }
}
