/*
 * External display options; None is the only value and the default.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum ExternalDisplays
    {
        None,
    }
}
