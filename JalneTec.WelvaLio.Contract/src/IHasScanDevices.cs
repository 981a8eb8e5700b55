/*
 * Device discovery: ScanDevices streams found devices as an observable, and PollDeviceAsync checks
 * one address within a timeout, returning a bool.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    public interface IHasScanDevices
    {
        IObservable<DiscoverDevice> ScanDevices(CancellationToken cancellationToken = default);
        Task<bool> PollDeviceAsync(IPAddress deviceIP, TimeSpan timeout, CancellationToken cancellationToken = default);
    }
}
