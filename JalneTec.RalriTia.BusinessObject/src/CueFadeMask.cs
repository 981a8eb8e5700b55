/*
 * Per-cue, per-cosmos enable flag with a 512-entry boolean mask that starts all false.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public class CueFadeMask
    {
        public int CueFadeMaskId { get; set; }
        public int CueId { get; set; }
        public int CosmosId { get; set; }
        public bool Enabled { get; set; }
        public bool[] Bitmask { get; set; } = new bool[512];
    }
}
