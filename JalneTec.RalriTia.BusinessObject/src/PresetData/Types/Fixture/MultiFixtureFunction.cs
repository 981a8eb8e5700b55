using System.Collections.Generic;

namespace JalneTec.PresetData.Types.Fixture
{
    /// <summary>
    /// A channel split into several ranges. Channel is the 0-based offset from the fixture's
    /// start address.
    /// </summary>
    public class MultiFixtureFunction
    {
        public string Id { get; set; } = null!;
        public int Channel { get; set; }
        public List<FixtureChannelRange> ChannelRanges { get; set; } = new();
    }
}
