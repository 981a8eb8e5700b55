/*
 * How a trigger action behaves; HoldOnPress is an alias of Flash.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum TriggerActionMode
    {
        Normal,
        Toggle,
        Flash,
        HoldOnPress = Flash,
    }
}
