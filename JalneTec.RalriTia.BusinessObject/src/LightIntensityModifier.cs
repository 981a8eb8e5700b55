/*
 * An intensity value with an optional preset reference by id or code.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class LightIntensityModifier
    {
        public int? PresetId { get; set; }
        public string? PresetCode { get; set; }
        public double Intensity { get; set; }
    }
}
