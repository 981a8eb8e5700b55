/*
 * Job kinds; Unknown is the only value and the default.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum JobTypes
    {
        Unknown,
    }
}
