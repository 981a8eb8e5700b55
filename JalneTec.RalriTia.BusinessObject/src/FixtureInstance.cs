/*
 * One placed fixture: its code, optional zone, profile and personality name, universe and start
 * channel, free-form option strings and a set of function names to hide. Both collections start
 * empty, and duplicate hidden names collapse in the set.
 */
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject
{
    public class FixtureInstance
    {
        public int FixtureInstanceId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
        public int? ZoneId { get; set; }
        public int? FixtureProfileId { get; set; }
        public string? PersonalityName { get; set; }
        public int Universe { get; set; }
        public int StartChannel { get; set; }
        public Dictionary<string, string> CustomOptions { get; set; } = new();
        public HashSet<string> HiddenFunctions { get; set; } = new();
    }
}
