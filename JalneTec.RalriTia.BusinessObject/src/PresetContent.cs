/*
 * Holds a preset's stored FixtureModifier values keyed by integer ID.
 */
using System.Collections.Generic;
namespace JalneTec.RalriTia.BusinessObject
{
    public class PresetContent
    {
        public Dictionary<int, FixtureModifier> ChannelSettings { get; set; } = null!;
    }
}
