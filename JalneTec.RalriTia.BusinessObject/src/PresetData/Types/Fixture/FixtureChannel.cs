using System.Collections.Generic;

namespace JalneTec.PresetData.Types.Fixture
{
    /// <summary>
    /// One DMX channel of a personality; Channel is 1-based within the fixture.
    /// </summary>
    public class FixtureChannel
    {
        public int Channel { get; set; }
        public string? Name { get; set; }
        public List<FixtureChannelRangeInt> Ranges { get; set; } = new();
    }
}
