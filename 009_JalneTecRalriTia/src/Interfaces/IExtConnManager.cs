using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// The input trigger listeners and output event senders
/// </summary>
public interface IExtConnManager
{
    Task UpdateInputTriggerManagers(IList<InputTrigger> inputTriggers);
    Task UpdateOutputEventManagers(IList<OutputEvent> outputEvents);
    (bool Value, object? EncapsulatedData, DateTime? LastUpdate) GetInputTriggerState(int inputTriggerId);
}
