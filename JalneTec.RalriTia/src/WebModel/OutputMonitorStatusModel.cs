/*
 * Output monitor state for the web: the Cosmos slots (empty by default), the selected one and its
 * outputs, and the raw monitor bytes.
 */
namespace JalneTec.RalriTia.WebModel;

public class OutputMonitorStatusModel
{
    public List<OutputMonitorCosmosSlot> CosmosSlots { get; set; } = [];
    public int? SelectedCosmosId { get; set; }
    public List<OutputMonitorOutputInfo>? SelectedOutputs { get; set; }
    public byte[]? MonitorData { get; set; }

    /// <summary>
    /// Stores the given array itself; the bytes are not copied.
    /// </summary>
    public void PopulateMonitorData(byte[] data) => MonitorData = data;
}
