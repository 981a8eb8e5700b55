/*
 * Selected effect id, if any, and its dimmer, which defaults to 1.0.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class EffectModifier
    {
        public int? EffectId { get; set; }
        public double Dimmer { get; set; } = 1.0;
    }
}
