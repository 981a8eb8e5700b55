/*
 * Static class that nests the GeneratorType enum.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public static class EffectGenerator
    {
        public enum GeneratorType
        {
        }
    }
}
