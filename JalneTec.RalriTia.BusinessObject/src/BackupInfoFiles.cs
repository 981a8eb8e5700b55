namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// The files of a backup streamed to a client
    /// </summary>
    public class BackupInfoFiles
    {
    }
}
