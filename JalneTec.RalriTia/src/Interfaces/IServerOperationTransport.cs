/*
 * Declares a transport that invokes an operation envelope and asynchronously returns a result of
 * the caller's chosen type.
 */
using JalneTec.RalriTia.Models;

namespace JalneTec.RalriTia.Interfaces;

public interface IServerOperationTransport
{
    System.Threading.Tasks.Task<TResult> Invoke<TResult>(ServerOperationEnvelope envelope);
}
