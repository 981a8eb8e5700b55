using Newtonsoft.Json;
using System.Text.Json.Serialization;
namespace JalneTec.RalriTia.BusinessObject
{
    public class FixtureRange
    {
        public byte Start { get; set; }

        /// <summary>
        /// The default range covers the full 0 to 255 DMX span.
        /// </summary>
        public byte End { get; set; } = 255;

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string? Name { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? Default { get; set; }
        // Indicates that this range represents a continuous motion where some programmers prefer
        // to activate the whole range by just setting the master fader to 100%
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? Continuous { get; set; }

        // indicates that the lamp function will be enabled whenever this range is set, e.g when a gobo is selected
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? SwitchOn { get; set; }

        // bit of a hack to support motion functions
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Direction { get; set; }
            

        /// <summary>
        /// Truncates, for example Start 10, End 20 and input 0.55 gives 15. Inputs outside 0..1 go
        /// past the range bounds, and the cast to byte wraps values outside 0..255.
        /// </summary>
        public byte GetValue(double input)
        {
            return (byte) (Start + input * (End - Start));
        }
    }
}
