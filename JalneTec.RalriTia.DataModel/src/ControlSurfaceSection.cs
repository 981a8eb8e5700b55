/*
 * Entity for a named, typed section of a control surface that assignments can point to.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class ControlSurfaceSection
    {
        public int ControlSurfaceSectionId { get; set; }
        public int ControlSurfaceId { get; set; }
        public ControlSurface? ControlSurface { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
    }
}
