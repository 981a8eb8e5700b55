/*
 * Stores a fixture group's saved lighting state as dictionaries keyed by zone label or driver ID:
 * dimmers, modifiers, controlling drivers, preset codes, ambient driver snapshots and effect
 * settings. An empty zone label marks a state applied to all fixtures, which IsGlobal detects.
 */
using Destructurama.Attributed;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace JalneTec.RalriTia.BusinessObject
{
    public class FixtureState
    {
     
        /// <summary>
        /// Nullable so that a state can leave the master dimmer unset instead of forcing zero.
        /// </summary>
        public double? MasterDimmer { get; set; }

        public double? EffectDimmer { get; set; }

        // Dimmer values per zone label.
        public Dictionary<string, double> ZoneDimmers { get; set; } = new();

        // zone label to modifier
        public Dictionary<string, LightIntensityModifier>? IntensityModifiers { get; set; }
        public Dictionary<string, ColorModifier>? ColorModifiers { get; set; }
        public Dictionary<string, CustomModifier>? CustomModifiers { get; set; }
        /// <summary>
        /// Keyed like the modifier dictionaries, recording which driver controls each zone's
        /// intensity and which preset code it applied.
        /// </summary>
        public Dictionary<string, ControlledBy>? IntensityControlledBy { get; set; }
        public Dictionary<string, string>? IntensityPresetCodes { get; set; }
        public Dictionary<string, ControlledBy>? ColorControlledBy { get; set; }
        public Dictionary<string, string>? ColorPresetCodes { get; set; }
        public Dictionary<string, ControlledBy>? CustomControlledBy { get; set; }
        public Dictionary<string, string>? CustomPresetCodes { get; set; }

        // Ambient drivers.
        // Key = driver ID. Value = modifier snapshot.
        public Dictionary<string, AmbientDriverSnapshot>? AmbientDrivers { get; set; }

        // Fixture Effects.
        // Key = driver ID. Value = EffectId.
        public Dictionary<string, int>? FixtureEffectIds { get; set; }
        // Key = driver ID. Value = per-fixture effect dimmer.
        public Dictionary<string, double>? FixtureEffectDimmers { get; set; }

        // Effect modifier control by drivers.
        public Dictionary<string, ControlledBy>? EffectControlledBy { get; set; }
        public Dictionary<string, string>? EffectPresetCodes { get; set; }

        /// <summary>
        /// True when the intensity or color dictionary holds exactly one entry with the
        /// empty-string key. Zone-keyed dictionaries, or several entries, yield false. Excluded
        /// from Newtonsoft.Json output because it is derived.
        /// </summary>
        [JsonIgnore]
        public bool IsGlobal =>
            (IntensityModifiers?.Count == 1 && IntensityModifiers.First().Key == string.Empty) ||
            (ColorModifiers?.Count == 1 && ColorModifiers.First().Key == string.Empty);


    }
}
