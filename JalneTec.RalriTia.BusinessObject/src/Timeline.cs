/*
 * A timeline: code, name, duration in milliseconds, loop value and its event list, which starts
 * empty.
 */
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject
{
    public class Timeline
    {
        public int TimelineId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
        public int DurationMS { get; set; }
        public int Loop { get; set; }
        public List<TimelineEntry> Events { get; set; } = new();
    }
}
