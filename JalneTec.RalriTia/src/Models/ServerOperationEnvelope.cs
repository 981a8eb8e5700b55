using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// One server operation sent from a remote client: the IServerOperations method, its arguments and
/// the caller's audit context
/// </summary>
public class ServerOperationEnvelope
{
    public string Operation { get; set; } = null!;
    public object?[] Args { get; set; } = [];
    public int? UserId { get; set; }
    public AuditSources AuditSource { get; set; }
    public string? ClientIP { get; set; }
}
