/*
 * Optional display settings for a button: an icon, a font size, and separate background and
 * indicator colors for the active and inactive states.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class ButtonAppearance
    {
        public string? Icon { get; set; }
        public double? FontSize { get; set; }
        public string? BackgroundColorActive { get; set; }
        public string? BackgroundColorInactive { get; set; }
        public string? IndicatorColorActive { get; set; }
        public string? IndicatorColorInactive { get; set; }
    }
}
