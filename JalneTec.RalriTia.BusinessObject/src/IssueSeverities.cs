/*
 * Severity levels whose numbers rise from OK to Critical; None and Error are aliases.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum IssueSeverities
    {
        Unknown = 0,
        UnableToCheck = -1,
        OK = 1,
        Info = 2,
        Warning = 3,
        Critical = 4,
        None = OK,
        Error = Critical,
    }
}
