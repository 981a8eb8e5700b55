/*
 * Actions offered for a file; None is zero and the default.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum FileActions
    {
        None,
        Play,
        Import,
        Replay,
        RestoreDbBackup,
    }
}
