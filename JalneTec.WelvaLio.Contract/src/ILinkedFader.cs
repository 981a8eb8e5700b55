/*
 * Read-only view of a fader attached to another fader; it reports only completion.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface ILinkedFader
    {
        bool Completed { get; }
    }
}
