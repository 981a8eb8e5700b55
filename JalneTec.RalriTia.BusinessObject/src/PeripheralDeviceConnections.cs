/*
 * How a peripheral is attached: USB or network, otherwise Unknown.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum PeripheralDeviceConnections
    {
        Unknown,
        USB,
        Network,
    }
}
