/*
 * Holds the pages of a control layout and answers two questions about them: which control and
 * status ids they use, and whether every section control has an id. Validate stops at the first
 * section control without an id, and it never checks the knob button control.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl
{
    public class Settings : IPluginSettings
    {
        public List<Page> Pages { get; set; } = new();

        /// <summary>
        /// Every control and status id named by the pages, each once.
        /// </summary>
        public IEnumerable<string> GetAllUsedControlIds()
        {
            // Each section control is taken as a HiddenControl and the page's knob control is
            // appended after them; OfType then drops that knob when it is null.
            var controls = Pages.SelectMany(p => p.Sections.SelectMany(s => s.Controls).Cast<HiddenControl>()
                .Append(p.KnobButtonControl)).OfType<HiddenControl>();
            return controls.SelectMany(c => new[] { c.ControlId, c.StatusControlId, (c as Control)?.LevelMuteControlId })
                .Where(id => !string.IsNullOrEmpty(id)).Distinct()!;
        }

        public void Validate()
        {
            foreach (var control in Pages.SelectMany(p => p.Sections.SelectMany(s => s.Controls)))
            {
                if (string.IsNullOrEmpty(control.ControlId))
                    throw new ArgumentException($"Control '{control.Name}' has no control id");
            }
        }
    }
}
