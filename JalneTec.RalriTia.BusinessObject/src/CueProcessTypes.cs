/*
 * Processing steps that can be run on a cue; NormalizeCosmosIds is zero.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum CueProcessTypes
    {
        NormalizeCosmosIds,
        TrimBlack,
        GetLoopPoints,
        QuantizeTiming,
        Analyze,
        BuildCueFadeMask,
        BuildIndex,
    }
}
