using System.Reactive.Linq;
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.RalriTia.Services;

public static class StreamDeckServer
{
    /// <summary>
    /// Network Stream Decks are found by their own discovery, which this build doesn't hold: the scan finds none
    /// </summary>
    public static IObservable<PeripheralDevice> ScanPeripheralDevices(ILogger log) => Observable.Empty<PeripheralDevice>();
}
