/*
 * An effect's id, its required code and an optional name.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class Effect
    {
        public int EffectId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
    }
}
