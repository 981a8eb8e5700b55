/*
 * Maps one DMX frame to a list, so a single input can yield zero, one or several frames.
 */
using System.Collections.Generic;

namespace JalneTec.WelvaLio.Contract
{
    public interface ITransformData : IBaseTransform
    {
        IList<DmxDataFrame> TransformData(DmxDataFrame dmxData);
    }
}
