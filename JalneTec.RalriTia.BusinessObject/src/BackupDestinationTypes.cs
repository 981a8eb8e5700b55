/*
 * Where a backup is written; Local is zero and the default.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum BackupDestinationTypes
    {
        Local,
        Usb,
        Cloud,
    }
}
