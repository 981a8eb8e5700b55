/*
 * Describes one output in the output monitor: code, output type and SlotToUniverse text.
 */
namespace JalneTec.RalriTia.WebModel;

public class OutputMonitorOutputInfo
{
    public string Code { get; set; } = null!;
    public string OutputType { get; set; } = null!;
    public string SlotToUniverse { get; set; } = null!;
}
