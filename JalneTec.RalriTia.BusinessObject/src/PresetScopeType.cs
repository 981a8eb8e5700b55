/*
 * The scope a preset applies to: global, zone or a single fixture.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum PresetScopeType
    {
        Global,
        Zone,
        Fixture,
    }
}
