/*
 * Holds a schedule's id, code and name, which only the constructor sets, plus its mutable state,
 * next start and end times, and status text.
 */
using System;

namespace JalneTec.WelvaLio.Contract
{
    public class ScheduleData
    {
        public int ScheduleId { get; }

        public string Code { get; }

        public string Name { get; }

        public ScheduleStates State { get; set; }

        public DateTime? NextStart { get; set; }

        public DateTime? NextEnd { get; set; }

        public string StatusText { get; set; }

        public ScheduleData(int scheduleId, string code, string name)
        {
            ScheduleId = scheduleId;
            Code = code;
            Name = name;
        }
    }
}
