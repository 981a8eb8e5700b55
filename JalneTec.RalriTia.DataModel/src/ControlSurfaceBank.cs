/*
 * Entity for one bank of a control surface. BankIndex orders the banks when Transform reads them,
 * and the On and Off colours become the bank's default indicator colours.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class ControlSurfaceBank
    {
        public int ControlSurfaceBankId { get; set; }
        public int ControlSurfaceId { get; set; }
        public ControlSurface? ControlSurface { get; set; }
        public int BankIndex { get; set; }
        public string? Name { get; set; }
        public string? DefaultIndicatorColorOn { get; set; }
        public string? DefaultIndicatorColorOff { get; set; }
    }
}
