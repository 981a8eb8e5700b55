/*
 * Keeps live server state flowing to web clients over a SignalR hub and to a remote server when
 * this host is a remote client. The constructor stores its dependencies and subscribes to
 * CurrentServerState events and the transport's server-state stream. It then starts five
 * background loops that share one CancellationTokenSource; each loop sleeps on a wait handle or a
 * timed wait between passes. State and fixture-modifier changes wake their senders through
 * ManualResetEvents, while recorder, output-monitor and fixture-control status are sampled on a
 * timer. When an external display exists, a separate task redraws it about five times a second
 * while UpdateExternalDisplay is true. Background jobs run caller-supplied work with the shared
 * token and report the outcome to a single SignalR connection.
 */
using System.Drawing;
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using Meadow.Foundation.Graphics;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;
using System.Security.Cryptography;
using System.Text;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using Humanizer;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using System.Diagnostics;
using JalneTec.RalriTia.Common;
using Newtonsoft.Json;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessLogic;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.WebModel;

namespace JalneTec.RalriTia.Services
{
    public partial class StorageManager : IStorageManager, IAsyncDisposable
    {
        /// <summary>
        /// Public constant of 1000, exposed on the class as the universe limit.
        /// </summary>
        public const int MaxUniverseCount = 1000;
        #region Fields
        /// <summary>
        /// With PreserveReferencesHandling.Objects, Json.NET writes an $id for each object and a
        /// $ref for each repeat, so shared objects are written once and cyclic graphs do not
        /// recurse forever.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings = new() { PreserveReferencesHandling = PreserveReferencesHandling.Objects };

        /// <summary>
        /// Guards backgroundJobs and modifiedFixtures, which are touched by callers and by the
        /// background loops on different threads.
        /// </summary>
        private readonly object lockObject;
        /// <summary>
        /// Created with an initial and maximum count of one, so at most one holder can be inside at
        /// a time.
        /// </summary>
        private readonly Semaphore lockSemaphore;
        private readonly ILogger log;
        private readonly ILoggerFactory loggerFactory;
        private readonly IConfigManager configManager;
        private readonly PortOperationManager portOperationManager;
        private readonly IScheduler scheduler;
        private readonly ISubjectWithValue<string> scheduleInfoSubject;
        private readonly ISubject<bool> customMenuUpdatedSubject;
        private readonly ScheduleManager scheduleManager;
        private readonly IOutputManager outputManager;
        private readonly IEnumerable<IPeripheralDeviceScanner> peripheralDeviceScanners;
        private readonly IFixtureManager fixtureManager;
        private readonly IAudioManager audioManager;
        private readonly IMessageServer messageServer;
        private readonly IExtConnManager extConnManager;
        private readonly IIoManager ioManager;
        private readonly ISubject<FixtureInstance> fixtureInstanceUpdated;
        private readonly ISubject<(string pluginName, string settingsJson, object newValue)> pluginSettingsUpdated;
        /// <summary>
        /// Holds the most recent input trigger report; it starts at default, so Data and Timestamp
        /// are null until ReportInputTriggerDebugData first runs.
        /// </summary>
        private readonly ISubjectWithValue<(TriggerTypes Type, object Data, DateTime? Timestamp)> subjectInputTriggerDebugData;

        private bool schedulesStarted;

        private readonly IDictionary<string, Zone> zoneCache;
        private readonly IDictionary<string, FixtureInstance> fixtureInstanceCache;

        // Connection operations implementations
        private readonly IServerOperations serverOperations;
        private readonly ILocalOperations localOperations;
        private readonly IRemoteClientTransport connectionTransport;

        // The real-world hardware that is connected
        private readonly CurrentServerState currentServerState = new ();
        /// <summary>
        /// Starts with its own empty CurrentServerState, but StateSenderCallback later emits the
        /// currentServerState instance itself, so subscribers get the same mutable object on every
        /// change.
        /// </summary>
        private readonly ISubjectWithValue<CurrentServerState> currentStateChangedSubject = new SubjectWithValue<CurrentServerState>(new CurrentServerState());
        /// <summary>
        /// Manual reset, so the event stays set until StateSenderCallback resets it; several
        /// changes made before the loop wakes collapse into a single send.
        /// </summary>
        private readonly ManualResetEvent stateChanged = new (false);
        private readonly ManualResetEvent modifierChanged = new (false);
        /// <summary>
        /// Auto reset: one waiter is released per Set and the event then clears itself.
        /// </summary>
        private readonly AutoResetEvent playerStatusForcedUpdate = new(false);
        private readonly Task stateSender;
        private readonly Task modifierSender;
        private readonly Task playerStatusSender;
        private readonly Task recorderStatusSender;
        private readonly Task fixtureControlStatusSender;
        /// <summary>
        /// When true, FixtureControlStatusSenderCallback broadcasts even if the fingerprint has not
        /// changed.
        /// </summary>
        private bool forceWebClientUpdate;
        /// <summary>
        /// Starts null, and ComputeFixtureControlHash never returns null (it always ends with
        /// "AMB:"), so the first fixture control status is always broadcast.
        /// </summary>
        private string lastFixtureControlHash;
        private Task externalDisplayUpdater;
        /// <summary>
        /// One token for every loop and every background job; cancelling it ends all of them.
        /// </summary>
        private readonly CancellationTokenSource cts;
        /// <summary>
        /// Keyed by the id passed to serverOperations.UpdateFixtureControl; read only through a
        /// copy taken under lockObject.
        /// </summary>
        private readonly Dictionary<int, FixtureModifier> modifiedFixtures = new();
        private readonly IHubContext<ConnectionHub> hubContext;
        private readonly HttpClient httpClient;
        /// <summary>
        /// Null until GenerateNewVncPassword runs.
        /// </summary>
        private string generatedVncPassword;

        private readonly WebStatusModel webStatusModel;

        private Color lastFrontPanelLedColor = Color.Black;
        readonly List<BackgroundJob> backgroundJobs = [];
        private readonly IBackupManager backupManager;

        // Recording
        private readonly IRecordManager recordManager;

        // Metronome
        private readonly IMetronomeManager metronomeManager;

        // Dependency injection
        private readonly IServiceProvider serviceProvider;

        // Web recorders
        private WebRecorderInfo webRecorder = null;

        // Web output monitors
        private WebOutputMonitorInfo webOutputMonitor = null;

        /// <summary>
        /// Stays null when ioManager has no external display; DisplayLogoExternalDisplay checks for
        /// that.
        /// </summary>
        Meadow.Foundation.Graphics.MicroGraphics externalGraphics = null;
        /// <summary>
        /// Counts drawn frames so only the first ten redraws log their timing.
        /// </summary>
        private int externalDisplayReportCounter;
        #endregion

        // Database caching
        private readonly DatabaseCache databaseCache;

        private StreamPortTypes recordInputType;
        private readonly Dictionary<int, int> controlSurfaceActiveBanks = new();

        /// <summary>
        /// Order matters: all fields and subjects must exist before the event handlers are attached
        /// and the loops start, because the loops read them at once.
        /// </summary>
        public StorageManager(ILoggerFactory loggerFactory, IConfigManager configManager, PortOperationManager portOperationManager, IScheduler scheduler,
            IOutputManager outputManager, IIoManager ioManager, IRecordManager recordManager, IAudioManager audioManager, IExtConnManager extConnManager,
            IMetronomeManager metronomeManager, IFixtureManager fixtureManager, IServerOperations serverOperations, ILocalOperations localOperations,
            IMessageServer messageServer, IBackupManager backupManager, IRemoteClientTransport connectionTransport,
            IEnumerable<IPeripheralDeviceScanner> peripheralDeviceScanners, IHubContext<ConnectionHub> hubContext, IServiceProvider serviceProvider)
        {
            this.loggerFactory = loggerFactory;
            log = loggerFactory.CreateLogger<StorageManager>();
            this.configManager = configManager;
            this.portOperationManager = portOperationManager;
            this.scheduler = scheduler;
            this.outputManager = outputManager;
            this.ioManager = ioManager;
            this.recordManager = recordManager;
            this.audioManager = audioManager;
            this.extConnManager = extConnManager;
            this.metronomeManager = metronomeManager;
            this.fixtureManager = fixtureManager;
            this.serverOperations = serverOperations;
            this.localOperations = localOperations;
            this.messageServer = messageServer;
            this.backupManager = backupManager;
            this.connectionTransport = connectionTransport;
            this.peripheralDeviceScanners = peripheralDeviceScanners;
            this.hubContext = hubContext;
            this.serviceProvider = serviceProvider;

            // lockObject and the collections are created here instead of at declaration, but still
            // before any loop can touch them.
            lockObject = new object();
            lockSemaphore = new Semaphore(1, 1);
            cts = new CancellationTokenSource();
            zoneCache = new Dictionary<string, Zone>();
            fixtureInstanceCache = new Dictionary<string, FixtureInstance>();
            databaseCache = new DatabaseCache();
            webStatusModel = new WebStatusModel();
            scheduleInfoSubject = new SubjectWithValue<string>(string.Empty);
            customMenuUpdatedSubject = new Subject<bool>();
            pluginSettingsUpdated = new Subject<(string, string, object)>();
            subjectInputTriggerDebugData = new SubjectWithValue<(TriggerTypes, object, DateTime?)>(default);
            fixtureInstanceUpdated = new Subject<FixtureInstance>();
            // ScheduleManager is handed RunSchedule as the callback it invokes for schedules.
            scheduleManager = new ScheduleManager(loggerFactory, RunSchedule);

            // Each CurrentServerState change raises an event handled here, so the state sender can
            // be woken.
            currentServerState.StateChanged += OnStateChanged;
            currentServerState.MasterDimmerChanged += OnMasterDimmerChanged;
            currentServerState.MasterVolumeChanged += OnMasterVolumeChanged;
            currentServerState.MasterMuteChanged += OnMasterMuteChanged;
            // State updates pushed by the remote transport are fed into OnMasterStateReceived.
            connectionTransport.ServerStateUpdated.Subscribe(OnMasterStateReceived);

            // The loops block on wait handles, so each gets its own thread rather than holding a pool thread
            stateSender = Task.Factory.StartNew(StateSenderCallback, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
            // StartNew with an async delegate returns a Task<Task>; Unwrap yields a task that
            // completes only when the loop itself ends.
            modifierSender = Task.Factory.StartNew(ModifierSenderCallback, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
            playerStatusSender = Task.Factory.StartNew(PlayerStatusSenderCallback, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
            recorderStatusSender = Task.Factory.StartNew(RecorderStatusSenderCallback, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
            fixtureControlStatusSender = Task.Factory.StartNew(FixtureControlStatusSenderCallback, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

            // The external display path is set up only when ioManager exposes a display.
            if (ioManager.ExternalDisplay != null)
            {
                externalGraphics = new MicroGraphics(ioManager.ExternalDisplay);
                // The logo is drawn first and stays on screen, because the updater draws nothing
                // until UpdateExternalDisplay is set.
                DisplayLogoExternalDisplay();
                // Runs alongside the five sender loops and stops on the same token.
                externalDisplayUpdater = Task.Run(ExternalDisplayUpdater);
            }
        }

        /// <summary>
        /// Defaults to false, so ExternalDisplayUpdater only sleeps and the logo remains visible
        /// until something turns this on.
        /// </summary>
        public bool UpdateExternalDisplay { get; set; } = false;

        /// <summary>
        /// GetInt32 excludes its upper bound, so the value lies from 10000000 to 99999998 and
        /// always has eight digits.
        /// </summary>
        public string GenerateNewVncPassword()
        {
            // Generate a random 8-digit password as string
            generatedVncPassword = RandomNumberGenerator.GetInt32(10000000, 99999999).ToString();

            // Pushes the effective password, which is the fixed one when it is configured, not the
            // number just generated.
            SetVncPassword();
            
            // Returns VncPassword rather than the generated value, so with a fixed password set
            // the caller receives the fixed password.
            return VncPassword;
        }

        /// <summary>
        /// Passes null to ioManager when no password was generated and no fixed password is
        /// configured.
        /// </summary>
        public void SetVncPassword()
        {
            ioManager.SetVncPassword(VncPassword);
        }

        public void SetNtpServer()
        {
            // The configured custom NTP server is passed on as it stands, with no check here.
            ioManager.UpdateNtpSource(configManager.CurrentHostConfig.CustomNtpServer);
        }
        
        public void ReportInputTriggerDebugData(TriggerTypes type, object data)
        {
            // Timestamped in UTC at the moment of the report; the subject keeps this as its
            // current value for late subscribers.
            subjectInputTriggerDebugData.OnNext((type, data, DateTime.UtcNow));
        }

        /// <summary>
        /// Read-only view of the subject, so consumers can see the latest report but cannot publish
        /// one.
        /// </summary>
        public IObservableWithValue<(TriggerTypes Type, object Data, DateTime? Timestamp)> InputTriggerDebugData => subjectInputTriggerDebugData.AsObservableWithValue();

        /// <summary>
        /// A non-empty FixedVncPassword in the host configuration wins; otherwise the last
        /// generated password, or null.
        /// </summary>
        public string VncPassword
        {
            get
            {
                // A fixed password from the host configuration takes precedence
                if (!string.IsNullOrEmpty(configManager.CurrentHostConfig.FixedVncPassword))
                    return configManager.CurrentHostConfig.FixedVncPassword;

                return generatedVncPassword;
            }
        }

        /// <summary>
        /// The cache holds a nullable flag; while it is unknown (null) this reports false.
        /// </summary>
        public bool HasCustomMenus => databaseCache.HasCustomMenus.GetValueOrDefault();

        #region Background task implementations

        /// <summary>
        /// Event-driven loop: it sleeps until stateChanged or cancellation, sends one snapshot, and
        /// then pauses 100 ms, so at most about ten updates a second go out.
        /// </summary>
        private async Task StateSenderCallback()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // Wait for stateChanged event or cancellation
                    WaitHandle.WaitAny([stateChanged, cts.Token.WaitHandle]);
                    // WaitAny also returns on cancellation, so this check stops the loop without
                    // sending a final update.
                    if (cts.IsCancellationRequested)
                        break;
                    // Reset happens before the state is read, so a change that lands during the
                    // sends sets the event again and causes one more pass instead of being lost.
                    stateChanged.Reset();

                    // Report change to UI (the main app itself)
                    currentStateChangedSubject.OnNext(currentServerState);

                    // Remote client?
                    if (configManager.CurrentHostConfig.IsRemote)
                    {
                        // Only a remote host pushes to the server, and only when the state's
                        // SendToServer flag is raised.
                        if (currentServerState.SendToServer)
                            await connectionTransport.PushClientState(currentServerState);
                    }
                    // Broadcast to all clients - current state
                    await hubContext.Clients.All.SendAsync("CurrentServerState", currentServerState);
                    // The flag is cleared only after both sends succeed; if one throws, the flag
                    // stays set for the next pass.
                    currentServerState.ResetSendFlag();

                    // A bit of throttling so we don't send too many updates
                    cts.Token.WaitHandle.WaitOne(100);
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop keeps running; since the event was already
                    // reset, it waits for the next change.
                    log.LogError(ex, "Error in StateSenderCallback: {Message}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns the job id at once; the id is a new GUID in "n" format (32 hex digits, no
        /// dashes), and the client watches BackgroundJobStatus messages carrying that id.
        /// </summary>
        public string ExecuteBackgroundJob(JobTypes jobType, string signalConnectionId, Func<CancellationToken, Task> task, string completedResult = null)
        {
            // Create background job
            var job = new BackgroundJob()
            {
                JobId = Guid.NewGuid().ToString("n"),
                Type = jobType,
                SignalConnectionId = signalConnectionId
            };
            // The work receives the shared token, so cancelling cts cancels running jobs; a
            // cancellation exception is caught below and reported as "Error".
            job.Task = Task.Factory.StartNew<Task>(async () =>
            {
                try
                {
                    await task(cts.Token);
                }
                catch (Exception ex)
                {
                    // Error on background job
                    log.LogError(ex, "Error executing background job {JobType}", jobType);
                    // On failure only "Error" and the exception message are sent, and
                    // completedResult is never sent.
                    await hubContext.Clients.Client(job.SignalConnectionId).SendAsync("BackgroundJobStatus", job.JobId, "Error", ex.Message);
                    return;
                }

                // Send result to UI
                await hubContext.Clients.Client(job.SignalConnectionId).SendAsync("BackgroundJobStatus", job.JobId, "ResultAvailable", completedResult);
                
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

            // Add to list of jobs
            lock (lockObject)
            {
                // The job is listed after its task has started, so it may already have finished
                // when it appears in backgroundJobs.
                backgroundJobs.Add(job);
            }
            
            return job.JobId;
        }

        /// <summary>
        /// Polling loop with a 200 ms pause per pass: first the web recorder status, then the
        /// output monitor status, each sent only to its own connection.
        /// </summary>
        private async Task RecorderStatusSenderCallback()
        {
            // Local recording monitoring
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // The field is read once, so the whole pass works on one instance even if the
                    // field is replaced while the pass runs.
                    var webRecorderInfo = webRecorder;
                    if (webRecorderInfo != null && !string.IsNullOrEmpty(webRecorderInfo.ConnectionId))
                    {
                        // The clock is read once so the timestamp and duration text below agree.
                        var recorderClock = recordManager.RecorderClock;

                        if (recordManager.CurrentState.Value == RecordStates.Recording)
                        {
                            // If we have a publish trigger (listening) and do not have a value - default to the lowest if recording
                            if (webRecorderInfo.MonitorUniverseId == null)
                            {
                                // Chooses the lowest active universe: keys {7, 1, 3} give 1; with
                                // no keys DefaultIfEmpty yields a single null, so Min stays null
                                // and the choice is retried next pass.
                                webRecorderInfo.MonitorUniverseId = recordManager.ActiveUniverseData.Keys.Cast<int?>().DefaultIfEmpty().Min();
                            }
                            else if (webRecorderInfo.MonitorUniverseId != -1 && !recordManager.ActiveUniverseData.ContainsKey(webRecorderInfo.MonitorUniverseId.Value))
                            {
                                // No longer have this universe - reset to default
                                webRecorderInfo.MonitorUniverseId = null;
                            }
                        }

                        // Clock text appears only in the Stopped state: a 62.345 s clock gives
                        // "Duration: 0:01:02.345", a missing clock gives "Waiting for data", and
                        // every other state gives an empty string.
                        var recorderStatus = new RecorderStatusModel
                        {
                            State = recordManager.CurrentState.Value.ToString().ToUpper(),
                            TimestampMS = recorderClock?.InternalValue,
                            RecorderClockText = recordManager.CurrentState.Value == RecordStates.Stopped
                                ? recorderClock.HasValue
                                    ? $"Duration: {recorderClock.Value.TimeSpan:h\\:mm\\:ss\\.fff}"
                                    : "Waiting for data"
                                : string.Empty,
                            SequenceErrors = recordManager.SequenceErrors,
                            SamplesReceived = recordManager.SamplesReceived,
                            UniverseCount = recordManager.UniverseCount,
                            MonitorUniverseId = webRecorderInfo.MonitorUniverseId,
                            MonitorTitle = RecorderMonitorTitle,
                        };

                        // Populate universe data?
                        if (recordManager.CurrentState.Value == RecordStates.Recording)
                            recorderStatus.PopulateUniverseData(recordManager.ActiveUniverseData);

                        // Get monitored universe
                        if (webRecorderInfo.MonitorUniverseId.HasValue && recordManager.CurrentState.Value == RecordStates.Recording)
                        {
                            // -1 means the monitor shows the input trigger's live DMX rather than
                            // one recorded universe.
                            if (webRecorderInfo.MonitorUniverseId.Value == -1)
                            {
                                if (webRecorderInfo.InputTrigger?.HasDmxData ?? false)
                                {
                                    var triggerState = extConnManager.GetInputTriggerState(webRecorderInfo.InputTrigger.InputTriggerId);
                                    // Data, source name and IP are filled in only when the trigger
                                    // state wraps a UniverseInfo.
                                    if(triggerState.EncapsulatedData is IOutputProcessor.UniverseInfo universeInfo)
                                    {
                                        if(universeInfo.Data != null)
                                            recorderStatus.PopulateMonitorData(universeInfo.Data);
                                        recorderStatus.MonitorSource = universeInfo.SourceName;
                                        recorderStatus.MonitorIP = universeInfo.SourceIP?.ToString();
                                    }
                                }
                            }
                            else if (recordManager.ActiveUniverseData.TryGetValue(webRecorderInfo.MonitorUniverseId.Value, out var data))
                            {
                                // Empty or missing universe data leaves the monitor fields unset
                                // for this pass.
                                if (data.Data?.Length > 0)
                                {
                                    recorderStatus.PopulateMonitorData(data.Data);
                                    recorderStatus.MonitorSource = data.SourceName;
                                    recorderStatus.MonitorIP = data.SourceIP?.ToString();
                                }
                            }
                        }

                        // Change from recording to idle to show some testing
                        if (((recordManager.CurrentState.Value == RecordStates.WaitingForData && webRecorderInfo.Age.TotalMinutes > 15) ||
                             webRecorderInfo.Age.TotalMinutes > 60))
                        {
                            // Timeout web recorder
                            log.LogInformation(
                                "Timeout web recorder for token {WebRecorderToken}",
                                webRecorderInfo.Token);
                            // Times out after 15 minutes while waiting for data, or after 60
                            // minutes in any state; this pass still sends a final IDLE status to
                            // the connection held in the local copy.
                            ReleaseWebRecorder(webRecorderInfo.Token);

                            // Update status
                            recorderStatus.State = RecordStates.Idle.ToString().ToUpper();
                        }

                        // Update status on connected client screen
                        await hubContext.Clients.Client(webRecorderInfo.ConnectionId).SendAsync("RecorderStatus", recorderStatus);

                    }

                    // Copied to a local for the same reason as webRecorder above.
                    var webOutputMonitorInfo = webOutputMonitor;
                    if (webOutputMonitorInfo != null && !string.IsNullOrEmpty(webOutputMonitorInfo.ConnectionId))
                    {
                        // The slot table is rebuilt only on request; later passes reuse the cached
                        // slots and outputs.
                        if (webOutputMonitorInfo.NeedsOutputRefresh)
                        {
                            var activeOutputs = await ListOutputs();

                            var cosmosIds = new SortedSet<int>();
                            var cosmosOutputs = new Dictionary<int, List<OutputMonitorOutputInfo>>();

                            // Only enabled outputs with a start slot of 1 or more take part.
                            foreach (var output in activeOutputs.Where(o => o.Enabled && o.StartCosmosId >= 1))
                            {
                                // Each output covers UniverseCount consecutive slots mapped to
                                // consecutive universes: start slot 5, start universe 1 and count
                                // 2 give "5 => 1" and "6 => 2".
                                for (int offset = 0; offset < output.UniverseCount; offset++)
                                {
                                    int cosmosId = output.StartCosmosId + offset;
                                    int universeId = output.StartUniverseId + offset;

                                    // The SortedSet removes duplicate slots and keeps them in
                                    // ascending order.
                                    cosmosIds.Add(cosmosId);

                                    // Several outputs can feed the same slot, so each slot
                                    // collects a list.
                                    if (!cosmosOutputs.TryGetValue(cosmosId, out var outputs))
                                    {
                                        outputs = [];
                                        cosmosOutputs[cosmosId] = outputs;
                                    }

                                    outputs.Add(new OutputMonitorOutputInfo
                                    {
                                        Code = output.Code,
                                        OutputType = output.OutputType.ToString(),
                                        SlotToUniverse = $"{cosmosId} => {universeId}"
                                    });
                                }
                            }

                            webOutputMonitorInfo.CachedCosmosSlots = cosmosIds
                                .Select(id => new OutputMonitorCosmosSlot { CosmosId = id })
                                .ToList();
                            webOutputMonitorInfo.CachedCosmosOutputs = cosmosOutputs;
                            // Marked only after both caches are replaced, so the rebuild runs
                            // again if building them throws.
                            webOutputMonitorInfo.MarkOutputRefreshed();
                        }

                        // With no choice made yet, the lowest slot is selected by default.
                        if (webOutputMonitorInfo.SelectedCosmosId == null && webOutputMonitorInfo.CachedCosmosSlots.Count > 0)
                        {
                            webOutputMonitorInfo.SelectedCosmosId = webOutputMonitorInfo.CachedCosmosSlots[0].CosmosId;
                        }

                        var outputMonitorStatus = new OutputMonitorStatusModel
                        {
                            CosmosSlots = webOutputMonitorInfo.CachedCosmosSlots,
                            SelectedCosmosId = webOutputMonitorInfo.SelectedCosmosId
                        };

                        if (webOutputMonitorInfo.SelectedCosmosId is int selected)
                        {
                            if (webOutputMonitorInfo.CachedCosmosOutputs.TryGetValue(selected, out var selectedOutputs))
                                outputMonitorStatus.SelectedOutputs = selectedOutputs;

                            // Live data is fetched by slot id on every pass, while the output list
                            // comes from the cache.
                            var outputData = outputManager.GetOutputData(selected);
                            if (outputData != null)
                                outputMonitorStatus.PopulateMonitorData(outputData);
                        }

                        // The monitor is released after 60 minutes, but the status built above is
                        // still sent in this pass.
                        if (webOutputMonitorInfo.Age.TotalMinutes > 60)
                        {
                            log.LogInformation(
                                "Timeout output monitor for token {Token}",
                                webOutputMonitorInfo.Token);
                            ReleaseOutputMonitor(webOutputMonitorInfo.Token);
                        }

                        // Only the connection that owns the monitor receives this status.
                        await hubContext.Clients.Client(webOutputMonitorInfo.ConnectionId).SendAsync("OutputMonitorStatus", outputMonitorStatus);
                    }

                    // Throttle it
                    cts.Token.WaitHandle.WaitOne(200);
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop carries on with the next pass.
                    log.LogError(ex, "Error in RecorderStatusSenderCallback: {Message}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Safe to call with no display, because it returns at once when externalGraphics is null.
        /// </summary>
        private void DisplayLogoExternalDisplay()
        {
            if (externalGraphics == null)
                return;

            externalGraphics.Clear();

            // Display the JalneTec logo on the external display
            var logoFile = Path.Combine(ApplicationPaths.BaseApplicationFolder, "Assets", "Images", "jalnetec_logo_240x135.bmp");
            log.LogDebug("External display logo: {LogoFile}", logoFile);
            // A missing logo file leaves the screen cleared but still shown.
            if (File.Exists(logoFile))
            {
                var bitmap = Meadow.Foundation.Graphics.Image.LoadFromFile(logoFile);
                log.LogTrace("Loaded image, size: {ImageWidth}x{ImageHeight} bpp: {Bpp}",
                    bitmap.Width, bitmap.Height, bitmap.BitsPerPixel);
                externalGraphics.DrawImage(bitmap);
            }
            // Show pushes the drawn buffer to the physical display.
            externalGraphics.Show();
        }

        /// <summary>
        /// Redraws product name, host name, operation status and output type every 200 ms while
        /// UpdateExternalDisplay is true; device status is refetched at most every 10 seconds,
        /// since the host name changes rarely.
        /// </summary>
        private async Task ExternalDisplayUpdater()
        {
            // Continually update the external display at ~5 FPS
            DateTime? lastDeviceStatus = null;
            DeviceStatus deviceStatus = null;

            while (!cts.IsCancellationRequested)
            {
                // With the flag off the loop only sleeps, leaving whatever was last drawn on
                // screen.
                if (UpdateExternalDisplay)
                {
                    try
                    {
                        // Update the external display
                        if (deviceStatus == null || lastDeviceStatus == null || DateTime.UtcNow - lastDeviceStatus.Value > TimeSpan.FromSeconds(10))
                        {
                            // Get the device status
                            deviceStatus = await ioManager.GetDeviceStatus();
                            // Stamped after the await, so the 10-second interval counts from when
                            // the status arrived.
                            lastDeviceStatus = DateTime.UtcNow;
                        }

                        // Current values of the port operation observables are read once per
                        // frame.
                        var outputType = portOperationManager.OutputType.Value;
                        var operationStatus = portOperationManager.OperationStatus.Value;

                        // Update the external display
                        externalGraphics.Clear(false);
                        externalGraphics.CurrentFont = new Meadow.Foundation.Graphics.Font8x8();
                        // The title is centred on x = 120 at the top edge, and the host name below
                        // is centred on the same x at y = 134 against the bottom edge.
                        externalGraphics.DrawText(120, 0, configManager.CurrentHostConfig.ProductName, Meadow.Color.Blue, scaleFactor: ScaleFactor.X1, horizontalAlignment: HorizontalAlignment.Center, verticalAlignment: VerticalAlignment.Top);
                        // Falls back to the machine name when the device status has no host name.
                        externalGraphics.DrawText(120, 134, deviceStatus.HostName ?? Environment.MachineName, Meadow.Color.Green, scaleFactor: ScaleFactor.X1, horizontalAlignment: HorizontalAlignment.Center, verticalAlignment: VerticalAlignment.Bottom);

                        externalGraphics.CurrentFont = new Meadow.Foundation.Graphics.Font12x16();
                        // Humanize turns the enum values into readable words for the status lines.
                        externalGraphics.DrawText(0, 25, "S: " + operationStatus.Status.Humanize(), scaleFactor: ScaleFactor.X1, horizontalAlignment: HorizontalAlignment.Left, verticalAlignment: VerticalAlignment.Top);
                        externalGraphics.DrawText(0, 45, "O: " + outputType.Humanize(), scaleFactor: ScaleFactor.X1, horizontalAlignment: HorizontalAlignment.Left, verticalAlignment: VerticalAlignment.Top);

                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        externalGraphics.Show();
                        sw.Stop();
                        // Post-increment: frames 0 to 9 log their timing and later frames are
                        // silent.
                        if (externalDisplayReportCounter++ < 10)
                            log.LogTrace("Drawing and updating the external display took {Elapsed:N1} ms", sw.Elapsed.TotalMilliseconds);
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and the frame is skipped; the loop still waits 200 ms
                        // before the next try.
                        log.LogError(ex, "Error in ExternalDisplayUpdater: {Message}", ex.Message);
                    }
                }

                // ReSharper disable once MethodSupportsCancellation
                cts.Token.WaitHandle.WaitOne(200);
            }
        }

        /// <summary>
        /// Event-driven like StateSenderCallback, but each pass sends every entry in
        /// modifiedFixtures, not only those changed since the last pass.
        /// </summary>
        private async Task ModifierSenderCallback()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // Wait for modifierChanged event or cancellation
                    WaitHandle.WaitAny([modifierChanged, cts.Token.WaitHandle]);
                    if (cts.IsCancellationRequested)
                        break;
                    // Reset before the snapshot, so a modifier set during sending triggers another
                    // pass.
                    modifierChanged.Reset();

                    // Send modifiers
                    IList<KeyValuePair<int, FixtureModifier>> modified;
                    lock (lockObject)
                    {
                        // The copy lets the awaited server calls run outside the lock, so callers
                        // adding modifiers are not blocked by network sends.
                        modified = modifiedFixtures.ToList();
                    }
                    foreach (var m in modified)
                    {
                        // Sent one at a time; a failure ends this pass and the remaining entries
                        // wait for the next signal.
                        await serverOperations.UpdateFixtureControl(m.Key, m.Value);
                    }

                    // A bit of throttling so we don't send too many updates
                    cts.Token.WaitHandle.WaitOne(100);
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Error in ModifierSenderCallback: {Message}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Wakes on a fixture control change or at least every 250 ms, rebuilds the full status
        /// model and broadcasts it to all clients only when its fingerprint changes.
        /// </summary>
        private async Task FixtureControlStatusSenderCallback()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // The timeout makes the loop sample regularly even when the handle is never
                    // signalled.
                    WaitHandle.WaitAny([fixtureManager.FixtureControlChangedHandle, cts.Token.WaitHandle], 250);
                    if (cts.IsCancellationRequested)
                        break;

                    var controlStates = fixtureManager.GetAllFixtureControlDataWithInstances();
                    var model = new WebFixtureControlStatusModel();

                    foreach (var (instance, controlData) in controlStates)
                    {
                        // Functions are filled in before the transform, which reads them from the
                        // personality.
                        controlData.Personality.PopulateFunctions();
                        model.Fixtures.Add(Transform.FixtureControlStatusToWeb(controlData, instance.FixtureInstanceId,
                            instance.HiddenFunctions));
                    }

                    model.ActiveAmbientPresetCodes = fixtureManager.GetActiveAmbientPresetCodes().ToList();

                    // The fingerprint covers only the fields used in ComputeFixtureControlHash, so
                    // changes to other model fields do not trigger a broadcast on their own.
                    var hash = ComputeFixtureControlHash(model);
                    if (hash != lastFixtureControlHash || forceWebClientUpdate)
                    {
                        await hubContext.Clients.All.SendAsync("FixtureControlStatus", model);
                        // Stored only after a successful send, so a failed broadcast is retried on
                        // the next pass.
                        lastFixtureControlHash = hash;
                    }
                }
                catch (Exception ex)
                {
                    log.LogError(ex, "Error in FixtureControlStatusSenderCallback: {Message}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds a plain text fingerprint, not a cryptographic hash: fields are joined by ':',
        /// modifiers as "id=value,", each fixture ends with '|', and ambient codes follow "AMB:".
        /// Decimal values use four places, so an EffectDimmer of 0.5 becomes "0.5000" and changes
        /// smaller than the rounding do not count. The result depends on the order of fixtures,
        /// modifiers and codes.
        /// </summary>
        private static string ComputeFixtureControlHash(WebFixtureControlStatusModel model)
        {
            var sb = new StringBuilder();
            foreach (var fixture in model.Fixtures)
            {
                sb.Append(fixture.FixtureInstanceId).Append(':');
                sb.Append(fixture.ModifierControlledBy).Append(':');
                sb.Append(fixture.ModifierPresetCode).Append(':');
                sb.Append(fixture.IntensityControlledBy).Append(':');
                sb.Append(fixture.IntensityPresetCode).Append(':');
                sb.Append(fixture.ColorControlledBy).Append(':');
                sb.Append(fixture.ColorPresetCode).Append(':');
                sb.Append(fixture.CustomControlledBy).Append(':');
                sb.Append(fixture.CustomPresetCode).Append(':');
                sb.Append(fixture.EffectControlledBy).Append(':');
                sb.Append(fixture.EffectPresetCode).Append(':');
                sb.Append(fixture.SelectedEffectId).Append(':');
                sb.Append(fixture.EffectDimmer.ToString("F4")).Append(':');

                foreach (var modifier in fixture.Modifiers)
                {
                    sb.Append(modifier.Id).Append('=');
                    sb.Append(modifier.Value.ToString("F4")).Append(',');
                }

                sb.Append('|');
            }

            sb.Append("AMB:");
            foreach (var code in model.ActiveAmbientPresetCodes)
            {
                sb.Append(code).Append(',');
            }

            return sb.ToString();
        }
        #endregion

        #region IStorageManager interface

        #region Actuator state

        /// <summary>
        /// 5000 ms, that is 5 seconds.
        /// </summary>
        public int DefaultFadeDurationMS { get; set; } = 5000;

        public int DefaultEffectFadeDurationMS { get; set; } = 5000;

        /// <summary>
        /// 3000 ms, that is 3 seconds.
        /// </summary>
        public int DefaultCueFadeInDurationMS { get; set; } = 3000;

        #endregion

        #endregion
    }
}
