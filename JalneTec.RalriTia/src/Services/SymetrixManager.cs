using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Threading;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace JalneTec.RalriTia.Services;

public class SymetrixManager : IExtCtrlManager, System.IAsyncDisposable
{
    public Settings Settings { get; private set; } = new();
    const int ReceiveBufferSize = 2048;
    const int ProcessBufferSize = 102400;

    private readonly CancellationTokenSource cts = new();
    private readonly ILogger log;
    private readonly IConfigManager configManager;
    private readonly IStorageManager storageManager;
    private readonly ISessionManager? sessionManager;

    private readonly ManualResetEvent dataReceived = new(false);
    private readonly ManualResetEvent sendEvent = new(false);
    private readonly ManualResetEvent receivedResponse = new(false);
    private ConcurrentQueue<string> sendCommands = new();
    private string? symetrixServer;
    private Socket socket;
    private readonly Memory<byte> receiveBufferMem;
    private readonly Memory<byte> processBufferMem;
    private int writePosition;
    private ConnectionStatuses connectionStatus;
    private readonly ISubjectWithValue<double> levelSubject = new SubjectWithValue<double>(0);
    private readonly ISubject<(string controlId, ExtCtrlControlData controlData)> controlDataUpdatedSubject = new System.Reactive.Subjects.Subject<(string controlId, ExtCtrlControlData controlData)>();
    private readonly IDictionary<string, ExtCtrlControlData> currentControlData = new Dictionary<string, ExtCtrlControlData>();
    private readonly Task communicationTask;
    private readonly Stopwatch sinceLastCommand = new();
    private readonly IDictionary<string, Stopwatch> lastSend = new Dictionary<string, Stopwatch>();
    private readonly Timer refreshStatusTimer;
    private readonly HashSet<string> pushEnabled = [];
    private bool inReceiveWait;
    private readonly Dictionary<string, double> lastSendLevel = new();

    public SymetrixManager(ILogger<SymetrixManager> logger, IConfigManager configManager, IStorageManager storageManager, IServiceProvider serviceProvider)
    {
        log = logger;
        this.configManager = configManager;
        this.storageManager = storageManager;
        sessionManager = serviceProvider.GetService<ISessionManager>();

        // Load the plugin settings and store them again
        new JoinableTaskFactory(new JoinableTaskContext()).Run(async () =>
        {
            await this.storageManager.GetAndPopulatePluginSettings<Settings>(PluginName, Settings);
            await this.storageManager.SavePluginSettings(PluginName, Settings);
        });

        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        receiveBufferMem = GC.AllocateArray<byte>(ReceiveBufferSize, true).AsMemory();
        processBufferMem = GC.AllocateArray<byte>(ProcessBufferSize, true).AsMemory();

        communicationTask = Task.Factory.StartNew(CommunicationTask, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

        refreshStatusTimer = new Timer(RefreshTimerCallback, null, 10_000, 10_000);

        // Reload the settings and resubscribe when our plugin settings are updated
        this.storageManager.PluginSettingsUpdated
            .Where(x => x.pluginName == PluginName)
            .Subscribe(v =>
            {
                this.storageManager.PopulatePluginSettings(v.settingsJson, Settings);
                SubscribeControls();
            });
    }

    public string PluginName => "SYMETRIX";
    public IObservableWithValue<double> Level => levelSubject.AsObservableWithValue();
    public IObservable<(string controlId, ExtCtrlControlData data)> ControlDataUpdated => controlDataUpdatedSubject.AsObservable();

    private ConnectionStatuses ConnectionStatus
    {
        get => connectionStatus;
        set
        {
            if (connectionStatus != value)
            {
                connectionStatus = value;

                sessionManager?.PluginConnected.OnNext(connectionStatus == ConnectionStatuses.CommunicationEstablished);
            }
        }
    }

    private async Task CreateDemoData()
    {
        var page = new Page
        {
            Title = "Symetrix Sample page",
            Code = "SAMPLE1",
        };
        Settings.Pages.Add(page);

        var section = new Section { Title = "Power" };
        page.Sections.Add(section);
        section.Controls.Add(new Control { ControlId = "4", ControlType = ControlTypes.Discrete, Name = "ON", Description = "Power On", SelectorValue = ushort.MaxValue, Icon = "poweron40x40.png" });
        section.Controls.Add(new Control { ControlId = "4", ControlType = ControlTypes.Discrete, Name = "OFF", Description = "Power Off", SelectorValue = 0, Confirm = true, Icon = "poweroff40x40.png" });
        section.Controls.Add(new Control { ControlId = "2", ControlType = ControlTypes.ToggleButton, Name = "MUTE", Description = "Mute on/off", Icon = "mute40x40.png" });

        section = new Section { Title = "Input" };
        page.Sections.Add(section);
        section.Controls.Add(new Control { ControlId = "3", SelectorValue = 0, ControlType = ControlTypes.Discrete, Name = "Cable TV", Description = "Cable TV Receiver", Icon = "input40x40.png" });
        section.Controls.Add(new Control { ControlId = "3", SelectorValue = ushort.MaxValue / 3, ControlType = ControlTypes.Discrete, Name = "Apple TV", Description = "Apple TV" });
        section.Controls.Add(new Control { ControlId = "3", SelectorValue = 2 * ushort.MaxValue / 3, ControlType = ControlTypes.Discrete, Name = "BluRay", Description = "BluRay Player" });
        section.Controls.Add(new Control { ControlId = "3", SelectorValue = ushort.MaxValue, ControlType = ControlTypes.Discrete, Name = "Input 4", Description = "Xbox" });

        section = new Section { Title = "Volume" };
        page.Sections.Add(section);
        section.Controls.Add(new Control { ControlId = "1", ControlType = ControlTypes.Level, Name = "Volume" });

        await storageManager.SavePluginSettings(PluginName, Settings);
    }
    private void SubscribeControls()
    {
        lock (pushEnabled)
            pushEnabled.Clear();

        // Get all effects
        SendRawCommand("PUR");
        // Wait max 5 seconds and send a NOP command and wait for this as wel, so all effects have been processed
        receivedResponse.Reset();
        SendRawCommand("NOP");
        receivedResponse.WaitOne(5000);

        // Get value and subscribe for updates
        lock (pushEnabled)
            foreach (var controlId in Settings.GetAllUsedControlIds())
                if (!pushEnabled.Contains(controlId)) // Check if we have pushed control status already
                    sendCommands.Enqueue($"GS2 {controlId}");

        sendEvent.Set();
    }


    void RefreshTimerCallback(object? state)
    {
        // Send a request when we didn't receive any update or sent any command in the last 30 seconds
        if (!sinceLastCommand.IsRunning || sinceLastCommand.ElapsedMilliseconds < 30_000)
            return;

        try
        {
            if (ConnectionStatus == ConnectionStatuses.CommunicationEstablished)
                // Reset all control subscriptions
                SubscribeControls();
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Exception during socket send: {Message}", ex.Message);

            RecreateSocket();
        }
    }

    private async Task CommunicationTask()
    {
        ConnectionStatus = ConnectionStatuses.Disconnected;
        SocketAsyncEventArgs eventArgs = new SocketAsyncEventArgs();
        eventArgs.Completed += Socket_Completed;
        eventArgs.SetBuffer(receiveBufferMem);

        while (true)
        {
            try
            {
                if (cts.IsCancellationRequested)
                    break;

#if DEBUG
                Debugger.NotifyOfCrossThreadDependency();
#endif

                // Check if the config has changed
                if (symetrixServer != configManager.CurrentHostConfig.SymetrixServer)
                {
                    // When the config has changed, close and reopen the connection
                    if (socket.Connected)
                        RecreateSocket();

                    symetrixServer = configManager.CurrentHostConfig.SymetrixServer;
                }

                // Check if our connection is closed
                if (!socket.Connected && !string.IsNullOrEmpty(symetrixServer))
                {
                    // Open connection
                    try
                    {
                        log.LogInformation("Connecting to Symetrix at {SymetrixServer}", symetrixServer);

                        await socket.ConnectAsync(symetrixServer, 48631);
                        // Update the settings
                        ConnectionStatus = ConnectionStatuses.Connected;

                        // Send a "RI" command to request information on the system
                        await socket.SendAsync(Encoding.UTF8.GetBytes("RI\r"));

                        // Disable echoing for a responsive protocol
                        sendCommands.Enqueue("EH 0");
                        // Disable some unneccessary error reporting
                        sendCommands.Enqueue("SQ 1");
                    }
                    catch (Exception ex)
                    {
                        log.LogWarning("Failed to connect to Symetrix server: {Message}", ex.Message);

                        ConnectionStatus = ConnectionStatuses.Disconnected;

                        // Make sure the socket receive wait handle is no longer waiting for a receive event
                        inReceiveWait = false;
                        dataReceived.Reset();

                        // Recreate the socket when the socket was closed
                        if (ex is ObjectDisposedException)
                            RecreateSocket();
                        // Recreate the socket when not CommunicationRefused
                        if (ex is SocketException { SocketErrorCode: not SocketError.ConnectionRefused })
                            RecreateSocket();
                    }
                }

                // Check if we are connected
                if (ConnectionStatus == ConnectionStatuses.Disconnected)
                {
                    cts.Token.WaitHandle.WaitOne(2000);
                    continue;
                }

                try
                {
                    if (!inReceiveWait)
                    {
                        inReceiveWait = true;
                        // Set an async receive
                        if (!socket.ReceiveAsync(eventArgs))
                            // ReceiveAsync completed synchronously so signal the event as the async callback will not be called in that case
                            dataReceived.Set();
                    }

                    // Wait for new data or data to send
                    WaitHandle.WaitAny([cts.Token.WaitHandle, dataReceived, sendEvent]);

                    // Check if we received data
                    if (dataReceived.WaitOne(0))
                    {
                        // Unset control flag
                        inReceiveWait = false;
                        dataReceived.Reset();

                        var dataLength = eventArgs.BytesTransferred;

                        // 0 bytes received means socket close
                        // ConnectionReset or other error means socket problems
                        if (dataLength == 0 || eventArgs.SocketError != SocketError.Success)
                            RecreateSocket();

                        // Did we receive some data?
                        if (dataLength > 0)
                        {
                            // Copy to process buffer
                            if (writePosition + dataLength > processBufferMem.Length)
                            {
                                writePosition = 0;
                                log.LogWarning("Buffer overflow, received: {ReceivedBytes} at pos {WritePos}", dataLength, writePosition);
                            }
                            else
                            {
                                receiveBufferMem.Slice(0, dataLength).CopyTo(processBufferMem.Slice(writePosition));

                                writePosition += dataLength;

                                while (writePosition > 0)
                                {
                                    // Position of eol in buffer
                                    var eol = processBufferMem.Slice(0, writePosition).Span.IndexOfAny((byte)'\n', (byte)'\r');
                                    if (eol == -1)
                                        // Eol not found, so no valid response found
                                        break;

                                    var eom = eol;

                                    // Also pass over multiple eol characters
                                    eol++;
                                    while (eol < processBufferMem.Length && eol < writePosition && processBufferMem.Span[eol] is (byte)'\n' or (byte)'\r')
                                        eol++;

                                    // Process response
                                    if (eom > 0)
                                        ProcessResponse(processBufferMem.Slice(0, eom).Span);

                                    // Are there bytes left after eol?
                                    if (writePosition > eol)
                                    {
                                        processBufferMem.Slice(eol, writePosition - eol).CopyTo(processBufferMem);
                                    }
                                    writePosition -= eol;
                                    // Check if we don't go below 0
                                    if (writePosition < 0)
                                    {
                                        log.LogError("Write Pos is less than 0, not allowed! {WritePos}", writePosition);
                                        writePosition = 0;
                                    }
                                }
                            }
                        }
                    }

                    // Do we need to send data and are actually connected
                    if (ConnectionStatus == ConnectionStatuses.CommunicationEstablished && sendCommands.Any())
                    {
                        sendEvent.Reset();

                        // Now get the next command and try to process it
                        sendCommands.TryDequeue(out var command);

                        await SendRequest(command!);
                        // CSQ gets no reply to wake us, so go on with the queue
                        if (sendCommands.Any())
                            sendEvent.Set();
                    }
                }
                catch (Exception ex)
                {
                    log.LogWarning(ex, "Exception during socket receive: {Message}", ex.Message);

                    ConnectionStatus = ConnectionStatuses.Disconnected;

                    // Make sure the socket receive wait handle is no longer waiting for a receive event
                    inReceiveWait = false;
                    dataReceived.Reset();

                    RecreateSocket();
                }
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Exception in CommunicationTask: {Message}", ex.Message);

                ConnectionStatus = ConnectionStatuses.Disconnected;
            }
        }
    }

    private void Close()
    {
        try
        {
            socket.Close();
        }
        catch { }
    }

    private void RecreateSocket()
    {
        ConnectionStatus = ConnectionStatuses.Disconnected;

        Close();

        try
        {
            socket.Dispose();
        }
        catch { }
        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

        // Make sure the socket-receive-wait-handle is no longer waiting for a receive event
        inReceiveWait = false;
        dataReceived.Reset();
    }

    private void Socket_Completed(object? sender, SocketAsyncEventArgs e)
    {
        dataReceived.Set();
    }

    /// <summary>
    /// Process responses from the Symetrix
    /// </summary>
    /// <param name="input"></param>
    void ProcessResponse(Span<byte> input)
    {
        var data = Encoding.UTF8.GetString(input);
        if (data is "NAK")
        {
            // Got an error from Symetrix, probably a unknown command
            receivedResponse.Set();

            log.LogWarning("Error from Symetrix: {SymetrixError}", data);
        }
        else
        {
            log.LogTrace("Receiving response: {Response}", data);
            if (data is "ACK")
                // Acknowledge on PUR, next response is the NOP response
                receivedResponse.Set();
            else if (data.StartsWith('#'))
            {
                // String of data starts with a "#" which means a GET response
                var split = data[1..].Split('=');
                if (split.Length == 2 && int.TryParse(split[0], out var id) && int.TryParse(split[1], out var value))
                    if (id > 0)
                    {
                        UpdateValue(id.ToString(), value);
                        lock (pushEnabled)
                            pushEnabled.Add(id.ToString());
                    }
            }
            else
            {
                // A single response value is expected for these commands
                // Split here on a space
                var split = data.Split(' ');
                if (split.Length == 2 && int.TryParse(split[0], out var id) && int.TryParse(split[1], out var value))
                    if (id > 0)
                        UpdateValue(id.ToString(), value);
            }
        }

        // First update after connecting, so subscribe now
        if (ConnectionStatus == ConnectionStatuses.Connected)
        {
            ConnectionStatus = ConnectionStatuses.CommunicationEstablished;

            // Do this on the thread pool, as it takes some time to collect all PUR responses
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    SubscribeControls();
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Exception during SubscribeControls: {Message}", ex.Message);
                }
            });
        }

        if (sendCommands.Any())
            sendEvent.Set();
    }

    private void UpdateValue(string controlId, int value)
    {
        var controlData = new ExtCtrlControlData
        {
            StringValue = value.ToString(),
            Value = value,
            Position = (double)value / ushort.MaxValue,
        };

        currentControlData[controlId] = controlData;

        if (!lastSend.TryGetValue(controlId, out var sendStopwatch) || sendStopwatch.ElapsedMilliseconds > 300)
            controlDataUpdatedSubject.OnNext((controlId, controlData));
        else
            log.LogTrace("We sent a command for control {ControlId} {Elapsed:N0} ms ago, ignoring this update", controlId, sendStopwatch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Send a message
    /// </summary>
    /// <param name="command"></param>
    /// <returns></returns>
    private async Task SendRequest(string command)
    {
        log.LogTrace("Sending request: {RequestCommand}", command);

        await socket.SendAsync(Encoding.UTF8.GetBytes($"{command}\r"));

        sinceLastCommand.Restart();
    }

    public string? DefaultIcon => "symetrix40x40.png";
    public string? FalseValue => "0";
    public string? TrueValue => ushort.MaxValue.ToString();


    private void SendCommand(string command, string controlId, string value)
        => SendRawCommand($"{command} {controlId} {value}");
    private void SendRawCommand(string command)
    {
        if (ConnectionStatus == ConnectionStatuses.Disconnected)
            return;

        sendCommands.Enqueue(command);
        
        if (ConnectionStatus == ConnectionStatuses.CommunicationEstablished)
            sendEvent.Set();
    }

    public ExtCtrlControlData? GetControlData(string controlId)
    {
        if (currentControlData.TryGetValue(controlId, out var controlData))
            return controlData;

        return null;
    }

    public enum ConnectionStatuses
    {
        Unknown,
        Disconnected,
        Connected,
        CommunicationEstablished
    }

    public async ValueTask DisposeAsync()
    {
        await cts.CancelAsync();
        refreshStatusTimer.Dispose();
        await communicationTask.WaitAsync(CancellationToken.None);
        communicationTask.Dispose();
        Close();
        socket.Dispose();
    }

    public void SetLevel(string controlId, double level)
    {
        if (!lastSendLevel.TryGetValue(controlId, out var lastLevel) || level != lastLevel)
        {
            log.LogTrace("Setting level {ControlId} to {NewLevel:F3}", controlId, level);

            SendCommand("CSQ", controlId, $"{level * ushort.MaxValue:F0}");
            if (!lastSend.TryGetValue(controlId, out var sendStopwatch))
            {
                sendStopwatch = new Stopwatch();
                lastSend[controlId] = sendStopwatch;
            }

            sendStopwatch.Restart();

            lastSendLevel[controlId] = level;
        }
    }

    public void SetValue(string controlId, string value)
    {
        log.LogTrace("Setting control {ControlId} to {Value}", controlId, value);

        SendCommand("CSQ", controlId, value);

        // Check if we have pushed control status already
        lock (pushEnabled)
            if (!pushEnabled.Contains(controlId))
                SendRawCommand($"GS2 {controlId}");
    }
}
