/*
 * Keeps a persistent TCP link to a Q-SYS core, whose address is read from the host configuration.
 * The link mirrors the values of the controls named in the plugin settings and sets values on
 * request. A background loop connects, resubscribes the change group, reads reply lines and, on
 * any failure or address change, waits 2 s and reconnects. Each cv reply updates the control cache
 * and is published to subscribers. Every write goes through Send, which does nothing while there
 * is no connection, so commands issued while disconnected are lost rather than queued.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Text.RegularExpressions;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl;
using JalneTec.RalriTia.Interfaces;
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Threading;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// A Q-SYS core's named controls over its External Control Protocol (TCP 1702): the core polls a change group
/// of the used controls and reports their values (cv), csv and csp set them
/// </summary>
public class QSysManager : IExtCtrlManager, System.IAsyncDisposable
{
    const int Port = 1702;
    /// <summary>
    /// Splits a reply line into tokens. A token is either a double-quoted string, which may contain
    /// backslash escapes, or a run of characters up to the next space.
    /// </summary>
    static readonly Regex Token = new("\"((?:[^\"\\\\]|\\\\.)*)\"|(\\S+)");

    private readonly ILogger log;
    private readonly IConfigManager configManager;
    private readonly CancellationTokenSource cts = new();
    private readonly ISubjectWithValue<double> levelSubject = new SubjectWithValue<double>(0);
    private readonly Subject<(string controlId, ExtCtrlControlData data)> controlDataUpdatedSubject = new();
    /// <summary>
    /// Holds the last reported value of each control by name. It is written by the reader loop and
    /// read by any caller, hence the concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, ExtCtrlControlData> currentControlData = new();
    private readonly Lock sendLock = new();
    private readonly Task communicationTask;
    private TcpClient? client;
    private string? server;

    public QSysManager(ILogger<QSysManager> logger, IConfigManager configManager, IStorageManager storageManager)
    {
        log = logger;
        this.configManager = configManager;

        // The settings are loaded synchronously before the loop starts, so the first subscription
        // already sees the used controls.
        new JoinableTaskFactory(new JoinableTaskContext()).Run(() => storageManager.GetAndPopulatePluginSettings(PluginName, Settings));

        communicationTask = Task.Run(CommunicationTask);

        // Reload the settings and resubscribe when our plugin settings are updated
        storageManager.PluginSettingsUpdated
            .Where(x => x.pluginName == PluginName)
            .Subscribe(v =>
            {
                storageManager.PopulatePluginSettings(v.settingsJson, Settings);
                // A changed control list is sent to the core at once. While disconnected, Send
                // drops the command and the next connection resubscribes anyway.
                SubscribeControls();
            });
    }

    public Settings Settings { get; } = new();
    public string PluginName => "QSYS";
    public IObservableWithValue<double> Level => levelSubject.AsObservableWithValue();
    public IObservable<(string controlId, ExtCtrlControlData data)> ControlDataUpdated => controlDataUpdatedSubject.AsObservable();
    public string? DefaultIcon => "qsys40x40.png";
    public string? TrueValue => "1";
    public string? FalseValue => "0";

    public ExtCtrlControlData? GetControlData(string controlId) => currentControlData.GetValueOrDefault(controlId);

    public void SetValue(string controlId, string value) => Send($"csv {Quote(controlId)} {value}");

    /// <summary>
    /// The level is written with the invariant culture and at most four decimals, so 0.123456 is
    /// sent as 0.1235.
    /// </summary>
    public void SetLevel(string controlId, double level) => Send(FormattableString.Invariant($"csp {Quote(controlId)} {level:0.####}"));

    private async Task CommunicationTask()
    {
        while (!cts.IsCancellationRequested)
        {
            // The address is read again on every attempt, so a change in the configuration takes
            // effect on the next connect.
            server = configManager.CurrentHostConfig.QSysDspServer;
            if (string.IsNullOrEmpty(server))
            {
                // The continuation swallows the cancellation, so disposing ends the wait without
                // an exception and the loop condition then exits.
                await Task.Delay(2000, cts.Token).ContinueWith(_ => { });
                continue;
            }

            try
            {
                log.LogInformation("Connecting to Q-SYS at {QSysServer}", server);
                using var tcpClient = new TcpClient();
                await tcpClient.ConnectAsync(server, Port, cts.Token);
                // The client is published before the timer and the subscription start, because
                // Send writes only to this field.
                client = tcpClient;
                // The core drops a connection that sends nothing for 60 s; a changed address reconnects
                using var keepAlive = new Timer(_ =>
                {
                    // Closing the socket ends the read below, which makes the loop reconnect to
                    // the new address.
                    if (server != configManager.CurrentHostConfig.QSysDspServer)
                        tcpClient.Close();
                    else
                        Send("sg");
                }, null, 10_000, 10_000);

                // The change group is rebuilt on every connect, since a new connection starts
                // without the previous subscriptions.
                SubscribeControls();

                using var reader = new StreamReader(tcpClient.GetStream(), Encoding.UTF8);
                // A null line means the core closed the connection, which also leads to a
                // reconnect.
                while (await reader.ReadLineAsync(cts.Token) is { } line)
                    ProcessResponse(line);
            }
            catch (Exception ex) when (!cts.IsCancellationRequested)
            {
                log.LogWarning("Q-SYS connection to {QSysServer} failed: {Message}", server, ex.Message);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Clearing the client makes Send drop commands until the next connection is up.
                client = null;
            }

            await Task.Delay(2000, cts.Token).ContinueWith(_ => { });
        }
    }

    /// <summary>
    /// (Re)creates change group 1 with every used control, polled by the core
    /// </summary>
    private void SubscribeControls()
    {
        // The group is deleted and created fresh before the controls are added, so controls that
        // are no longer used drop out of it.
        var commands = new StringBuilder("cgd 1\ncgc 1\n");
        foreach (var controlId in Settings.GetAllUsedControlIds())
            commands.Append($"cga 1 {Quote(controlId)}\n");
        commands.Append("cgsna 1 200");
        // All commands go in one write, with newlines between them and a final newline added by
        // Send.
        Send(commands.ToString());
    }

    /// <summary>
    /// A control value: cv "name" "string" value position
    /// </summary>
    internal void ProcessResponse(string line)
    {
        // Quoted tokens are unescaped, which reverses Quote; for example, "a\"b" becomes a"b.
        var tokens = Token.Matches(line).Select(m => m.Groups[1].Success ? Regex.Unescape(m.Groups[1].Value) : m.Groups[2].Value).ToArray();
        // For example, cv "Gain" "-6.0dB" -6 0.75 gives the control Gain, the string -6.0dB, the
        // value -6 and the position 0.75. A line with any other shape, or with numbers that don't
        // parse, is not treated as a value.
        if (tokens is ["cv", var controlId, var stringValue, var value, var position]
            && double.TryParse(value, CultureInfo.InvariantCulture, out var number)
            && double.TryParse(position, CultureInfo.InvariantCulture, out var pos))
        {
            // The value is rounded to an int using the default rounding of Math.Round, so 2.5
            // becomes 2 and 3.5 becomes 4.
            var controlData = new ExtCtrlControlData { StringValue = stringValue, Value = (int)Math.Round(number), Position = pos };
            currentControlData[controlId] = controlData;
            controlDataUpdatedSubject.OnNext((controlId, controlData));
        }
        else if (line is not ("cgpna" or "") && !line.StartsWith("sr "))
            log.LogWarning("Q-SYS: {Response}", line);
    }

    private void Send(string command)
    {
        try
        {
            // The lock keeps commands from the timer thread and from callers from interleaving on
            // the stream. Exceptions are logged and never reach the caller.
            lock (sendLock)
                client?.GetStream().Write(Encoding.UTF8.GetBytes(command + "\n"));
        }
        catch (Exception ex)
        {
            log.LogWarning("Q-SYS send failed: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Backslashes are escaped first, so the backslashes added for quote characters are not doubled
    /// again.
    /// </summary>
    private static string Quote(string controlId) => $"\"{controlId.Replace("\\", "\\\\").Replace("\"", "\\\"")}\"";

    public async ValueTask DisposeAsync()
    {
        await cts.CancelAsync();
        // Closing the client breaks a read that is still pending, so the awaited loop can finish.
        client?.Close();
        await communicationTask;
    }
}
