/*
 * Identifies one control: a required id, an optional status id, a control type and an optional
 * selector value.
 */
namespace JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl
{
    public class HiddenControl
    {
        public string ControlId { get; set; } = null!;
        public string? StatusControlId { get; set; }
        public ControlTypes ControlType { get; set; }
        public int? SelectorValue { get; set; }
    }
}
