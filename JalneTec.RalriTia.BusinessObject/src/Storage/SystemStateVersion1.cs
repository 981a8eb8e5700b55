/*
 * A saved snapshot of system settings: two fixture states, default fade and loop values, master
 * dimmer and volume, metronome values, recording input, live preview and a map of control surface
 * active banks.
 */
using System;
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject.Storage
{
    public class SystemStateVersion1
    {
        /// <summary>
        /// Always 1 and has no setter.
        /// </summary>
        public int Version => 1;
        public DateTime? SavedAtUtc { get; set; }
        public FixtureStateVersion2? FixtureState { get; set; }
        public FixtureStateVersion2? FixtureState2 { get; set; }
        /// <summary>
        /// Each default is nullable, so a missing value can be told apart from zero.
        /// </summary>
        public int? DefaultFadeDurationMS { get; set; }
        public int? DefaultEffectFadeDurationMS { get; set; }
        public int? DefaultCueFadeInDurationMS { get; set; }
        public int? DefaultCueFadeOutDurationMS { get; set; }
        public int? DefaultSoundFadeInDurationMS { get; set; }
        public int? DefaultSoundFadeOutDurationMS { get; set; }
        public int? DefaultLoop { get; set; }
        public int? DefaultSoundLoop { get; set; }
        public double? MasterDimmer { get; set; }
        public double? MasterVolume { get; set; }
        public double? MetronomeBpm { get; set; }
        public double? MetronomeLatencyMs { get; set; }
        public int? RecordInputTriggerId { get; set; }
        public bool LivePreview { get; set; }
        public string? RecordInputType { get; set; }
        public Dictionary<int, int>? ControlSurfaceActiveBanks { get; set; }
    }
}
