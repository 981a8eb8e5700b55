using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneTec.RalriTia.Common
{
    public static class Consts
    {
        /// <summary>
        /// The system's time zones by id; UTC is marked with a priority.
        /// </summary>
        public static IReadOnlyList<TimeZoneOption> TimeZones { get; } = TimeZoneInfo.GetSystemTimeZones()
            .Select(tz => new TimeZoneOption(tz.Id, tz.Id, tz.Id == "UTC" || tz.Id == "Etc/UTC" ? 1 : 0, tz))
            .ToList();

        public static IList<VelopackChannelOption> VelopackChannelOptions() =>
        [
            new("stable", "Stable"),
            new("beta", "Beta"),
        ];
    }
}
