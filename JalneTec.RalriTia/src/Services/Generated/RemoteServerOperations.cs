using System.Reflection;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;

namespace JalneTec.RalriTia.Services.Generated;

/// <summary>
/// The IServerOperations of a remote client: each call goes as an envelope through the transport
/// to the server
/// </summary>
public class RemoteServerOperations : DispatchProxy
{
    private static readonly MethodInfo InvokeMethod = typeof(IServerOperationTransport).GetMethod(nameof(IServerOperationTransport.Invoke))!;

    private IServerOperationTransport transport = null!;

    public static IServerOperations Create(IServerOperationTransport transport)
    {
        var proxy = Create<IServerOperations, RemoteServerOperations>();
        ((RemoteServerOperations)(object)proxy).transport = transport;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var envelope = new ServerOperationEnvelope { Operation = targetMethod!.Name, Args = args ?? [] };
        var returnType = targetMethod.ReturnType;
        if (!returnType.IsGenericType)
            return (Task)InvokeMethod.MakeGenericMethod(typeof(object)).Invoke(transport, [envelope])!;

        // Task<T>: the transport's Task<T> is the result
        return InvokeMethod.MakeGenericMethod(returnType.GetGenericArguments()[0]).Invoke(transport, [envelope]);
    }
}
