/*
 * Runs a server operation remotely. Invoke stamps the caller's audit details onto the envelope,
 * sends it through RemoteClient and waits for the reply. It then either throws or converts the
 * reply's data to the requested type.
 */
using JalneTec.RalriTia.DataAccess;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services.Generated;
using System.Runtime.Serialization.Json;

namespace JalneTec.RalriTia.Services
{
    /// <summary>
    /// Dispatches server operations over the Netty-based <see cref="RemoteClient"/> connection:
    /// sends the envelope, awaits the reply and unwraps the <see cref="ServerOperationResult"/>.
    /// </summary>
    internal sealed class NettyServerOperationTransport : IServerOperationTransport
    {
        private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(3);

        private readonly RemoteClient remoteClient;
        private readonly ILocalOperations localOperations;

        public NettyServerOperationTransport(RemoteClient remoteClient, ILocalOperations localOperations)
        {
            this.remoteClient = remoteClient;
            this.localOperations = localOperations;
        }

        public async Task<TResult?> Invoke<TResult>(ServerOperationEnvelope envelope)
        {
            // Stamp the caller's audit context, if any, on the envelope.
            var auditInfo = localOperations.CurrentAuditInfo;
            // Without audit info, the envelope's user, source and client IP fields are left as
            // they were.
            if (auditInfo is not null)
            {
                envelope.UserId = auditInfo.UserId;
                envelope.AuditSource = auditInfo.Source;
                envelope.ClientIP = auditInfo.ClientIP;
            }

            var response = await remoteClient.SendAndWaitForReply(envelope, CallTimeout);

            // A null reply also fails this pattern and is reported as <null>.
            if (response is not ServerOperationResult result)
                throw new InvalidOperationException($"Remote operation '{envelope.Operation}' returned unexpected response type {response?.GetType().Name ?? "<null>"}");

            // A failed result is rethrown locally as a ServerException with the remote message,
            // error type and stack trace; a null message is replaced by one naming the operation.
            if (!result.Success)
                throw new ServerException(result.Error ?? $"Remote operation '{envelope.Operation}' failed", result.ErrorType ?? string.Empty, result.StackTrace);

            return RemotingArg.Arg<TResult>(result.Data);
        }
    }
}
