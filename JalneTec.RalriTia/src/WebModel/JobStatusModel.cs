/*
 * Status of one job for the web: id, type and status text, plus an optional result.
 */
namespace JalneTec.RalriTia.WebModel;

public class JobStatusModel
{
    public string JobId { get; set; } = null!;
    public string JobType { get; set; } = null!;
    public string JobStatus { get; set; } = null!;
    public string? Result { get; set; }
}
