namespace JalneTec.RalriTia.BusinessObject.Storage
{
    /// <summary>
    /// The system state file: its version and the state in that version's form
    /// </summary>
    public class SystemStateRoot
    {
        public int SerializationVersion { get; set; }
        public object? State { get; set; }
    }
}
