/*
 * Empty marker interface for transforms; it declares no members.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface IBaseTransform
    {
    }
}
