using System.Diagnostics;
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// Work started for a web client; its status is reported to that client's connection
/// </summary>
public class BackgroundJob
{
    public string JobId { get; set; } = null!;
    public JobTypes Type { get; set; }
    public string? SignalConnectionId { get; set; }
    public Task? Task { get; set; }
    public TaskStatus Status => Task?.Status ?? TaskStatus.Created;
    public string? Result { get; set; }
    public Stopwatch? LastNotify { get; set; }
}
