/*
 * Data shapes for monitor events sent over the wire: a payload with an id, a kind, a time and
 * either one item or a list of items, plus the item type describing one peripheral entry. Neither
 * class has logic.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.DataAccess;
using JalneTec.RalriTia.Interfaces;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Wire contract for monitor events.
/// </summary>
public class MonitorEventPayload
{
    public Guid EventId { get; set; }

    /// <summary>"Added" | "Removed" | "Updated" | "InitialState"</summary>
    public string Kind { get; set; }

    public DateTimeOffset At { get; set; }

    /// <summary>Single-item events (Added/Removed/Updated).</summary>
    public MonitorEventItem? Item { get; set; }

    /// <summary>Bulk events (InitialState).</summary>
    public List<MonitorEventItem>? Items { get; set; }
}

/// <summary>
/// Only Type and PeripheralKey are non-nullable; every other field may be left null.
/// </summary>
public class MonitorEventItem
{
    public string Type { get; set; }
    public string PeripheralKey { get; set; }
    public string? Name { get; set; }
    public string? Selector { get; set; }
    public string? AttributeKind { get; set; }
    public string? Status { get; set; }
    public string? Detail { get; set; }
    public DateTimeOffset? LastCheckUtc { get; set; }
}
