/*
 * One bank of a control surface, with default indicator colors for its active and inactive states.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class ControlSurfaceBank
    {
        public int ControlSurfaceBankId { get; set; }
        public string? Name { get; set; }
        public string? DefaultIndicatorColorActive { get; set; }
        public string? DefaultIndicatorColorInactive { get; set; }
    }
}
