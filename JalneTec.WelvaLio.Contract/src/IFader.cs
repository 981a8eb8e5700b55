/*
 * A running fade, identified by FadeId, that linked faders can attach to.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface IFader
    {
        int FadeId { get; }

        void AddLinkedFader(ILinkedFader fader);

        bool Completed { get; set; }
    }
}
