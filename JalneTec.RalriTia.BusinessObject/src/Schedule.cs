using System;

namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// Runs Action daily from StartTime to EndTime (an EndTime at or before StartTime ends on the
    /// next day; no EndTime runs on) on the days from StartDate to EndDate.
    /// </summary>
    public class Schedule
    {
        public int ScheduleId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
        public bool Enabled { get; set; }
        public int Priority { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan? EndTime { get; set; }
        public TriggerActionBase Action { get; set; } = new();

        public int EffectivePriority => Priority;

        private bool RunsOn(DateTime day) => day >= StartDate.Date && (EndDate == null || day <= EndDate.Value.Date);

        private DateTime? End(DateTime start)
        {
            if (EndTime == null)
                return null;
            var end = start.Date + EndTime.Value;
            return end <= start ? end.AddDays(1) : end;
        }

        /// <summary>
        /// The start of the run that covers now, if any.
        /// </summary>
        private DateTime? CurrentStart(DateTime now)
        {
            for (var day = now.Date; day >= now.Date.AddDays(-1); day = day.AddDays(-1))
            {
                var start = day + StartTime;
                if (start <= now && RunsOn(day) && (End(start) == null || now < End(start)))
                    return start;
            }
            return null;
        }

        public bool IsTimeToRun(DateTime now) => CurrentStart(now) != null;

        public bool HasEnded(DateTime now) => !IsTimeToRun(now);

        public DateTime? NextStart(DateTime now)
        {
            var day = now.Date;
            if (day + StartTime <= now)
                day = day.AddDays(1);
            if (day < StartDate.Date)
                day = StartDate.Date;
            return RunsOn(day) ? day + StartTime : null;
        }

        public DateTime? NextEnd(DateTime now)
        {
            var start = CurrentStart(now) ?? NextStart(now);
            return start == null ? null : End(start.Value);
        }
    }
}
