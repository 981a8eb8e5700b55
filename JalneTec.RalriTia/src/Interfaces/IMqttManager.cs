using JalneTec.WelvaLio.Contract;

namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// MQTT triggers and publishing on the connected broker.
/// </summary>
public interface IMqttManager
{
    Task ClearTriggers();
    Task AddTrigger(string address, string? startPayload, string? stopPayload, TriggerInstance inputTrigger);
    Task Publish(string topic, string payload);
}
