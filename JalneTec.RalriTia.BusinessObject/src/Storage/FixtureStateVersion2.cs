namespace JalneTec.RalriTia.BusinessObject.Storage
{
    /// <summary>
    /// The fixture state as saved in the system state, keyed by codes
    /// </summary>
    public class FixtureStateVersion2
    {
        public FixtureStateVersion2()
        {
        }

        public FixtureStateVersion2(FixtureState state)
        {
            State = state;
        }

        public FixtureState? State { get; set; }

        public FixtureState? GetFixtureState() => State;
    }
}
