/*
 * Entity for one control on a surface. It belongs to a ControlSurface, optionally to a bank or
 * section, and sits at ControlIndex. It links to optional MIDI or OSC bindings, a trigger or
 * continuous action, and an appearance. Every link apart from ControlSurfaceId is a nullable key
 * with a matching navigation, which is filled only when a query includes it.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class ControlSurfaceAssignment
    {
        public int ControlSurfaceAssignmentId { get; set; }
        public int ControlSurfaceId { get; set; }
        public ControlSurface? ControlSurface { get; set; }
        public int? ControlSurfaceBankId { get; set; }
        public ControlSurfaceBank? ControlSurfaceBank { get; set; }
        public int? ControlSurfaceSectionId { get; set; }
        public ControlSurfaceSection? ControlSurfaceSection { get; set; }
        public int ControlIndex { get; set; }
        public string? Label { get; set; }
        public int? MidiBindingId { get; set; }
        public MidiBinding? MidiBinding { get; set; }
        public int? OscBindingId { get; set; }
        public OscBinding? OscBinding { get; set; }
        public int? TriggerActionId { get; set; }
        public TriggerAction? TriggerAction { get; set; }
        public int? ContinuousActionId { get; set; }
        public ContinuousAction? ContinuousAction { get; set; }
        public int? ButtonAppearanceId { get; set; }
        public ButtonAppearance? ButtonAppearance { get; set; }
    }
}
