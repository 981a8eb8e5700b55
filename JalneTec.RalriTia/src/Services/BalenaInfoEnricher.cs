using Serilog.Core;
using Serilog.Events;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Adds the hardware id, release version and device name, as far as known, to every log event
/// </summary>
public class BalenaInfoEnricher : ILogEventEnricher
{
    public string? HardwareId { get; set; }

    public string? ReleaseVersion { get; set; }

    public string? BalenaDeviceName { get; set; }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        AddIfSet(logEvent, propertyFactory, nameof(HardwareId), HardwareId);
        AddIfSet(logEvent, propertyFactory, nameof(ReleaseVersion), ReleaseVersion);
        AddIfSet(logEvent, propertyFactory, nameof(BalenaDeviceName), BalenaDeviceName);
    }

    private static void AddIfSet(LogEvent logEvent, ILogEventPropertyFactory propertyFactory, string name, string? value)
    {
        if (!string.IsNullOrEmpty(value))
        {
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(name, value));
        }
    }
}
