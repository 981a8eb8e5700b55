/*
 * Extends a recorder with DMX input triggers that can be cleared, or registered per universe
 * channel against a threshold and mode.
 */
namespace JalneTec.WelvaLio.Contract
{
	public interface IDmxInputTrigger : IDmxRecorder
	{
        void ClearTriggers();
        void AddTrigger(ITriggerInstance instance, int universeId, int channel, byte threshold, DmxTriggerModes mode);

        int? MonitorInputTriggerId { get; set; }
    }
}
