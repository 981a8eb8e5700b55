using System;

namespace JalneTec.RalriTia.BusinessObject.Storage
{
    /// <summary>
    /// The first system state format: the fixture state keyed by ids and the default fade
    /// </summary>
    public class SystemStateVersion0
    {
        public FixtureStateVersion0? FixtureState { get; set; }
        public int? DefaultFadeDurationMS { get; set; }
        public double? MasterDimmer { get; set; }

        public SystemStateVersion1 GetSystemState(Func<int, string> presetIdToCode, Func<int, string> fixtureInstanceIdToCode, Func<int, string> zoneIdToCode) => new()
        {
            FixtureState2 = FixtureState == null ? null : new FixtureStateVersion2(FixtureState.GetFixtureState(fixtureInstanceIdToCode, zoneIdToCode)),
            DefaultFadeDurationMS = DefaultFadeDurationMS,
            MasterDimmer = MasterDimmer,
        };
    }
}
