namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// The app state file that the device writes at start.
    /// </summary>
    public class BalenaLocalAppState
    {
        public string? Commit { get; set; }
    }
}
