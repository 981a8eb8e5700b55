/*
 * Outcomes of an authentication attempt, with Unknown as zero.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum AuthenticationStatuses
    {
        Unknown,
        Authenticated,
        Failed,
        NotApproved,
    }
}
