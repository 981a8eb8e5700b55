/*
 * Connection and health states of a peripheral, including an authentication failure.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum PeripheralDeviceStatuses
    {
        Unknown,
        Disconnected,
        Connected,
        Healthy,
        AuthError,
    }
}
