using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// Input triggers and output events on the external connections.
/// </summary>
public interface IExtConnManager
{
    Task UpdateInputTriggerManagers(IList<InputTrigger> inputTriggers);
    Task UpdateOutputEventManagers(IList<OutputEvent> outputEvents);
    Task ActivateOutputEvent(OutputEvent outputEvent);
    (bool Value, object? EncapsulatedData, DateTime? LastUpdate) GetInputTriggerState(int inputTriggerId);
}
