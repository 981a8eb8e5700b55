/*
 * A control surface with an optional OSC client link and its banks. The bank list starts empty,
 * not null.
 */
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject
{
    public class ControlSurface
    {
        public int ControlSurfaceId { get; set; }
        public string? Name { get; set; }
        public int? OscClientId { get; set; }
        public List<ControlSurfaceBank> Banks { get; set; } = new();
    }
}
