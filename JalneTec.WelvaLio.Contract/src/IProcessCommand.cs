/*
 * Empty marker interface for process commands; it declares no members.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface IProcessCommand
    {
    }
}
