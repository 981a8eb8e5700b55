/*
 * Describes a fixture type and its personalities, and writes DMX channel bytes for one fixture
 * from a FixtureModifier. GetPersonality resolves a personality by name through a dictionary built
 * on first use under a lock. PopulateDmxData first writes each single-function channel, scaling
 * colors by intensity only when the personality has no intensity channel. It then resolves each
 * multi-function channel from the modifier, the instance's custom options, or a lamp/shutter
 * range, writing zero when none applies. The identifying fields are excluded from System.Text.Json
 * output, so serialized data carries only personalities and physical attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using JalneTec.PresetData.Types.Fixture;

namespace JalneTec.RalriTia.BusinessObject
{
    public class FixtureProfile
    {
        /// <summary>
        /// This JsonIgnore is the System.Text.Json attribute imported above, so these four identity
        /// fields are skipped by that serializer.
        /// </summary>
        [JsonIgnore]
        public int FixtureProfileId { get; set; }
        [JsonIgnore]
        public string? ExternalId { get; set; }
        [JsonIgnore]
        public string? Manufacturer { get; set; }
        [JsonIgnore]
        public string? Name { get; set; }

        public IList<Personality> Personalities { get; set; } = null!;

        public decimal? PanTime { get; set; }
        public decimal? TiltRange { get; set; }
        public decimal? TiltCenter { get; set; }
        public string? Comments { get; set; }
        public decimal? TiltTime { get; set; }
        public decimal? BeamSpread { get; set; }
        public decimal? PanRange { get; set; }

        public int? LightKeyBeamShape { get; set; }
        public int? LightKeyType { get; set; }
        public int? LightKeyBeamType { get; set; }
        public int? LightKeyColorMergeMode { get; set; }
        public int? LightKeyIntensityMergeMode { get; set; }

        /// <summary>
        /// Filled by the first GetPersonality call and never rebuilt, so later changes to
        /// Personalities are not seen by lookups.
        /// </summary>
        private Dictionary<string, Personality>? personalitiesCache;
        private object lockObject = new object();

        /// <summary>
        /// A null name is looked up as the empty string, which matches unnamed personalities and,
        /// when the profile has only one personality, that one as well.
        /// </summary>
        public Personality? GetPersonality(string personalityName)
        {
            if(personalitiesCache == null)
            {
                lock (lockObject)
                {
                    personalitiesCache = new Dictionary<string, Personality>();
                    if (Personalities != null)
                    {
                        foreach (var p in Personalities)
                        {
                            // Personalities with a null name are stored under the empty key. When
                            // names repeat, the last personality with that name wins.
                            personalitiesCache[p.Name ?? String.Empty] = p;
                        }

                        // Add single personality with empty key for fixtures without explicit personalities
                        if (Personalities.Count == 1) { var first = Personalities.FirstOrDefault(); if (first != null) personalitiesCache[string.Empty] = first; }
                    }
                }
            }
            
            // Lookups take the same lock as the build, so a reader never sees the dictionary while
            // it is being filled.
            lock (lockObject)
            {
                if (personalitiesCache.TryGetValue(personalityName ?? string.Empty, out var p))
                {
                    return p;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes DMX data for a single function at the given channel offset (1-based).
        /// </summary>
        private void PopulateDmxData(SingleFixtureFunction input, Span<byte> dmxData, int startChannel, double value)
        {
            // A null coarse range writes nothing, but a fine range is still written when present.
            input.ChannelRange?.PopulateDmxData(dmxData, startChannel, value);

            if (input.ChannelRangeFine != null)
            {
                // The fine byte is the low byte of the value scaled to 16 bits. Example: 0.5 ×
                // 65535 = 32767.5, cast to 32767 (0x7FFF), low byte 0xFF = 255.
                var fineValue = (byte)((ushort)(ushort.MaxValue * value) & 0xFF);
                input.ChannelRangeFine.PopulateDmxDataRaw(dmxData, startChannel, fineValue);
            }
        }

        /// <summary>
        /// Same coarse and fine split as the single-function overload, but taken per range from the
        /// IsFine flag.
        /// </summary>
        private void PopulateDmxData(List<FixtureChannelRange> ranges, Span<byte> dmxData, int startChannel, double value)
        {
            foreach (var range in ranges)
            {
                if (range.IsFine)
                {
                    var fineValue = (byte)((ushort)(ushort.MaxValue * value) & 0xFF);
                    range.PopulateDmxDataRaw(dmxData, startChannel, fineValue);
                }
                else
                {
                    range.PopulateDmxData(dmxData, startChannel, value);
                }
            }
        }
        

        /// <summary>
        /// Writes into dmxData at offsets relative to startChannel. Single functions are written
        /// first, then multi-function channels, so a multi-function channel sharing an offset with
        /// a single function overwrites it.
        /// </summary>
        public void PopulateDmxData(Span<byte> dmxData, int startChannel, Personality personality,
            FixtureModifier modifier, double masterDimmer, FixtureInstance instance)
        {
            // Combined level used to scale color channels for fixtures without a dedicated
            // intensity channel. Example: Intensity 0.5 and masterDimmer 0.8 give 0.4, so Red 1.0
            // is written as 0.4.
            var intensity = modifier.Intensity * masterDimmer;
            var singleFunctions = personality.GetSingleFunctions();

            // If the fixture has an intensity channel, use full intensity for color
            // functions so that intensity and color are fully independent.
            if (personality.HasIntensity)
            {
                // With an intensity channel the master dimmer reaches only that channel, so colors
                // keep their raw modifier values.
                intensity = 1.0;
            }

            foreach (var f in singleFunctions)
            {
                switch (f.Function)
                {
                    case FixtureFunctions.LampOn:
                    case FixtureFunctions.ShutterOpen:
                        // Lamp and shutter functions are always driven fully on, whatever the
                        // modifier holds.
                        PopulateDmxData(f, dmxData, startChannel, 1.0);
                        break;
                    case FixtureFunctions.Intensity:
                    case FixtureFunctions.Dimmer:
                        // The intensity channel always receives the scaled level, even when the
                        // local intensity variable has been forced to 1.0.
                        PopulateDmxData(f, dmxData, startChannel, modifier.Intensity * masterDimmer);
                        break;
                    case FixtureFunctions.Red:
                        PopulateDmxData(f, dmxData, startChannel, modifier.Red * intensity);
                        break;
                    case FixtureFunctions.Green:
                        PopulateDmxData(f, dmxData, startChannel, modifier.Green * intensity);
                        break;
                    case FixtureFunctions.Blue:
                        PopulateDmxData(f, dmxData, startChannel, modifier.Blue * intensity);
                        break;
                    case FixtureFunctions.Amber:
                        PopulateDmxData(f, dmxData, startChannel, modifier.Amber * intensity);
                        break;
                    case FixtureFunctions.White:
                        PopulateDmxData(f, dmxData, startChannel, modifier.White * intensity);
                        break;
                    case FixtureFunctions.CoolWhite:
                        PopulateDmxData(f, dmxData, startChannel, modifier.CoolWhite * intensity);
                        break;
                    case FixtureFunctions.WarmWhite:
                        PopulateDmxData(f, dmxData, startChannel, modifier.WarmWhite * intensity);
                        break;
                    case FixtureFunctions.UltraViolet:
                        PopulateDmxData(f, dmxData, startChannel, modifier.UltraViolet * intensity);
                        break;
                    default:
                        // Any other single function takes its fractional value from Others by
                        // function ID, with 0.0 when unset.
                        PopulateDmxData(f, dmxData, startChannel, modifier.GetOther(f.Id) ?? 0.0);
                        break;
                }
            }

            // Multi-function channels
            // Resolution order: modifier value -> instance custom options -> LampOn / default
            foreach (var mf in personality.GetMultiFunctions())
            {
                bool resolved = false;

                // 1st priority: value stored in the modifier
                var genericValue = modifier.GetOther(mf.Id);
                // A value stored under the multi-function's ID is written as a raw byte, not
                // scaled as a 0-to-1 fraction; for example, a stored 40.7 becomes byte 40.
                if (genericValue != null)
                {
                    var mfChannel = startChannel + mf.Channel;
                    // Target channels outside DMX 1–512 are skipped, but the function still counts
                    // as resolved, so no fallback is written.
                    if (mfChannel >= 1 && mfChannel <= 512)
                    {
                        dmxData[mfChannel - 1] = (byte)genericValue.Value;
                    }
                    resolved = true;
                }

                // 2nd: custom options from FixtureInstance
                if (!resolved)
                {
                    foreach (var range in mf.ChannelRanges)
                    {
                        // Ranges without a name are matched against the instance option "Custom".
                        // A match requires both the option key and the range's own name.
                        var key = range.Name ?? "Custom";
                        if (instance.CustomOptions.TryGetValue(key, out var selectedName) && range.Range.Name == selectedName)
                        {
                            // The range's start byte is written raw, selecting the beginning of
                            // the chosen option's DMX range.
                            range.PopulateDmxDataRaw(dmxData, startChannel, range.Range.Start);
                            resolved = true;
                            break;
                        }
                    }
                }

                // 3rd: LampOn / ShutterOpen, otherwise zero
                if (!resolved)
                {
                    // Only the first lamp or shutter range is written, at full value.
                    var lampOn = mf.ChannelRanges.FirstOrDefault(r =>
                        r.Function == FixtureFunctions.LampOn || r.Function == FixtureFunctions.ShutterOpen);
                    if (lampOn != null)
                    {
                        lampOn.PopulateDmxData(dmxData, startChannel, 1.0);
                    }
                    else
                    {
                        // Same offset and 1–512 bounds as the modifier case above, so an
                        // out-of-range channel is left as it was.
                        var noEffectChannel = startChannel + mf.Channel;
                        if (noEffectChannel >= 1 && noEffectChannel <= 512)
                        {
                            dmxData[noEffectChannel - 1] = 0;
                        }
                    }
                }
            }
        }

    }
}
