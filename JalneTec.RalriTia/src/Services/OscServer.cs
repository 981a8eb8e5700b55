/*
 * Runs a UDP OSC endpoint that takes control messages and pushes live state back to every client
 * that has sent it something. Start binds the socket and launches the Receiver loop. That loop
 * registers each sender as a client, decides which sender owns each address, offers the message to
 * ClaimHandler, fires the static triggers, and then maps addresses under the fixed root segment
 * onto storage, IO and fixture calls. State changes observed in the constructor are queued per
 * client by InternalBroadcastToClients and sent, coalesced and throttled, by StateSenderCallback.
 * Both loops share the client and master maps under lockObject, and Dispose cancels and waits for
 * them.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using LucHeart.CoreOSC;
using Microsoft.Extensions.Logging;

namespace JalneTec.RalriTia.Services;

public class OscServer : IDisposable
{
    private readonly ILogger log;
    /// <summary>
    /// A sender stays master of an address only while it keeps sending within this window. The
    /// value is static, so every instance and every OscAddressData shares it.
    /// </summary>
    protected static TimeSpan MasterTimeout = TimeSpan.FromMilliseconds(1000);
    private Task receiveTask;
    private OscDuplex oscDuplex;
    private readonly object lockObject = new();
    private readonly PortOperationManager portOperationManager;
    private readonly IStorageManager storageManager;
    private readonly IIoManager ioManager;
    private readonly IFixtureManager fixtureManager;
    /// <summary>
    /// The send loop is started in the constructor, before Start has created oscDuplex, and it runs
    /// until shutdownCTS is cancelled.
    /// </summary>
    private readonly Task? stateSender;
    /// <summary>
    /// Fast-path flag that lets BroadcastToClients skip all locking and queuing while nobody is
    /// connected. The receiver sets it on the first new client, and each broadcast recomputes it
    /// after pruning.
    /// </summary>
    private bool anyOscClients;
    /// <summary>
    /// Clients that have sent nothing for this long are dropped on the next broadcast, not on a
    /// timer.
    /// </summary>
    private readonly TimeSpan ClientTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Static, so triggers are shared by every server instance and survive Dispose. Keys are
    /// lower-cased exact addresses. Each entry has either a forced on/off Argument or payload
    /// strings that are compared with the single numeric argument.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<(TriggerInstance Input, bool? Argument, string? startPayload, string? stopPayload)>> triggers = new();
    public OscServer(ILogger<OscServer> logger, PortOperationManager portOperationManager, IStorageManager storageManager, IFixtureManager fixtureManager, IConfigManager configManager, IIoManager ioManager)
    {
        log = logger;
        this.portOperationManager = portOperationManager;
        this.storageManager = storageManager;
        this.fixtureManager = fixtureManager;
        this.ioManager = ioManager;
        
        // Subscribe to state changes to broadcast to OSC clients
        if (configManager.HasLightingLicense)
        {
            // Select with an async lambda plus an empty Subscribe starts each broadcast without
            // awaiting it. The broadcasts only queue data, so nothing is sent on this thread.
            storageManager.CurrentStateChanged.Select(async s =>
            {
                await BroadcastToClients("/jalnetec/dimmer/master", (float)s.MasterDimmer);
                await BroadcastToClients("/jalnetec/fixture/red", (float)s.FixtureControlRed);
                await BroadcastToClients("/jalnetec/fixture/green", (float)s.FixtureControlGreen);
                await BroadcastToClients("/jalnetec/fixture/blue", (float)s.FixtureControlBlue);
            }).Subscribe();

            portOperationManager.OperationStatus.Select(async s =>
            {
                var statusText = string.Empty;
                var cueCode = string.Empty;
                // While a fixture is playing, both status texts go out empty, which clears them on
                // the clients.
                if (configManager.HasLightingLicense && !s.PlayingFixture)
                {
                    var playingData = s.GetLastNonFixturePlayingData();
                    statusText = s.Status switch
                    {
                        OperationStatuses.Playing => "Playing '" + playingData?.Code + "'",
                        OperationStatuses.Recording => "Recording",
                        OperationStatuses.RecorderActive => "Recorder active",
                        OperationStatuses.Previewing => "Previewing",
                        OperationStatuses.Stopped => "Stopped",
                        _ => ""
                    };
                    // A missing cue becomes null here and is sent below as an empty string.
                    cueCode = s.GetLastPlayingData(PlayingDataTypes.Cue)?.Code;
                }
                await BroadcastToClients("/jalnetec/status/text", statusText);
                await BroadcastToClients("/jalnetec/status/cue", cueCode ?? string.Empty);
            }).Subscribe();
        }
        
        // Unwrap makes stateSender represent the whole async loop rather than just its first
        // synchronous part, so Dispose can wait for the loop to finish.
        stateSender = Task.Factory.StartNew(StateSenderCallback, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Sends one message right away to a single endpoint, bypassing the per-client queue and the
    /// master check. Before Start it does nothing.
    /// </summary>
    public Task SendToClient(IPEndPoint ipEndPoint, string address, object value)
    {
        if (oscDuplex == null)
            return Task.CompletedTask;
        
        var message = new OscMessage(address, [value]);
        return oscDuplex.SendAsync(ipEndPoint, message);
    }

    private Task BroadcastToClients(string address, float value)
    {
        if (!anyOscClients)
            return Task.CompletedTask; // No clients to send to, skip processing
        return InternalBroadcastToClients(address, value);
    }

    private Task BroadcastToClients(string address, string value)
    {
        if (!anyOscClients)
            return Task.CompletedTask; // No clients to send to, skip processing
        
        return InternalBroadcastToClients(address, value);
    }

    /// <summary>
    /// Always completes synchronously. Sending happens later in StateSenderCallback, and this
    /// method only stores the newest value per address in each client's queue.
    /// </summary>
    private Task InternalBroadcastToClients(string address, object value)
    {
        try
        {
            var removeClients = new List<IPEndPoint>();
            lock(lockObject)
            {
                // Queue data for all clients - the stateSender task will send it
                foreach (var client in clients)
                {
                    // Clients that have timed out are collected here and removed afterwards,
                    // because the dictionary cannot be changed while it is being enumerated.
                    if (client.Value.Age > ClientTimeout)
                    {
                        removeClients.Add(client.Key);
                        continue;
                    }
                    
                    // The client that currently controls this address is not echoed its own value.
                    // For example, while client A moves the master dimmer, only the other clients
                    // receive the updates.
                    if (masterData.TryGetValue(address, out var data) && data.IsMaster(client.Key))
                        continue; // Skip if this client is the master for this address
                    
                    client.Value.QueueData(address, [value]);
                    // The event is a ManualResetEvent, so repeated Sets before the sender wakes
                    // merge into a single send pass.
                    stateChanged.Set(); // Signal the stateSender task
                }
            }

            if (removeClients.Any())
            {
                lock(lockObject)
                {
                    foreach(var client in removeClients)
                    {
                        log.LogDebug("Removing OSC client {EndPoint}", client);
                        clients.Remove(client);
                    }
                }
            }

            anyOscClients = clients.Any();
        }
        catch (Exception e)
        {
            log.LogWarning(e, "Failed to send to OSC client: {Message}", e.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loop that does the actual sending. It wakes on stateChanged or shutdown, drains every
    /// client's queue, then pauses, so each client gets at most about one batch every 500 ms.
    /// </summary>
    private async Task StateSenderCallback()
    {
        while (!shutdownCTS.IsCancellationRequested)
        {
            try
            {
                // Also waiting on the token's wait handle lets Dispose wake the loop even when no
                // state ever changes.
                WaitHandle.WaitAny([stateChanged, shutdownCTS.Token.WaitHandle]);
                if (shutdownCTS.IsCancellationRequested)
                    break;

                // The reset happens before the queues are drained. A Set that arrives during
                // sending therefore survives and causes another pass, so no queued value is left
                // behind.
                stateChanged.Reset();

                var clientList = new List<OscClient>();
                // The client list is copied under the lock so that the network awaits below run
                // without holding lockObject, which the receiver also needs.
                lock (lockObject)
                {
                    clientList.AddRange(clients.Values);
                }

                foreach (var client in clientList)
                    await client.SendData(oscDuplex);

                // Throttle. Changes arriving during this wait only overwrite queued values, so
                // bursts are merged into the latest state per address.
                shutdownCTS.Token.WaitHandle.WaitOne(500);
            }
            catch (Exception e)
            {
                log.LogError(e, "Error in StateSenderCallback: {Message}", e.Message);
            }
        }
    }

    // Dictionary to track when each client last sent data
    private readonly Dictionary<IPEndPoint, OscClient> clients = new();
    /// <summary>
    /// Per-address ownership records, created the first time any client sends to an address and
    /// never removed.
    /// </summary>
    private readonly Dictionary<string, OscAddressData> masterData = new();
    private readonly ManualResetEvent stateChanged = new ManualResetEvent(false);
    private readonly CancellationTokenSource shutdownCTS = new CancellationTokenSource();

    public bool IsRunning { get; private set; }

    /// <summary>
    /// Optional pre-dispatch hook. When set, every received OSC message is offered
    /// to this handler before normal dispatch. Returning true consumes the message
    /// (it is not forwarded to the triggers, the input debug data or the server state).
    /// Non-claimed messages are dispatched as usual.
    /// </summary>
    public Func<IPEndPoint, OscMessage, bool>? ClaimHandler { get; set; }

    /// <summary>
    /// Binds the UDP listener on the given port (on all IPv4 interfaces) to
    /// receive OSC requests and answer controller-state queries.
    /// </summary>
    public bool Start(int port)
    {
        // If the port cannot be bound, for example because it is already in use, Start returns
        // false and leaves IsRunning false and oscDuplex null.
        try
        {
            oscDuplex = new OscDuplex(new IPEndPoint(IPAddress.Any, port), new IPEndPoint(IPAddress.Any, 0));
        }
        catch (SocketException e)
        {
            log.LogWarning(e, "Failed to bind OSC UDP listener on port {Port}: {Message}", port, e.Message);
            oscDuplex = null;
            IsRunning = false;
            return false;
        }
        // The underlying socket is reached through a non-public field and switched out of
        // connection-reset reporting, so a client that went away does not surface as a receive
        // error. Any failure here is ignored, and Start still succeeds.
        try
        {
            // Disable CONNRESET
            var udpField = oscDuplex.GetType().GetField("UdpClient", BindingFlags.Instance | BindingFlags.NonPublic);
            var udpClient = (UdpClient)udpField.GetValue(oscDuplex);
            const uint IOC_IN = 0x80000000;
            const uint IOC_VENDOR = 0x18000000;
            const int SIO_UDP_CONNRESET = unchecked((int)(IOC_IN | IOC_VENDOR | 12));
            udpClient.Client.IOControl(SIO_UDP_CONNRESET, new[] { Convert.ToByte(false) }, null);
        }
        catch
        {
            // Ignore
        }

        // Receiver is run the same way as the send loop, so Dispose waits for the whole async
        // loop.
        receiveTask = Task.Factory.StartNew(Receiver, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        IsRunning = true;
        return true;
    }
    
    /// <summary>
    /// Order matters. The token is cancelled first so both loops stop repeating. Disposing the
    /// duplex then ends a pending receive, after which both tasks can be waited on.
    /// </summary>
    public void Dispose()
    {
        shutdownCTS.Cancel();
        oscDuplex?.Dispose();
        receiveTask?.Wait();
        receiveTask?.Dispose();

        stateSender?.Wait();
        stateSender?.Dispose();
    }

    /// <summary>
    /// Clears the shared triggers for every instance, typically before they are registered again.
    /// </summary>
    public static void ClearTriggers()
    {
        triggers.Clear();
    }
    
    /// <summary>
    /// Registers a trigger. If the address contains the placeholder [payload] in any case, it is
    /// expanded once per non-blank payload. For example, "/scene/[payload]" with start "1" and stop
    /// "0" gives "/scene/1" forced on and "/scene/0" forced off. Without the placeholder, the
    /// payloads are kept and compared against the message argument.
    /// </summary>
    public static void AddTrigger(string address, string? startPayload, string? stopPayload, TriggerInstance inputTrigger)
    {
        // A blank or whitespace address throws ArgumentNullException. An address without a leading
        // slash throws ArgumentException.
        if (string.IsNullOrWhiteSpace(address))
            throw new ArgumentNullException();

        if (!address.StartsWith('/'))
            throw new ArgumentException("Must start with `/`");

        if (address.Contains("[payload]", StringComparison.OrdinalIgnoreCase))
        {
            if(!string.IsNullOrWhiteSpace(startPayload))
                InternalAddPattern(address.Replace("[payload]", startPayload, StringComparison.OrdinalIgnoreCase), inputTrigger, true, null, null);
            if(!string.IsNullOrWhiteSpace(stopPayload))
                InternalAddPattern(address.Replace("[payload]", stopPayload, StringComparison.OrdinalIgnoreCase), inputTrigger, false, null, null);
        } 
        else
            InternalAddPattern(address, inputTrigger, null, startPayload, stopPayload);
    }

    /// <summary>
    /// Registering the same trigger twice makes it fire twice, because lists are appended to
    /// without any duplicate check.
    /// </summary>
    private static void InternalAddPattern(string pattern, TriggerInstance inputTrigger, bool? forcedArgument, string? startPayload, string? stopPayload)
    {
        // Patterns are lower-cased so that matching in Receiver, which lower-cases the incoming
        // address, ignores case.
        if (!triggers.TryGetValue(pattern.ToLower(), out var triggerList))
        {
            triggerList = [];
            triggers.TryAdd(pattern.ToLower(), triggerList);
        }

        triggerList.Add((inputTrigger, forcedArgument, startPayload, stopPayload));
    }

    private string? GetPart(string[] parts, int index)
    {
        // Returns the lower-cased segment, or null when the address has too few segments.
        return parts.Length > index ? parts[index].ToLower() : null;
    }

    /// <summary>
    /// Accepts float or int arguments. Any other type gives null.
    /// </summary>
    private float? GetFloat(object input)
    {
        if (input is float f)
            return f;
        if (input is int i)
            return i;
        return null;
    }
    
    /// <summary>
    /// An int counts as true only when it equals 1, so 0 and 2 are both false. Other types give
    /// null.
    /// </summary>
    private bool? GetBool(object input)
    {
        if (input is bool b)
            return b;
        if (input is int i)
            return i == 1;
        return null;
    }
    
    /// <summary>
    /// Handles one message per iteration. An exception from any step is logged, and only that
    /// message is dropped; the loop keeps running. A cancellation during shutdown ends the loop
    /// without a warning.
    /// </summary>
    private async Task Receiver()
    {
        while (!shutdownCTS.IsCancellationRequested)
        {
            try
            {
                // Returns both the parsed message and the sender, and the sender is what
                // identifies the client.
                var (received, endPoint) = await oscDuplex.ReceiveMessageExAsync();
                var shouldLog = true;
                // /ping is not logged and is not reported as debug data, but it still registers
                // and refreshes the client, which keeps the client alive against ClientTimeout.
                if (received.Address == "/ping")
                    shouldLog = false;
                lock (lockObject)
                {
                    if (!clients.TryGetValue(endPoint, out var data))
                    {
                        data = new OscClient(endPoint);
                        clients.Add(endPoint, data);
                        anyOscClients = true; // Mark that we have at least one OSC client
                        log.LogInformation("Adding OSC client at {EndPoint}", endPoint);
                        // OnNextCurrent is called on both streams that feed the constructor's
                        // broadcasts, the same calls the status address makes.
                        portOperationManager.OperationStatus.OnNextCurrent();
                        storageManager.CurrentStateChanged.OnNextCurrent();
                    }

                    // Every message, including /ping, resets this client's age.
                    data.Touch();
                }

                // /ping takes no part in ownership, so a client that only pings never becomes or
                // stays master.
                if (received.Address != "/ping")
                {
                    OscAddressData data;
                    // The master is checked and changed under the lock that state broadcasts hold
                    // while they ask IsMaster.
                    lock(lockObject)
                    {
                        if(!masterData.TryGetValue(received.Address, out data!))
                        {
                            data = new OscAddressData();
                            masterData.Add(received.Address, data);
                        }

                        // Check if current master has timed out (no data within MasterTimeout)
                        if(data.BecameMaster.IsRunning && data.BecameMaster.Elapsed > MasterTimeout)
                        {
                            data.BecameMaster.Stop();
                            data.MasterEndPoint = null; // Clear master
                        }
                        
                        // Ownership works first come, first served, renewed by every message. For
                        // example, A sends at 0 ms and owns the address, and B sending at 300 ms
                        // is ignored. If A is silent and B sends at 1200 ms, the expired ownership
                        // is cleared and B takes over.
                        data.MasterEndPoint ??= endPoint;
                        if (!data.MasterEndPoint.Equals(endPoint))
                        {
                            // We have a different master, ignore this message
                            log.LogDebug("We have a different master {MasterEndPoint} than what we received from {ReceivedEndPoint}", data.MasterEndPoint,
                                endPoint);
                            // A message from a non-master is dropped entirely, so neither
                            // ClaimHandler, the triggers nor the state handling see it.
                            continue;
                        }

                        data.BecameMaster.Restart();
                    }
                }

                if (shouldLog)
                    log.LogDebug("OSC message {OscAddress} args: {@OscArgs} from {EndPoint}", received.Address, received.Arguments, endPoint);

                // Let an optional external handler take over this message - it is then
                // neither forwarded to the triggers nor to the server state.
                try
                {
                    // If the handler throws, the exception is logged and the message continues
                    // through normal dispatch as if it had not been claimed.
                    if (ClaimHandler?.Invoke(endPoint, received) == true)
                        continue;
                }
                catch (Exception e)
                {
                    log.LogWarning(e, "OSC ClaimHandler threw for {Address} from {EndPoint}: {Message}", received.Address, endPoint, e.Message);
                }

                // Handle trigger inputs
                float? receivedFloat = null;
                // A numeric value is taken only when there is exactly one argument and it is a
                // float or an int. In every other case receivedFloat stays null.
                if (received.Arguments?.Length == 1)
                {
                    if (received.Arguments[0] is float f)
                        receivedFloat = f;
                }
                if (received.Arguments?.Length == 1)
                {
                    if (received.Arguments[0] is int i)
                        receivedFloat = i;
                }

                // Matching is an exact, case-insensitive comparison of the whole address. OSC
                // wildcard patterns are not interpreted.
                if (triggers.TryGetValue(received.Address.ToLower(), out var triggerList))
                {
                    foreach (var entry in triggerList)
                    {
                        var injected = false;
                        // A forced argument comes from a [payload] address: the start variant
                        // always sends true and the stop variant always sends false, whatever the
                        // message value is.
                        if (entry.Argument != null)
                        {
                            await entry.Input.Action(entry.Input.Id, entry.Argument.Value);
                            entry.Input.InjectReceivedData.OnNext((entry.Argument.Value, receivedFloat));
                            injected = true;
                        } 
                        else if(string.IsNullOrEmpty(entry.startPayload) && string.IsNullOrEmpty(entry.stopPayload))
                        {
                            // START

                            var value = receivedFloat.GetValueOrDefault(1) == 1;
                            // Without payloads the value is true when there is no single numeric
                            // argument or when it equals 1. For example, none or 1 gives true, and
                            // 0 or 0.5 gives false.
                            await entry.Input.Action(entry.Input.Id, value);
                            entry.Input.InjectReceivedData.OnNext((value, receivedFloat));
                            injected = true;
                        } 
                        else
                        {
                            // The payload is compared with the text form of the number. A value of
                            // 2 becomes "2" and matches a startPayload of "2". The start and stop
                            // checks are independent, so if both payloads are equal, both actions
                            // fire.
                            if (!string.IsNullOrEmpty(entry.startPayload) && string.Equals(entry.startPayload, receivedFloat?.ToString()))
                            {
                                // START with payload
                                await entry.Input.Action(entry.Input.Id, true);
                                entry.Input.InjectReceivedData.OnNext((true, receivedFloat));
                                injected = true;
                            } 
                            if (!string.IsNullOrEmpty(entry.stopPayload) && string.Equals(entry.stopPayload, receivedFloat?.ToString()))
                            {
                                // STOP with payload
                                await entry.Input.Action(entry.Input.Id, false);
                                entry.Input.InjectReceivedData.OnNext((false, receivedFloat));
                                injected = true;
                            } 
                        }

                        // When nothing matched, the entry still reports false with the received
                        // value, so the trigger's receive stream sees every matching message.
                        if (!injected)
                        {
                            // we need to always report back to the UI, even if we did not inject
                            entry.Input.InjectReceivedData.OnNext((false, receivedFloat));
                        }
                        
                    }
                }

                // Handle state inputs
                if (shouldLog)
                    storageManager.ReportInputTriggerDebugData(TriggerTypes.Osc, received);
                // Empty segments are dropped. For example, "/root/dimmer/zone/stage" becomes four
                // parts, and the first must be the fixed root name.
                var parts = received.Address.Split("/", StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length < 2)
                    continue;

                if (!parts[0].Equals("jalnetec", StringComparison.OrdinalIgnoreCase)) continue;
                
                // The command segment is compared in lower case. Unknown commands do nothing.
                switch (parts[1].ToLower())
                {
                    case "status":
                        portOperationManager.OperationStatus.OnNextCurrent();
                        storageManager.CurrentStateChanged.OnNextCurrent();
                        break;
                    case "blink":
                        // The first argument is read as a boolean. An unrecognised type or an int
                        // other than 1 turns blinking off.
                        if (received.Arguments.Length >= 1)
                        {
                            var arg = GetBool(received.Arguments[0]);
                            ioManager.SetBlink(arg.GetValueOrDefault());
                        }
                        break;
                    case "effect":
                        // Fires only without a single numeric argument or when it is 1. A button
                        // release that sends 0 is therefore ignored.
                        if (receivedFloat.HasValue && receivedFloat != 1)
                            break; // Only respond to 1 for effects

                        var effectCode = GetPart(parts, 2);
                        // The effect code "none" clears the global effect, and other codes are
                        // looked up in lower case.
                        if (effectCode == "none")
                        {
                            await storageManager.SetGlobalEffect(null);
                        }
                        else if (!string.IsNullOrEmpty(effectCode))
                        {
                            var effect = await storageManager.GetEffectByCode(effectCode);
                            if (effect != null)
                            {
                                await storageManager.SetGlobalEffect(effect.EffectId);
                            }
                            else
                            {
                                log.LogWarning("OSC effect '{EffectCode}' not found", effectCode);
                            }
                        }
                        break;
                    case "dimmer": {
                        if(parts.Length < 3)
                            break;
                        var part2 = GetPart(parts, 2);
                        switch (part2)
                        {
                            case "zone":
                                // A zone address needs exactly four segments and a single numeric
                                // argument. An unknown zone code does nothing.
                                if(parts.Length != 4)
                                    break;
                                if(!receivedFloat.HasValue)
                                    break;
                                var zone = storageManager.GetZoneFromCode(GetPart(parts, 3));
                                if(zone != null)
                                    storageManager.SetZoneDimmer(zone.ZoneId, receivedFloat.Value);
                                break;
                            case "master":
                                // The plain master address sets the level directly from the single
                                // numeric argument.
                                if(parts.Length == 3)
                                {
                                    if(!receivedFloat.HasValue)
                                        break;
                                
                                    storageManager.MasterDimmer = receivedFloat.Value;
                                    break;
                                }

                                if(parts.Length != 4)
                                    break;
                                // The fadeto form needs exactly two numeric arguments. The second
                                // is wrapped in Milliseconds as the first parameter, and the first
                                // is passed as the second parameter.
                                if(received.Arguments.Length != 2)
                                    break;
                                var part3 = GetPart(parts, 3);
                                if(part3 == "fadeto")
                                {
                                    var from = GetFloat(received.Arguments[0]);
                                    var to = GetFloat(received.Arguments[1]);
                                    if(from == null || to == null)
                                        break;
                                
                                    await storageManager.FadeMasterDimmer(new Milliseconds(to.Value), from.Value);
                                }
                                
                                break;
                        }
                        break;
                    }
                    case "preset": {
                        if (parts.Length < 3)
                            break;
                        // Unlike most segments, the preset and cue codes are used with their
                        // original case. A numeric argument, if present, is passed as Milliseconds
                        // and otherwise null.
                        var presetCode = parts[2];
                        var preset = await storageManager.GetPresetByCode(presetCode);
                        if (preset == null)
                            break;
                        await storageManager.FadeToPreset(preset.PresetId, receivedFloat.HasValue ? Milliseconds.FromMS(receivedFloat.Value) : null);
                        break;
                    }
                    case "cue": {
                        if (parts.Length < 3)
                            break;
                        var cueCode = parts[2];
                        var cue = await storageManager.GetCueByCode(cueCode);
                        if (cue == null)
                            break;
                        // The value is truncated to an int, so 2.7 is passed as 2.
                        await storageManager.PlayCue(cue.CueId, receivedFloat.HasValue ? (int)receivedFloat : null);
                        break;
                    }
                    case "cuecontrol":
                        if (parts.Length < 3)
                            break;
                        // Only the stop sub-command is handled. Any other segment does nothing.
                        if (GetPart(parts, 2) == "stop")
                            await storageManager.StopFilePlayback();
                        break;
                    case "config":
                        if (parts.Length < 3)
                            break;
                        if (!receivedFloat.HasValue)
                            break;
                        var configPart2 = GetPart(parts, 2);
                        switch (configPart2)
                        {
                            case "fadeduration":
                                // The fade duration is truncated to whole milliseconds.
                                storageManager.DefaultFadeDurationMS = (int)receivedFloat.Value;
                                break;
                        }

                        break;
                    case "fixture":
                        // With three or more segments, red, green or blue in the third segment
                        // sets the shared fixture colour control.
                        if (parts.Length >= 3 && receivedFloat.HasValue)
                        {
                            var part2 = GetPart(parts, 2);
                            switch (part2)
                            {
                                case "red":
                                    storageManager.FixtureControlRed = receivedFloat.Value;
                                    break;
                                case "green":
                                    storageManager.FixtureControlGreen = receivedFloat.Value;
                                    break;
                                case "blue":
                                    storageManager.FixtureControlBlue = receivedFloat.Value;
                                    break;
                            }
                        }
                        // With four or more segments, the third segment is taken as a fixture code
                        // and the fourth selects which channel of that fixture's modifier to set.
                        // A fixture without a modifier is left unchanged.
                        if (parts.Length >= 4 && receivedFloat.HasValue)
                        {
                            var fixtureCode = GetPart(parts, 2);
                            var fixtureInstance = storageManager.GetFixtureInstanceFromCode(fixtureCode);
                            if (fixtureInstance != null)
                            {

                                var fixtureControlData = fixtureManager.GetFixtureControlData(fixtureInstance.FixtureInstanceId);
                                if (fixtureControlData.Modifier != null)
                                {
                                    var modifierPart = GetPart(parts, 3);
                                    switch (modifierPart)
                                    {
                                        case "dimmer":
                                            fixtureControlData.Modifier.Intensity = receivedFloat.Value;
                                            break;
                                        case "red":
                                            fixtureControlData.Modifier.Red = receivedFloat.Value;
                                            break;
                                        case "green":
                                            fixtureControlData.Modifier.Green = receivedFloat.Value;
                                            break;
                                        case "blue":
                                            fixtureControlData.Modifier.Blue = receivedFloat.Value;
                                            break;
                                        case "white":
                                            fixtureControlData.Modifier.White = receivedFloat.Value;
                                            break;
                                    }
                                }
                            }
                        }
                        break;
                }

            }
            catch (Exception e)
            {
                if (e is not OperationCanceledException)
                    log.LogWarning(e, "Error in OSC receiver: {Message}", e.Message);
            }
        }
    }

    /// <summary>
    /// Per-endpoint record of the last time a message was received and of the values waiting to be
    /// sent. Its own lock guards the queue against the broadcaster and the send loop at the same
    /// time.
    /// </summary>
    public class OscClient
    {
        public DateTime LastMessage { get; set; }
        public IPEndPoint EndPoint { get; }
        private readonly object lockObject = new();
        private readonly Dictionary<string, object[]> sendQueue = new();

        public OscClient(IPEndPoint endPoint)
        {
            LastMessage = DateTime.Now;
            EndPoint = endPoint;
        }

        public void Touch()
        {
            LastMessage = DateTime.Now;
        }

        /// <summary>
        /// Measured with local wall-clock time against LastMessage.
        /// </summary>
        public TimeSpan Age => DateTime.Now - LastMessage;

        public void QueueData(string address, object[] data)
        {
            lock (lockObject)
            {
                // Later values for an address overwrite earlier ones that have not been sent yet,
                // so only the newest state goes out.
                sendQueue[address] = data;
            }
        }

        /// <summary>
        /// Takes and clears the queue under the lock, then sends outside it, so broadcasts can keep
        /// queuing while the network awaits run.
        /// </summary>
        public async Task SendData(OscDuplex client)
        {
            var queued = new List<(string, object[])>();
            lock (lockObject)
            {
                foreach(var kvp in sendQueue)
                    queued.Add((kvp.Key, kvp.Value));
                sendQueue.Clear();
            }

            foreach (var data in queued)
            {
                var message = new OscMessage(data.Item1, data.Item2);
                await client.SendAsync(EndPoint, message);
            }
        }

    }

    /// <summary>
    /// Tracks which endpoint currently controls one address and how long ago it last did. A stopped
    /// stopwatch together with a null endpoint means nobody owns the address.
    /// </summary>
    public class OscAddressData
    {
        public IPEndPoint? MasterEndPoint { get; set; }
        public Stopwatch BecameMaster { get; set; } = new();

        /// <summary>
        /// Uses the same expiry rule as the receiver and also clears an ownership that has lapsed.
        /// It is called only under the server's lockObject, which keeps it consistent with the
        /// receiver.
        /// </summary>
        public bool IsMaster(IPEndPoint endPoint)
        {
            if (BecameMaster.IsRunning && BecameMaster.Elapsed > MasterTimeout)
            {
                BecameMaster.Stop();
                MasterEndPoint = null;
            }
            return MasterEndPoint != null && MasterEndPoint.Equals(endPoint);
        }
    }

    /// <summary>
    /// Formats a message as its address, " = " and its arguments joined by commas, for example
    /// "/a/b = 1,0.5". Null arguments give an empty value part, and anything that is not an
    /// OscMessage gives null.
    /// </summary>
    public static string? GetStateText(object data)
    {
        switch (data)
        {
            case OscMessage msg:
            {
                var state = string.Empty;
                if (msg.Arguments != null)
                {
                    state = string.Join(",", msg.Arguments);
                }
                return msg.Address + " = " + state;
            }
            default:
                return null;
        }
    }
}
