/*
 * Operations tagged on frame data; Normal is zero and the default.
 */
namespace JalneTec.WelvaLio.Contract
{
    public enum FrameDataOperations
    {
        Normal,
        Play,
        Loop,
        End,
        Finished,
        FrameSnap,
        Interpolate,
        Jump,
    }
}
