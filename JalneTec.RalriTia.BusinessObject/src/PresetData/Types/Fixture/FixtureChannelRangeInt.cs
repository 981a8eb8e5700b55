/*
 * Pairs a fixture function with a range and an IsFine flag; the parameterless constructor keeps
 * Function at its default, IsFine false and Range a new FixtureRange.
 */
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.PresetData.Types.Fixture
{
    public class FixtureChannelRangeInt
    {
        public FixtureFunctions Function { get; set; }
        public FixtureRange Range { get; set; } = new();
        public bool IsFine { get; set; }

        public FixtureChannelRangeInt() { }

        public FixtureChannelRangeInt(FixtureFunctions function, FixtureRange range, bool isFine)
        {
            Function = function;
            Range = range;
            IsFine = isFine;
        }
    }
}
