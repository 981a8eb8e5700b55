/*
 * A titled group of controls that is enabled by default and starts with an empty control list.
 */
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl
{
    public class Section
    {
        public string? Title { get; set; }
        public bool Enabled { get; set; } = true;
        public List<Control> Controls { get; set; } = new();
    }
}
