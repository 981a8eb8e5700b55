/*
 * Decides on each call of CheckSchedules which schedule should run at the given time, starts it
 * through the injected runner, and ends instances that are no longer wanted by awaiting the end
 * action the runner returned. Each call first builds a status entry for every schedule. It then
 * picks the highest-priority candidate that is due, ends every other running instance, and writes
 * the status texts together with a summary string that it returns. RefreshScheduler must be called
 * before anything is scheduled, and the Blocked, snooze and edit-mode settings are checked again
 * on each pass. GetScheduleData reads the statuses stored by the most recent check.
 */
using Microsoft.Extensions.Logging;
using JalneTec.RalriTia.BusinessObject;
using Humanizer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using JalneTec.RalriTia.Common;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.RalriTia.BusinessLogic
{
    public class ScheduleManager
    {
        private readonly ILogger log;
        /// <summary>
        /// Stays null until RefreshScheduler runs. While it is null, CheckSchedules returns null
        /// and GetScheduleData returns an empty list.
        /// </summary>
        private IDictionary<int, Schedule> schedules;
        /// <summary>
        /// Receives the check time and the schedule to start, and returns the action to await when
        /// that schedule's instance is ended.
        /// </summary>
        private readonly Func<DateTime, Schedule, Task<Func<Task>>> scheduleRunner;
        private DateTime? snoozeUntil = null;
        /// <summary>
        /// Only one schedule can be in edit mode at a time, and CheckSchedules skips it while it is
        /// set.
        /// </summary>
        private int? editModeScheduleId = null;
        private bool blocked = false;
        private readonly Dictionary<int, ScheduleInstance> scheduleInstances = new();
        /// <summary>
        /// Maps a schedule id to the UTC time before which it is not retried after its start
        /// failed.
        /// </summary>
        private readonly Dictionary<int, DateTime> schedulesInError = new();
        private readonly ConcurrentDictionary<int, ScheduleStatus> scheduleStatuses = new();

        public ScheduleManager(ILoggerFactory loggerFactory, Func<DateTime, Schedule, Task<Func<Task>>> scheduleRunner)
        {
            this.log = loggerFactory.CreateLogger<ScheduleManager>();
            this.scheduleRunner = scheduleRunner;
        }

        public void RefreshScheduler(IList<Schedule> schedules)
        {
            // ToDictionary throws on duplicate ScheduleId values. Error snoozes are cleared, so a
            // refreshed list retries failed schedules at once.
            this.schedules = schedules.ToDictionary(x => x.ScheduleId);
            schedulesInError.Clear();
        }

        public async Task StopAllRunningSchedules()
        {
            foreach (var p in scheduleInstances)
            {
                await EndSchedule(p.Key, p.Value);
            }
        }    

        public DateTime? SnoozeUntil { get => snoozeUntil; set => snoozeUntil = value; }

        public bool Blocked
        {
            get => blocked;
            set 
            { 
                blocked = value;
                // Setting true ends every running instance synchronously, and the caller waits
                // until all end actions finish. An exception from one of them comes back wrapped
                // in an AggregateException.
                if (value)
                {
                     Task.Run(async () => await StopAllRunningSchedules()).Wait();
                }
            }
        }

        public async Task<string> CheckSchedules(DateTime now)
        {
            var allSchedules = schedules?.Values.ToList();
            if (allSchedules == null)
            {
                return null;
            }

            string scheduleInfo = null;
            List<Schedule> scheduleCandidates = new();

            HashSet<int> usedScheduleIds = new();
            // Ascending priority order means later entries win. scheduleInfo is overwritten by
            // each startable schedule, so it ends up naming the highest-priority one with a next
            // start.
            foreach (var schedule in allSchedules.OrderBy(x => x.EffectivePriority).ThenBy(x => x.StartTime))
            {
                var schStatus = new ScheduleStatus() { NextEnd = schedule.NextEnd(now), State = ScheduleStates.NotRunning };
                // The finally block records the status even when a step uses continue, so every
                // schedule gets an entry. The checks run in this order: Blocked, InEdit,
                // ErrorSnooze, Disabled.
                try
                {
                    if (Blocked) { schStatus.State = ScheduleStates.Blocked; continue; }

                    if (schedule.ScheduleId == editModeScheduleId) { schStatus.State = ScheduleStates.InEdit; continue; }

                    // The retry time is compared with the real UTC clock, not with the now
                    // argument.
                    if (schedulesInError.TryGetValue(schedule.ScheduleId, out DateTime retryAfter) && DateTime.UtcNow < retryAfter)
                    {
                        log.LogDebug("Schedule {ScheduleId} is in error snooze", schedule.ScheduleId); schStatus.State = ScheduleStates.ErrorSnooze; continue;
                    }

                    schedulesInError.Remove(schedule.ScheduleId);

                    if (!schedule.Enabled) { schStatus.State = ScheduleStates.Disabled; continue; }

                    scheduleCandidates.Add(schedule);

                    if (scheduleInstances.ContainsKey(schedule.ScheduleId) && !schedule.HasEnded(now))
                    {
                        schStatus.State = ScheduleStates.Running;
                        continue;
                    }

                    var nextStart = schedule.NextStart(now);
                    if (nextStart != null)
                    {
                        scheduleInfo = $"Schedule '{schedule.Name}' set to start at {LanguageHelper.GetDateTime(now, nextStart.Value)}";
                    }
                    else
                    {
                        schStatus.State = ScheduleStates.NotScheduled;
                    }
                    schStatus.NextStart = nextStart;
                }
                finally
                {
                    scheduleStatuses[schedule.ScheduleId] = schStatus;
                    usedScheduleIds.Add(schedule.ScheduleId);
                }
            }

            // Removes statuses of schedules that are no longer in the current list.
            foreach(var schId in scheduleStatuses.Keys.Where(x => !usedScheduleIds.Contains(x)).ToList())
            {
                scheduleStatuses.Remove(schId, out _);
            }

            // Because of the ascending sort, LastOrDefault picks the due candidate with the
            // highest EffectivePriority. Example: priorities 1 and 3 are both due, so priority 3
            // is chosen.
            var scheduleToRun = scheduleCandidates.LastOrDefault(x => x.IsTimeToRun(now));

            if (scheduleToRun != null)
            {
                // Snooze only prevents a new start. scheduleToRun is still chosen, so an instance
                // that is already running and still due is not ended below.
                if (snoozeUntil == null || snoozeUntil.Value < now)
                {
                    log.LogInformation("Time to run schedule {ScheduleId}", scheduleToRun.ScheduleId);
                    if (scheduleStatuses.TryGetValue(scheduleToRun.ScheduleId, out var schStatus) && schStatus.State != ScheduleStates.Running)
                    {
                        try
                        {
                            var endAction = await scheduleRunner(now, scheduleToRun);
                            scheduleInstances.Add(scheduleToRun.ScheduleId, new ScheduleInstance() { EndAction = endAction });
                            schStatus.State = ScheduleStates.Running;
                        }
                        catch (Exception e) 
                        {
                            log.LogWarning(e, "Failed to start schedule {ScheduleId}: {Message}", scheduleToRun.ScheduleId, e.Message);
                            // A failed start blocks this schedule for one hour, unless
                            // RefreshScheduler clears the block first.
                            schedulesInError[scheduleToRun.ScheduleId] = DateTime.UtcNow.AddHours(1);
                            schStatus.State = ScheduleStates.ErrorSnooze;
                        }
                    }
                }
            }
            
            // ToList takes a copy because EndSchedule removes entries. Any instance that is not
            // this pass's scheduleToRun, or that has ended, or whose schedule is gone is ended, so
            // when nothing is due every instance stops. Instances without a status entry are not
            // considered.
            foreach (var p in scheduleInstances.ToList())
            {
                if (scheduleStatuses.TryGetValue(p.Key, out var schStatus))
                {
                    if (schedules?.TryGetValue(p.Key, out Schedule schedule) ?? false)
                    {
                        if (schedule != scheduleToRun || p.Value.HasEnded(schedule, now))
                        {
                            await EndSchedule(p.Key, p.Value);
                            if (schStatus.State != ScheduleStates.Disabled)
                            {
                                schStatus.State = ScheduleStates.NotRunning;
                            }
                        }
                    }
                    else
                    {
                        await EndSchedule(p.Key, p.Value);
                        if (schStatus.State != ScheduleStates.Disabled)
                        {
                            schStatus.State = ScheduleStates.NotRunning;
                        }
                    }
                }
            }


            if (scheduleInstances.Count > 0)
            {
                // Reports the instance that started most recently, taken by its UTC StartTime.
                var p = scheduleInstances.OrderByDescending(x => x.Value.StartTime).First();
                if (schedules?.TryGetValue(p.Key, out Schedule schedule) ?? false)
                {
                    scheduleInfo = $"Running schedule '{schedule.Name}'";
                    DateTime? nextEndTime = schedule.NextEnd(now);

                    // Shortens the displayed end to the next start of a higher-priority candidate
                    // that begins sooner. Example: a running priority 1 schedule ends at 18:00 and
                    // a priority 2 schedule starts at 17:00, so 17:00 is shown. When nextEndTime
                    // is null the comparison is false and the value stays unchanged.
                    foreach (var sch in scheduleCandidates.Where(x => x != schedule))
                    {
                        var nextStartTime = sch.NextStart(now);
                        if (nextStartTime != null)
                        {
                            //If schedule will run after the current one sonner and with higher priority.
                            if (nextStartTime < nextEndTime && sch.EffectivePriority > schedule.EffectivePriority)
                            {
                                nextEndTime = nextStartTime.Value;
                            }
                        }
                    }

                    if (nextEndTime != null)
                    {
                        // The "t" short time pattern uses the default UI culture. A null culture
                        // falls back to the current culture.
                        scheduleInfo = $"{scheduleInfo}, ends at {nextEndTime.Value.ToString("t", CultureInfo.DefaultThreadCurrentUICulture)}";
                    }
                }
            }
            
            bool snoozed = false;
            // An active snooze replaces whatever summary was built above.
            if (SnoozeUntil.HasValue && SnoozeUntil.Value > now)
            {
                scheduleInfo = $"Schedules snoozed until {LanguageHelper.GetDateTime(now, SnoozeUntil.Value)}";
                snoozed = true;
            }
            
            // Disabled keeps its own text even while snoozed. Snoozing relabels every other
            // status, including Running ones, and gives it the snooze message.
            foreach (var sch in scheduleStatuses.Values)
            {
                if (sch.State == ScheduleStates.Disabled)
                {
                    sch.StatusText = sch.State.Humanize();
                }
                else if (snoozed)
                {
                    sch.State = ScheduleStates.Snoozed;
                    sch.StatusText = scheduleInfo;
                }
                else if (sch.State == ScheduleStates.NotRunning)
                {
                    if (sch.NextStart != null)
                    {
                        sch.StatusText = $"Start at {LanguageHelper.GetDateTime(now, sch.NextStart.Value)}";
                    }
                    else
                    {
                        sch.StatusText = "Not Running";
                    }
                }
                else
                {
                    sch.StatusText = sch.State.Humanize();
                }
            }

            return scheduleInfo;
        }

        /// <summary>
        /// The instance is removed only after its end action completes. If the action throws, the
        /// exception propagates and the instance stays registered.
        /// </summary>
        private async Task EndSchedule(int scheduleId, ScheduleInstance scheduleInstance)
        {
            log.LogDebug("Schedule id {ScheduleId} has ended", scheduleId);
            if (scheduleInstance.EndAction != null)
            {
                await scheduleInstance.EndAction();
            }
            scheduleInstances.Remove(scheduleId);
        }

        /// <summary>
        /// Clears edit mode whatever id is passed.
        /// </summary>
        public void RemoveScheduleFromEditMode(int scheduleId)
        {
            editModeScheduleId = null;
        }

        public void SetScheduleInEditMode(int scheduleId)
        {
            editModeScheduleId = scheduleId;
        }

        /// <summary>
        /// Returns one entry per known schedule. Schedules that have no status yet carry only their
        /// id, code and name.
        /// </summary>
        public IList<ScheduleData> GetScheduleData()
        {
            if (schedules == null)
            {
                return new List<ScheduleData>();
            }
            var ret = new List<ScheduleData>();
            foreach (var sch in schedules.Values)
            {
                var sd = new ScheduleData(sch.ScheduleId, sch.Code, sch.Name);
                if (scheduleStatuses.TryGetValue(sch.ScheduleId, out var status))
                {
                    sd.State = status.State;
                    sd.NextStart = status.NextStart;
                    sd.NextEnd = status.NextEnd;
                    sd.StatusText = status.StatusText;
                }
                ret.Add(sd);
            }
            return ret;
        }

        public class ScheduleInstance
        {
            /// <summary>
            /// Set in UTC when the instance is created, which happens right after the runner
            /// succeeds.
            /// </summary>
            public DateTime StartTime { get; } = DateTime.UtcNow;
            public bool HasEnded(Schedule schedule, DateTime now)
            {
                return schedule.HasEnded(now);
            }
            public Func<Task> EndAction { get; init; }
        }

        public class ScheduleStatus
        {
            public ScheduleStates State { get; set; }
            public DateTime? NextStart { get; set; }
            public DateTime? NextEnd { get; set; }
            public string StatusText { get; set; }
        }
    }
}
