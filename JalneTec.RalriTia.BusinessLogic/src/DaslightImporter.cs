/*
 * Deserializes a fixture library XML file with XmlSerializer and turns its channel list into a
 * FixtureProfile that holds a single personality named after the channel count. GetFunction maps
 * each channel name to a fixture function: it tries a small alias table first, then the enum
 * names, and falls back to Custom. A fine channel takes its function from the coarse channel it
 * points at and gets one default range flagged fine.
 */
using System.Xml.Serialization;
using JalneTec.PresetData.Types.Fixture;
using JalneTec.RalriTia.BusinessLogic.DaslightModels;
using JalneTec.RalriTia.BusinessObject;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.BusinessLogic
{
    /// <summary>
    /// Reads a fixture library XML (DLMFILE) into a profile with one personality. Each channel's
    /// function comes from its name; channels with presets get one named range per preset; a
    /// channel with SSLCHANNELLSB set is the fine byte of the channel at SSLCHANNEL16BITSINDEX.
    /// </summary>
    public static class DaslightImporter
    {
        /// <summary>
        /// Matched without regard to case. Keys carry no spaces because GetFunction strips spaces
        /// before the lookup, so "pan" and "Pan" both give PanNormal.
        /// </summary>
        private static readonly Dictionary<string, FixtureFunctions> functionNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["UV"] = FixtureFunctions.UltraViolet,
            ["Pan"] = FixtureFunctions.PanNormal,
            ["Tilt"] = FixtureFunctions.TiltNormal,
            ["Strobe"] = FixtureFunctions.Strobing,
            ["Shutter"] = FixtureFunctions.ShutterOpen,
            ["Gobo"] = FixtureFunctions.Custom,
        };

        private static FixtureFunctions GetFunction(string? name)
        {
            // A null name becomes empty. Spaces are removed, so "Ultra Violet" becomes
            // "UltraViolet".
            var key = (name ?? string.Empty).Replace(" ", string.Empty);
            if (functionNames.TryGetValue(key, out var f))
                return f;
            // Enum.TryParse also accepts numeric text and comma lists. IsDefined rejects values
            // that are not single members, and the digit check sends a name such as "3" to Custom
            // rather than to the member with value 3. An empty key fails to parse and also gives
            // Custom.
            return Enum.TryParse<FixtureFunctions>(key, true, out f) && Enum.IsDefined(f) && !char.IsDigit(key.FirstOrDefault()) ? f : FixtureFunctions.Custom;
        }

        public static FixtureProfile ImportFixtureProfile(ILogger log, string filename)
        {
            DLMFILE file;
            // The stream is disposed as soon as deserialization ends.
            using (var stream = File.OpenRead(filename))
                file = (DLMFILE)new XmlSerializer(typeof(DLMFILE)).Deserialize(stream)!;

            var library = file.SSLLIBRARY ?? throw new InvalidDataException("No SSLLIBRARY in file");
            // When the channel group is missing, the list is empty and the profile gets a "0Ch"
            // personality with no channels.
            var channels = library.SSLGCHANNELS?.SSLCHANNEL ?? new List<SSLGCHANNELSSSLCHANNEL>();
            var personality = new Personality { Name = $"{channels.Count}Ch", Channels = new List<FixtureChannel>() };

            for (int i = 0; i < channels.Count; i++)
            {
                var ch = channels[i];
                // Channel numbers are 1-based, so list index 0 becomes channel 1.
                var result = new FixtureChannel { Channel = i + 1, Name = ch.SSLCHANNELNAME, Ranges = new List<FixtureChannelRangeInt>() };
                // The 16-bit index is a zero-based position in this same list. An out-of-range
                // index makes the channel an ordinary coarse one.
                bool isFine = ch.SSLCHANNELLSB != 0 && ch.SSLCHANNEL16BITSINDEX >= 0 && ch.SSLCHANNEL16BITSINDEX < channels.Count;
                // Example: a fine channel whose index is 0, where channel 0 is named "Pan", gets
                // PanNormal.
                var function = GetFunction(isFine ? channels[ch.SSLCHANNEL16BITSINDEX].SSLCHANNELNAME : ch.SSLCHANNELNAME);

                var presets = ch.SSLPRESETS?.SSLPRESET;
                // Presets on fine channels are ignored.
                if (!isFine && presets != null && presets.Count > 0)
                {
                    foreach (var preset in presets)
                    {
                        // Preset bounds are clamped before the byte cast, so -5 gives 0 and 300
                        // gives 255. Preset ranges are never fine.
                        result.Ranges.Add(new FixtureChannelRangeInt(function, new FixtureRange
                        {
                            Name = preset.SSLPRESETNAME,
                            Start = (byte)Math.Clamp(preset.SSLPRESETMIN, 0, 255),
                            End = (byte)Math.Clamp(preset.SSLPRESETMAX, 0, 255),
                        }, false));
                    }
                }
                else
                {
                    // A single default range. It is fine only when isFine is true.
                    result.Ranges.Add(new FixtureChannelRangeInt(function, new FixtureRange(), isFine));
                }
                personality.Channels.Add(result);
            }

            log.LogInformation("Imported {Name} with {Count} channels", library.SSLLIBRARYNAME, channels.Count);
            // The UID is prefixed, so "123" becomes ExternalId "DL_123".
            return new FixtureProfile
            {
                Name = library.SSLLIBRARYNAME,
                Manufacturer = library.SSLLIBRARYMANUFACTURER,
                ExternalId = $"DL_{library.SSLLIBRARYUID}",
                Personalities = new List<Personality> { personality },
            };
        }
    }
}
