/*
 * User storage folders; Backup is an alias of LocalBackup.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum UserFolders
    {
        Unknown,
        Images,
        Transfer,
        LocalBackup,
        CloudBackup,
        CustomCloudBackup,
        Backup = LocalBackup,
    }
}
