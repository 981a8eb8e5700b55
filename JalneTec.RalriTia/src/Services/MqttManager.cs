/*
 * Connects to an MQTT broker, turns incoming messages into calls on trigger instances, and
 * publishes strings. AddTrigger turns an address into one or two exact topics stored in triggers
 * and subscribedTopics. Connect subscribes to the ralritia tree and to every stored topic, so
 * triggers can be added before or after connecting. ApplicationMessageReceived looks up the exact
 * incoming topic and calls each stored trigger's Action with true or false. ClearTriggers
 * unsubscribes and empties the map, and DisposeAsync runs it before disconnecting. Two further
 * methods run external commands against a local Mosquitto broker: one sets a user's password in
 * its password file, the other sends the broker a hang-up signal.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;

namespace JalneTec.RalriTia.Services;

public class MqttManager : IAsyncDisposable, IMqttSender, IMqttManager
{
    private readonly ILogger log;
    /// <summary>
    /// Null until Connect runs; each Connect replaces it with a newly created client.
    /// </summary>
    IMqttClient? mqttClient;
    readonly MqttClientFactory mqttFactory = new();
    /// <summary>
    /// Keyed by topic, case-sensitive as MQTT matches topics; each entry is either a forced argument or start/stop payloads,
    /// never both, as AddTrigger sets them.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentQueue<(TriggerInstance, bool? forcedArgument, string? startPayload, string? stopPayload)>> triggers = new();
    /// <summary>
    /// Every topic added by InternalAddPattern, kept so Connect can subscribe to them again and
    /// ClearTriggers can unsubscribe from them; a topic added twice appears twice.
    /// </summary>
    private readonly ConcurrentBag<string> subscribedTopics = new();

    public MqttManager(ILogger<MqttManager> logger)
    {
        log = logger;
    }

    /// <summary>
    /// Throws FileNotFoundException if either the tool or the password file is missing, and a
    /// general exception carrying the tool's error output if it exits non-zero.
    /// </summary>
    public void UpdateMosquittoPassword(string username, string password)
    {
        // Path to the Mosquitto password file and mosquitto_passwd application
        string passwordFilePath = "/data/_system/mosquitto-password1883";
        string mosquittoPasswordAppPath = "/usr/bin/mosquitto_passwd";

        // Check if mosquitto_passwd exists
        if (!File.Exists(mosquittoPasswordAppPath))
        {
            throw new FileNotFoundException("mosquitto_passwd application not found.");
        }

        // Check if password file exists
        if (!File.Exists(passwordFilePath))
        {
            throw new FileNotFoundException("Password file not found.");
        }

        //Use mosquitto_passwd to get a new file
        log.LogDebug("Updating Mosquitto password for user {Username}", username);

        // The -b flag makes mosquitto_passwd take the password from the command line and write the
        // user's entry into the existing file instead of prompting for it.
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = mosquittoPasswordAppPath,
            ArgumentList = { "-b", passwordFilePath, username, password },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        })!;

        try
        {
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                string errorResponse = process.StandardError.ReadToEnd();
                throw new Exception("Error updating password: " + errorResponse);
            }
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>
    /// Uses the broker's default PID file location; the private overload does the work.
    /// </summary>
    public void SendSIGHUPToMosquitto()
    {
        // Get the default path for the Mosquitto PID
        SendSIGHUPToMosquitto("/run/mosquitto/mosquitto.pid");
    }

    private static void SendSIGHUPToMosquitto(string pidFilePath)
    {
        // Check if the PID file exists
        if (!File.Exists(pidFilePath))
        {
            throw new FileNotFoundException("PID file not found.");
        }

        // Get the PID from the file
        string pidText = File.ReadAllText(pidFilePath).Trim();
        // The text is trimmed first, so a trailing newline in the file does not make the parse
        // fail.
        if (!int.TryParse(pidText, out int pid))
        {
            throw new Exception("Invalid PID.");
        }

        // Runs kill with the HUP signal on that process id; a non-zero exit, such as for a process
        // that no longer exists, raises an exception with kill's error output.
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = "kill",
            Arguments = $"-HUP {pid}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        })!;

        try
        {
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                string error = process.StandardError.ReadToEnd();
                throw new Exception("Error sending SIGHUP signal: " + error);
            }
        }
        finally
        {
            process?.Dispose();
        }
    }

    public async Task Connect(string username, string password, string tcpServer = "localhost", int? port = null)
    {
        mqttClient = mqttFactory.CreateMqttClient();
        var mqttClientOptions = new MqttClientOptionsBuilder()
            .WithTcpServer(tcpServer, port)
            .WithCredentials(username, password)
            .Build();

        await mqttClient.ConnectAsync(mqttClientOptions);

        // The start-up announcement goes to the same ralritia topic tree the client then
        // subscribes to, so it is sent before the handler is attached.
        await mqttClient.PublishStringAsync("ralritia", "Started - " + System.Environment.MachineName);

        mqttClient.ApplicationMessageReceivedAsync += ApplicationMessageReceived;
        await mqttClient.SubscribeAsync("ralritia/#");

        // Subscribes to topics from triggers added before this client existed or while it was not
        // connected, since InternalAddPattern only records them in that case.
        foreach (var topic in subscribedTopics)
            await mqttClient.SubscribeAsync(topic);
    }

    private async Task ApplicationMessageReceived(MqttApplicationMessageReceivedEventArgs e)
    {
        var payloadString = e.ApplicationMessage.ConvertPayloadToString();
        log.LogDebug("Received MQTT message on topic {Topic}: {Payload}", e.ApplicationMessage.Topic, payloadString);

        // Matching is exact on the topic, so MQTT wildcard patterns in a trigger
        // address are not matched against incoming topics here.
        if (triggers.TryGetValue(e.ApplicationMessage.Topic, out var triggerList))
        {
            // Actions are awaited one after another, so a slow action delays later triggers on the
            // same topic.
            foreach (var triggerDefinition in triggerList)
            {
                var (instance, requestedArgument, startPayload, stopPayload) = triggerDefinition;

                // Entries made from a [payload] address carry the bool themselves, so the message
                // body is ignored.
                if (requestedArgument != null)
                {
                    // This is a pattern with an embedded forced payload
                    await instance.Action(instance.Id, requestedArgument.Value);
                    continue;
                }

                // With neither payload configured, the body decides: BoolParser maps it to a bool,
                // and a body it cannot map still fires the action with true.
                if (string.IsNullOrEmpty(startPayload) && string.IsNullOrEmpty(stopPayload))
                {
                    // Bool-Parser for wildcards on/off/true/false
                    bool? parsedArgument = BoolParser.Parse(payloadString);

                    if (parsedArgument != null)
                    {
                        await instance.Action(instance.Id, parsedArgument.Value);
                    }
                    else
                    {
                        // Backwards compatibility catch-all
                        await instance.Action(instance.Id, true);
                    }
                    continue;
                }

                // Configured pattern with start/stop payloads
                if (!string.IsNullOrEmpty(startPayload) && string.Equals(startPayload, payloadString))
                {
                    await instance.Action(instance.Id, true);
                }
                // Start and stop are checked independently with an exact, case-sensitive
                // comparison. A body matching neither is ignored. If both payloads equal the body,
                // the action runs with true and then with false.
                if (!string.IsNullOrEmpty(stopPayload) && string.Equals(stopPayload, payloadString))
                {
                    await instance.Action(instance.Id, false);
                }
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Does nothing if Connect was never called; errors while unsubscribing or disconnecting
        // are logged, not rethrown.
        if (mqttClient != null)
        {
            try
            {
                await ClearTriggers();
                var disconnectOptions = mqttFactory.CreateClientDisconnectOptionsBuilder().Build();
                await mqttClient.DisconnectAsync(disconnectOptions);
                (mqttClient as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Failure during dispose of MQTTManager: {Message}", ex.Message);
            }
        }
    }

    public async Task ClearTriggers()
    {
        // Unsubscribing is skipped when not connected, but the trigger map is still emptied below.
        if (mqttClient?.IsConnected == true)
        {
            try
            {
                foreach (var topic in subscribedTopics)
                    await mqttClient.UnsubscribeAsync(topic);
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Failed to unsubscribe from topics: {Message}", ex.Message);
            }
        }

        triggers.Clear();
    }

    public async Task AddTrigger(string address, string? startPayload, string? stopPayload, TriggerInstance inputTrigger)
    {
        if (string.IsNullOrWhiteSpace(address))
            throw new ArgumentNullException();

        // The placeholder is matched without regard to case. For example, the address
        // home/[payload] with start on and stop off becomes the topic home/on, which always fires
        // true, and home/off, which always fires false. If both payloads are blank, nothing is
        // registered.
        if (address.Contains("[payload]", StringComparison.OrdinalIgnoreCase))
        {
            // Split specific pattern into two unique forced payload patterns
            if (!string.IsNullOrWhiteSpace(startPayload))
            {
                var startPattern = address.Replace("[payload]", startPayload, StringComparison.OrdinalIgnoreCase);
                await InternalAddPattern(startPattern, inputTrigger, true, null, null);
            }

            if (!string.IsNullOrWhiteSpace(stopPayload))
            {
                var stopPattern = address.Replace("[payload]", stopPayload, StringComparison.OrdinalIgnoreCase);
                await InternalAddPattern(stopPattern, inputTrigger, false, null, null);
            }
        }
        else
        {
            // Standard pattern storage with dynamic tracking
            await InternalAddPattern(address, inputTrigger, null, startPayload, stopPayload);
        }
    }

    private async Task InternalAddPattern(string pattern, TriggerInstance inputTrigger, bool? forcedArgument, string? startPayload, string? stopPayload)
    {
        // Several triggers may share one topic; they are queued, and each runs for a matching
        // message.
        var triggerList = triggers.GetOrAdd(pattern, _ => new());

        triggerList.Enqueue((inputTrigger, forcedArgument, startPayload, stopPayload));
        subscribedTopics.Add(pattern);

        // When not connected, the topic is only recorded; Connect subscribes to it later.
        if (mqttClient != null && mqttClient.IsConnected)
            await mqttClient.SubscribeAsync(pattern);
    }

    public Task SendAsync(string topic, string data)
    {
        // Calling before Connect is an error, but a client that has lost its connection drops the
        // message silently.
        if (mqttClient == null)
            throw new InvalidOperationException("MQTT client is not connected.");

        if (!mqttClient.IsConnected)
            return Task.CompletedTask;

        return mqttClient.PublishStringAsync(topic, data);
    }

    public Task Publish(string topic, string payload)
    {
        return SendAsync(topic, payload);
    }
}
