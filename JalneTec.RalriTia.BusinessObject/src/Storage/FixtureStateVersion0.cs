/*
 * Turns the id-keyed dictionaries into code-keyed ones through caller-supplied lookups and returns
 * them as a FixtureState; the master dimmer passes through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalneTec.RalriTia.BusinessObject.Storage
{
    /// <summary>
    /// The legacy fixture state (fixture_state.json), keyed by fixture instance and zone ids
    /// </summary>
    public class FixtureStateVersion0
    {
        public double? MasterDimmer { get; set; }
        public Dictionary<int, double>? ZoneDimmers { get; set; }
        public Dictionary<int, LightIntensityModifier>? IntensityModifiers { get; set; }
        public Dictionary<int, ColorModifier>? ColorModifiers { get; set; }

        /// <summary>
        /// Ids without a code are dropped
        /// </summary>
        public FixtureState GetFixtureState(Func<int, string> fixtureInstanceIdToCode, Func<int, string> zoneIdToCode)
        {
            // A null source gives null. Each entry is re-keyed by its code, entries whose lookup
            // returns null are skipped, and two ids that map to one code make ToDictionary throw
            // ArgumentException.
            Dictionary<string, T>? ByCode<T>(Dictionary<int, T>? byId, Func<int, string> idToCode) =>
                byId?.Select(x => (Code: idToCode(x.Key), x.Value)).Where(x => x.Code != null).ToDictionary(x => x.Code, x => x.Value);

            return new FixtureState
            {
                MasterDimmer = MasterDimmer,
                ZoneDimmers = ByCode(ZoneDimmers, zoneIdToCode) ?? new(),
                IntensityModifiers = ByCode(IntensityModifiers, fixtureInstanceIdToCode),
                ColorModifiers = ByCode(ColorModifiers, fixtureInstanceIdToCode),
            };
        }
    }
}
