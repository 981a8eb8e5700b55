/*
 * One timeline event: type, what it plays, start time, optional duration and track.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class TimelineEntry
    {
        public TimelineEventTypes Type { get; set; }
        public string? PlayCode { get; set; }
        public int StartMS { get; set; }
        public int? DurationMS { get; set; }
        public int Track { get; set; }
    }
}
