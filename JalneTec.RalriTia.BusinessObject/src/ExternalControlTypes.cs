/*
 * External control system in use; None is zero and the default.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum ExternalControlTypes
    {
        None,
        QSys,
        Symetrix,
    }
}
