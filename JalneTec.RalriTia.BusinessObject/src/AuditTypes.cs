/*
 * Kinds of audited action; Unknown is zero and the default.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum AuditTypes
    {
        Unknown,
        DeleteRole,
        PinChanged,
    }
}
