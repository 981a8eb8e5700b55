/*
 * Computes a new timestamp as a double, either from a frame and timestamp or from a transform
 * frame.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface ITransformTimestamp : IBaseTransform
    {
        double TransformTimestamp(BaseDmxFrame dmxData, Milliseconds timestampMS, ProcessorContext context);

        double TransformTimestamp(TransformFrame frame, ProcessorContext context);
    }
}
