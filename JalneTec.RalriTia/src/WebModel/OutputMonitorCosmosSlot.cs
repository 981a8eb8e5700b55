/*
 * One entry of the output monitor's Cosmos slot list, identified by its CosmosId.
 */
namespace JalneTec.RalriTia.WebModel;

public class OutputMonitorCosmosSlot
{
    public int CosmosId { get; set; }
}
