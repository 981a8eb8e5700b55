/*
 * Pairs a creation time with an Until time, which is a DateTime without an offset.
 */
namespace JalneTec.RalriTia.DataModel
{
    public class ScheduleSnooze
    {
        public int ScheduleSnoozeId { get; set; }
        public DateTimeOffset Created { get; set; }
        public DateTime Until { get; set; }
    }
}
