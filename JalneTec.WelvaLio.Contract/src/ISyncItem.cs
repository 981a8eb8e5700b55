/*
 * Fade, dimmer, data-operation, pause and resume notifications pushed to a synced item.
 */
namespace JalneTec.WelvaLio.Contract
{
    // Used to sync Player to sound player
    public interface ISyncItem
    {
        void SetInitialDimmer(double value);

        void DimmerChanged(double value);

        void FadeCompleted();

        void FadeTo(Milliseconds duration, double endValue);

        void FadeOut(Milliseconds duration);

        void DataOperation(Milliseconds position, TriggerDataOperations operation);

        void Pause();

        void Resume();
    }
}
