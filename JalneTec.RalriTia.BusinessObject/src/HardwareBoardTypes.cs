/*
 * Hardware board variants; None is zero and the default.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum HardwareBoardTypes
    {
        None,
        Default,
        Snap,
    }
}
