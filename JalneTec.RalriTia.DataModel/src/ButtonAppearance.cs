/*
 * Entity for a button's look: icon, font size, and on and off colours for background and
 * indicator, all stored as text.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class ButtonAppearance
    {
        public int ButtonAppearanceId { get; set; }
        public string? Icon { get; set; }
        public double FontSize { get; set; }
        public string? BackgroundColorOn { get; set; }
        public string? BackgroundColorOff { get; set; }
        public string? IndicatorColorOn { get; set; }
        public string? IndicatorColorOff { get; set; }
    }
}
