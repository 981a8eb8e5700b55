using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Extensions;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Haukcode.Reactive.Subjects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text;

namespace JalneTec.RalriTia.Services;

public class ExtConnManager : IExtConnManager, IAsyncDisposable
{
    private readonly ILogger<ExtConnManager> log;
    /// <summary>
    /// Used as a mutex with count 1. A Semaphore has no thread affinity, so it can be released in a
    /// finally block that runs on another thread after an await.
    /// </summary>
    private readonly Semaphore lockSemaphore = new(1, 1);
    private readonly Dictionary<int, UdpListener> udpListeners = [];
    private readonly Dictionary<int, TcpListener> tcpListeners = [];
    // TcpConnector instances are pure client endpoints (outbound triggers + outbound events);
    // they are owned by this manager and may be shared between multiple triggers and output events
    // that target the same destination address:port. Each (address, port) pair gets exactly one
    // TcpConnector instance, shared between any number of triggers and output events. Cleanup happens
    // when the caller removes its last reference (output event disabled/deleted, or input triggers
    // re-registered). The private `TcpEndpoint` struct and `TcpClientInfo` class declarations live at
    // the bottom of this file.
    private readonly Dictionary<TcpEndpoint, TcpClientInfo> tcpClients = [];
    // The references input triggers and output events hold, one entry each, so that each update
    // releases only its own kind and keeps the other's connectors
    private readonly List<TcpEndpoint> inputTriggerEndpoints = [];
    private readonly List<TcpEndpoint> outputEventEndpoints = [];
    private readonly Dictionary<int, ISubjectWithValue<(bool Value, object EncapsulatedData, DateTime? LastUpdate)>> triggerData = [];
    private readonly PortOperationManager portOperationManager;
    private readonly IOutputManager outputManager;
    private readonly IRecordManager recordManager;
    private readonly IMqttManager mqttManager;
    private readonly Lazy<IStorageManager> storageManager;
    private readonly UdpSender udpSender;
    private readonly ILoggerFactory loggerFactory;
    private readonly Lazy<IConfigManager> configManager;

    public ExtConnManager(ILogger<ExtConnManager> logger, ILoggerFactory loggerFactory, PortOperationManager portOperationManager, IMqttManager mqttManager, IOutputManager outputManager,
        IRecordManager recordManager, UdpSender udpSender, IServiceProvider serviceProvider)
    {
        log = logger;
        this.loggerFactory = loggerFactory;
        this.mqttManager = mqttManager;
        this.outputManager = outputManager;
        this.portOperationManager = portOperationManager;
        this.recordManager = recordManager;
        this.udpSender = udpSender;
        storageManager = new(() => serviceProvider.GetRequiredService<IStorageManager>());
        configManager = new Lazy<IConfigManager>(() => serviceProvider.GetRequiredService<IConfigManager>());
    }


    private static string NormalizeAddress(string address)
        => (address ?? string.Empty).ToLowerInvariant().Trim();

    private TcpConnector GetOrCreateTcpClient(string address, int port, Action<byte[]>? payloadDebugLogger, List<TcpEndpoint> references)
    {
        // Port must be at least 1, otherwise this throws. In the trigger loop that exception is
        // caught per trigger and only that trigger is skipped.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(port);
        // The key is lowercased and trimmed, so "Host " and "host" share one client. The connector
        // itself still gets the address exactly as passed in.
        var key = new TcpEndpoint(NormalizeAddress(address), port);
        references.Add(key);
        if (tcpClients.TryGetValue(key, out var existing))
        {
            // Already have a client for this endpoint - share it; the client itself
            // makes sure it's connected (and rate-limits reconnects internally).
            existing.Increment();
            return existing.Instance;
        }

        var client = new TcpConnector(loggerFactory.CreateLogger<TcpConnector>(), address, port, reconnectIntervalSeconds: 3, payloadDebugLogger: payloadDebugLogger);
        // A new entry starts with a count of 1, which accounts for this caller.
        tcpClients[key] = new TcpClientInfo(client);
        return client;
    }

    private void ReleaseEndpoint(TcpEndpoint key)
    {
        if (!tcpClients.TryGetValue(key, out var info))
            return;

        // Caller is dropping its reference. Only stop/dispose the client when the last reference is gone
        // so that other users of the same endpoint keep working.
        if (info.Decrement())
        {
            try { info.Instance.Dispose(); } catch (Exception ex) { log.LogDebug(ex, "Error disposing TcpConnector {Address}:{Port}", key.Address, key.Port); }
            tcpClients.Remove(key);
        }
    }

    private void ReleaseAllClients(List<TcpEndpoint> references)
    {
        foreach (var key in references)
        {
            // Input triggers' connectors have their triggers cleared before the reference is
            // released. A client kept alive by another reference would otherwise keep firing
            // trigger instances from the previous configuration.
            if (references == inputTriggerEndpoints && tcpClients.TryGetValue(key, out var info))
                try { info.Instance.ClearTriggers(); } catch (Exception ex) { log.LogDebug(ex, "Error clearing triggers on TcpConnector {Address}:{Port}", key.Address, key.Port); }
            ReleaseEndpoint(key);
        }
        references.Clear();
    }

    public async Task UpdateOutputEventManagers(IList<OutputEvent> outputEvents)
    {
        lockSemaphore.WaitOne();

        try
        {
            // Reconcile by ref-count rather than tearing everything down: a client is shared between
            // every output event that targets the same address:port, so blanket-disposing here would
            // race against other in-flight sends and trigger reconnect storms.
            ReleaseAllClients(outputEventEndpoints);

            foreach (var outputEvent in outputEvents)
            {
                // Only enabled TcpClient events get a client. Events whose destination does not
                // resolve to an IP, or whose port is not above 0, are skipped.
                if (!outputEvent.Enabled || outputEvent.Type != OutputEventTypes.TcpClient)
                    continue;

                var ipAddress = outputEvent.GetDestinationAsIP();
                if (ipAddress == null || outputEvent.Port <= 0)
                    continue;

                GetOrCreateTcpClient(ipAddress.ToString(), outputEvent.Port, payloadDebugLogger: null, outputEventEndpoints);
            }
        }
        finally
        {
            lockSemaphore.Release();
        }
    }

    public async Task UpdateInputTriggerManagers(IList<InputTrigger> inputTriggers)
    {
        lockSemaphore.WaitOne();

        try
        {
            // Every source is emptied before re-registering. Only triggers from inputTriggers stay
            // active, and disabled triggers are dropped.
            triggerData.Clear();
            DynamicUrlTriggerMiddleware.ClearTriggers();
            OscServer.ClearTriggers();
            await mqttManager.ClearTriggers();

            foreach (var listener in udpListeners.Values)
                listener.ClearTriggers();
            foreach (var listener in tcpListeners.Values)
                listener.ClearTriggers();
            // Release outbound TCP clients too, so they don't leak across repeated trigger reloads.
            ReleaseAllClients(inputTriggerEndpoints);
            outputManager.ClearTriggers();

            // Track which listener ports are still in use after re-registration so we can
            // dispose of any listeners left over from a previous configuration that no longer
            // need to stay bound.
            var usedUdpPorts = new HashSet<int>();
            var usedTcpPorts = new HashSet<int>();

            foreach (var trigger in inputTriggers)
            {
                if (!trigger.Enabled)
                    continue;

                try
                {
                    var triggerInstance = new TriggerInstance
                    {
                        Id = trigger.InputTriggerId,
                        Action = async (id, v) =>
                        {
                            log.LogDebug("Input trigger id {Id} of type {TriggerType} triggered with value {TriggerValue}", id, trigger.Type, v);
                            // The record trigger is handled before the recorder-active check. That
                            // way it can still stop a recording that is running.
                            if (id == storageManager.Value.RecordInputTriggerId && v is bool recordInputTriggerState)
                                portOperationManager.TriggerRecorder(recordInputTriggerState);
                            // Trigger actions run only for a true bool value and only while the
                            // recorder is idle. False, non-bool values and any input during
                            // recording are ignored here.
                            if (recordManager.IsRecorderActive || !(v is bool triggerState) || !triggerState)
                                return;
                            await storageManager.Value.ProcessTriggerAction(trigger.Action);
                        }
                    };
                    // Starts from the default tuple with LastUpdate null, so GetInputTriggerState
                    // shows "never fired" until the first data arrives.
                    var triggerSubject = new SubjectWithValue<(bool Value, object EncapsulatedData, DateTime? LastUpdate)>(default, false);

                    // Dictionary.Add throws on a duplicate trigger id. The catch below logs it,
                    // and that trigger is never registered with any source.
                    triggerData.Add(trigger.InputTriggerId, triggerSubject);
                    triggerInstance.ReceivedData.Subscribe(v => triggerSubject.OnNext((v.Value, v.EncapsulatedData, DateTime.UtcNow)));

                    switch (trigger.Type)
                    {
                        case TriggerTypes.RestApi:
                            if (!string.IsNullOrWhiteSpace(trigger.Address))
                                DynamicUrlTriggerMiddleware.AddTrigger(trigger.Address.ToLower().Trim(), triggerInstance);
                            break;

                        case TriggerTypes.Osc:
                            if (!string.IsNullOrWhiteSpace(trigger.Address))
                                OscServer.AddTrigger(trigger.Address.ToLower().Trim(), trigger.StartPayload, trigger.StopPayload, triggerInstance);
                            break;

                        case TriggerTypes.Mqtt:
                            if (!string.IsNullOrWhiteSpace(trigger.Address))
                                await mqttManager.AddTrigger(trigger.Address.Trim(), trigger.StartPayload, trigger.StopPayload, triggerInstance);
                            break;

                        case TriggerTypes.Udp:
                            // A listener on the same port is reused across reloads, so the socket
                            // stays bound. With a port of 0 or less no listener is created and the
                            // trigger is skipped.
                            if (!udpListeners.TryGetValue(trigger.Port, out var udpListener) && trigger.Port > 0)
                            {
                                udpListener = new UdpListener(loggerFactory.CreateLogger<UdpListener>(), trigger.Port);
                                if (!udpListener.Start())
                                {
                                    configManager.Value.AddConfigIssue(new ConfigIssue(
                                        $"UDP_TRIGGER_PORT_{trigger.Port}_IN_USE",
                                        $"UDP input trigger port {trigger.Port}",
                                        $"Unable to bind UDP port {trigger.Port} for input triggers. The port may already be in use by another application.",
                                        IssueSeverities.Error
                                    ));
                                    // A listener that fails to bind is not stored, so the next
                                    // reload tries to bind again.
                                    udpListener.Dispose();
                                    udpListener = null;
                                }
                                else
                                    udpListeners[trigger.Port] = udpListener;
                            }

                            if (udpListener != null)
                            {
                                // Marked in use only when a listener exists, so the sweep below
                                // keeps it bound.
                                usedUdpPorts.Add(trigger.Port);
                                if (!string.IsNullOrWhiteSpace(trigger.StartPayload))
                                    udpListener.AddTrigger(trigger.StartPayload, triggerInstance, true);
                                if (!string.IsNullOrWhiteSpace(trigger.StopPayload))
                                    udpListener.AddTrigger(trigger.StopPayload, triggerInstance, false);
                            }
                            break;

                        case TriggerTypes.Tcp:
                            // Same rules as UDP: reuse by port, port must be above 0, and a failed
                            // bind is reported as a config issue and not stored.
                            if (!tcpListeners.TryGetValue(trigger.Port, out var tcpListener) && trigger.Port > 0)
                            {
                                tcpListener = new TcpListener(loggerFactory.CreateLogger<TcpListener>(), trigger.Port, payloadDebugLogger: payloadData => storageManager.Value.ReportInputTriggerDebugData(TriggerTypes.Tcp, payloadData));
                                if (!tcpListener.Start())
                                {
                                    configManager.Value.AddConfigIssue(new ConfigIssue(
                                        $"TCP_TRIGGER_PORT_{trigger.Port}_IN_USE",
                                        $"TCP input trigger port {trigger.Port}",
                                        $"Unable to bind TCP port {trigger.Port} for input triggers. The port may already be in use by another application.",
                                        IssueSeverities.Error
                                    ));
                                    tcpListener.Dispose();
                                    tcpListener = null;
                                }
                                else
                                    tcpListeners[trigger.Port] = tcpListener;
                            }

                            if (tcpListener != null)
                            {
                                // Keeps this listener out of the orphan sweep.
                                usedTcpPorts.Add(trigger.Port);
                                if (!string.IsNullOrWhiteSpace(trigger.StartPayload))
                                    tcpListener.AddTrigger(trigger.StartPayload, triggerInstance, true);
                                if (!string.IsNullOrWhiteSpace(trigger.StopPayload))
                                    tcpListener.AddTrigger(trigger.StopPayload, triggerInstance, false);
                            }
                            break;

                        case TriggerTypes.TcpClient:
                        {
                            // An address:port already used by an output event or another trigger
                            // shares that client. Its payloadDebugLogger stays whatever the first
                            // creator set.
                            var tcpClient = GetOrCreateTcpClient(trigger.Address, trigger.Port, payloadDebugLogger: payloadData => storageManager.Value.ReportInputTriggerDebugData(TriggerTypes.TcpClient, payloadData), inputTriggerEndpoints);
                            if (!string.IsNullOrWhiteSpace(trigger.StartPayload))
                                tcpClient.AddTrigger(trigger.StartPayload, triggerInstance, true);
                            if (!string.IsNullOrWhiteSpace(trigger.StopPayload))
                                tcpClient.AddTrigger(trigger.StopPayload, triggerInstance, false);
                            break;
                        }

                        case TriggerTypes.Dmx:
                            outputManager.AddTrigger(StreamPortTypes.ArtNet, triggerInstance, trigger.UniverseId, trigger.Channel, trigger.Threshold, trigger.DmxTriggerMode);
                            break;

                        case TriggerTypes.Sacn:
                            outputManager.AddTrigger(StreamPortTypes.Sacn, triggerInstance, trigger.UniverseId, trigger.Channel, trigger.Threshold, trigger.DmxTriggerMode);
                            break;

                        case TriggerTypes.ENTTEC:
                            outputManager.AddTrigger(StreamPortTypes.Onyx, triggerInstance, trigger.UniverseId, trigger.Channel, trigger.Threshold, trigger.DmxTriggerMode);
                            break;

                        case TriggerTypes.DigitalInput:
                            outputManager.AddTriggerDigitalInput(triggerInstance, trigger.UniverseId, trigger.Threshold);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    log.LogWarning(ex, "Failed to add input trigger for id {Id} of type {TriggerType}: {Message}", trigger.InputTriggerId, trigger.Type, ex.Message);
                }
            }

            // Any listener not referenced by the freshly registered triggers is now orphaned -
            // dispose it so the port is released.
            foreach (var kvp in udpListeners.ToList())
            {
                if (!usedUdpPorts.Contains(kvp.Key))
                {
                    kvp.Value.Dispose();
                    udpListeners.Remove(kvp.Key);
                }
            }
            foreach (var kvp in tcpListeners.ToList())
            {
                if (!usedTcpPorts.Contains(kvp.Key))
                {
                    kvp.Value.Dispose();
                    tcpListeners.Remove(kvp.Key);
                }
            }
        }
        finally
        {
            lockSemaphore.Release();
        }
    }

    public async Task ActivateOutputEvent(OutputEvent outputEvent)
    {
        switch (outputEvent.Type)
        {
            case OutputEventTypes.Mqtt:
                await mqttManager.Publish(outputEvent.Address, outputEvent.Payload);
                break;

            case OutputEventTypes.UdpClient:
                var udpIp = outputEvent.GetDestinationAsIP();
                // Nothing is sent without a resolvable IP, a positive port and a non-empty
                // payload.
                if (udpIp is not null && outputEvent.Port > 0 && !string.IsNullOrEmpty(outputEvent.Payload))
                    udpSender.SendPacket(udpIp, outputEvent.Port, Encoding.UTF8.GetBytes(outputEvent.Payload));
                break;

            case OutputEventTypes.TcpClient:
                var tcpIp = outputEvent.GetDestinationAsIP();
                if (tcpIp is null)
                    break;
                // The key uses the IP's string form, as UpdateOutputEventManagers does. A send
                // only goes out if a client was already registered for this exact normalized
                // address and port; otherwise the event is silently dropped and no connection is
                // opened here.
                var outputEndpoint = new TcpEndpoint(tcpIp.ToString(), outputEvent.Port);
                if (!tcpClients.TryGetValue(outputEndpoint, out var tcpClient))
                    break;

                tcpClient.Instance.SendData(Encoding.UTF8.GetBytes(outputEvent.Payload));
                break;

            case OutputEventTypes.GPIO:
                // The (byte) cast keeps only the low 8 bits of UniverseId, for example 257 becomes
                // 1.
                portOperationManager.SetDigitalOutput((byte)outputEvent.UniverseId, true);

                // Fire-and-forget pulse: the output is set high now and low about 1 second later.
                // Two activations within that second share one low transition timing each.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(1000); // Default delay before stopping the GPIO signal so it operates equal to a trigger
                    portOperationManager.SetDigitalOutput((byte)outputEvent.UniverseId, false);
                });
                break;

            case OutputEventTypes.Serial:
                break;

            case OutputEventTypes.HidDevice:
                break;

            case OutputEventTypes.BluetoothCharacteristic:
                break;

            default:
                log.LogInformation("Unhandled output event type: {OutputEventType} for {OutputEventName}", outputEvent.Type, outputEvent.Name);
                break;
        }
    }

    public (bool Value, object? EncapsulatedData, DateTime? LastUpdate) GetInputTriggerState(int inputTriggerId)
    {
        // An unknown or disabled trigger id returns (false, null, null), not an exception.
        if (triggerData.TryGetValue(inputTriggerId, out var subject))
            return subject.Value;

        return (false, null, null);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var listener in udpListeners.Values)
            listener.Dispose();
        foreach (var listener in tcpListeners.Values)
            listener.Dispose();
        // Disposes every client whatever its count, because the manager owns them all.
        foreach (var kvp in tcpClients.ToList())
        {
            try { kvp.Value.Instance.Dispose(); } catch (Exception ex) { log.LogDebug(ex, "Error disposing TcpConnector {Address}:{Port}", kvp.Key.Address, kvp.Key.Port); }
            tcpClients.Remove(kvp.Key);
        }
    }

    /// <summary>
    /// Natural key for the <see cref="tcpClients"/> dictionary. Value-equality (records have it for
    /// free) guarantees that two callers asking for the same <c>(address, port)</c> pair land on the
    /// same entry, regardless of which subcategory (trigger vs output event) asked first.
    /// </summary>
    private readonly record struct TcpEndpoint(string Address, int Port);

    /// <summary>
    /// Reference-count wrapper around a single <see cref="TcpConnector"/>. Re-using the same client
    /// makes sure concurrent triggers/outputs against the same address:port don't each try to open
    /// their own connection (which the remote end would drop).
    /// </summary>
    private sealed class TcpClientInfo(TcpConnector instance)
    {
        private int refCount = 1;

        public TcpConnector Instance { get; } = instance;

        public void Increment() => refCount++;

        /// <summary>True when the last reference has just been released.</summary>
        public bool Decrement() => --refCount <= 0;
    }
}
