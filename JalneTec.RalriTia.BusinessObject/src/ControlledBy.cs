namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// What last set a fixture's modifier.
    /// </summary>
    public enum ControlledBy
    {
        None,
        Manual,
        Preset,
        Ambient,
    }
}
