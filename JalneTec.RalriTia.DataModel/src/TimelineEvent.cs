/*
 * One event of a timeline, linked by both TimelineId and the object, holding a string value.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class TimelineEvent
    {
        public int TimelineEventId { get; set; }
        public int TimelineId { get; set; }
        public Timeline? Timeline { get; set; }
        public string? Value { get; set; }
    }
}
