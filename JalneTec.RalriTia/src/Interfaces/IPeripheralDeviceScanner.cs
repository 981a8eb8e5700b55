using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// A plugin that finds peripheral devices
/// </summary>
public interface IPeripheralDeviceScanner
{
    IObservable<PeripheralDevice> ScanDevices(CancellationToken cancellationToken);
}
