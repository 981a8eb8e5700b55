namespace JalneTec.PresetData.Types.Fixture
{
    /// <summary>
    /// A function that owns a whole channel, with its optional fine (16-bit low byte) channel.
    /// </summary>
    public class SingleFixtureFunction
    {
        public string Id { get; set; } = null!;
        public FixtureFunctions Function { get; set; }
        public FixtureChannelRange? ChannelRange { get; set; }
        public FixtureChannelRange? ChannelRangeFine { get; set; }
    }
}
