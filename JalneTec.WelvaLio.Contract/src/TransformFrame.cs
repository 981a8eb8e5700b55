/*
 * Empty class for transform frames; it declares no members.
 */
namespace JalneTec.WelvaLio.Contract
{
    public class TransformFrame
    {
    }
}
