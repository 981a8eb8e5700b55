/*
 * Origin of an audit entry; Unknown is zero and the default.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum AuditSources
    {
        Unknown,
        System,
        UserLocal,
        UserWeb,
        Api,
        RemoteControl,
    }
}
