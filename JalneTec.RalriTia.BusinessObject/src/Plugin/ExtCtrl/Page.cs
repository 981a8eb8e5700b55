/*
 * A page made of sections, with an optional title and code plus an optional knob button control.
 */
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl
{
    public class Page
    {
        public string? Title { get; set; }
        public string? Code { get; set; }
        public List<Section> Sections { get; set; } = new();
        public HiddenControl? KnobButtonControl { get; set; }
    }
}
