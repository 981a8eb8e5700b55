/*
 * Holds one double per color component, from red through ultraviolet, each zero unless set, plus
 * an optional preset reference by id or by code.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class ColorModifier
    {
        public int? PresetId { get; set; }
        public string? PresetCode { get; set; }
        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
        public double Amber { get; set; }
        public double White { get; set; }
        public double CoolWhite { get; set; }
        public double WarmWhite { get; set; }
        public double UltraViolet { get; set; }
    }
}
