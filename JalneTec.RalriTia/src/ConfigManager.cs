/*
 * Loads, stores and publishes the host and output configuration, keeps the list of config issues,
 * and works out which licence features apply. The constructor reads both JSON files straight away
 * without updating any manager. Start then attaches the I/O manager, creates the outputs, pushes
 * the config to the output and port managers, and decides the licence nag. Every save through
 * UpdateHostConfig or UpdateOutputConfig writes the file and calls UpdateManagers, which also
 * fires ConfigUpdated. Licence state is worked out again whenever the licence text read from its
 * sources changes.
 */
using System.Globalization;
using System.Reactive.Subjects;
using System.Text;
using DeviceId;
using DeviceId.Components;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Converters;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.StreamIO;
using Newtonsoft.Json;

namespace JalneTec.RalriTia;

/// <summary>
/// Host and output configuration (JSON files in the config folder), config issues and the licence.
/// The data folder and the licence server URL are settings ("DataFolder", "LicenseServerUrl").
/// </summary>
public partial class ConfigManager : IConfigManager
{
    public static string DataFolder => ApplicationPaths.DataFolder;

    public static string AcnSourceName => "DMX Core 100";

    private readonly ILogger log;
    private readonly ILoggerFactory loggerFactory;
    private readonly IOutputManager outputManager;
    private readonly string dataFolder;
    private readonly string? licenseServerUrl;
    private readonly IServiceProvider services;
    private readonly List<ConfigIssue> configIssues = new();
    private readonly Subject<bool> configUpdated = new();
    /// <summary>
    /// A behavior subject, so a late subscriber still gets the last nag decision; it starts as
    /// false until EvaluateLicenseNag runs.
    /// </summary>
    private readonly BehaviorSubject<bool> licenseNagRequested = new(false);
    /// <summary>
    /// A plain subject: only those subscribed at the moment of activation see it.
    /// </summary>
    private readonly Subject<bool> licenseActivated = new();
    /// <summary>
    /// Computed once on first use and kept for the object's lifetime. It is empty when the current
    /// id version produced no entry.
    /// </summary>
    private readonly Lazy<string> hardwareId = new(() =>
    {
        var (deviceIds, deviceIdManager) = GetHardwareId();
        return deviceIds.TryGetValue(deviceIdManager.GetCurrentVersion(), out var id) ? id.HardwareId : string.Empty;
    });
    /// <summary>
    /// The text the cached licence was worked out from. It starts null, the same as a missing
    /// licence text, so nothing is validated until a text appears.
    /// </summary>
    private string? checkedLicenseText;
    private LicenseSignaturePayload? license;
    private int startupCount;

    /// <summary>
    /// services may be null; UpdateManagers checks it with ?. before looking up the port manager.
    /// </summary>
    public ConfigManager(ILogger<ConfigManager> logger, ILoggerFactory loggerFactory, IOutputManager outputManager, IConfiguration configuration, IServiceProvider services = null!)
    {
        this.services = services;
        log = logger;
        this.loggerFactory = loggerFactory;
        this.outputManager = outputManager;
        // The DataFolder setting takes precedence over the application default.
        dataFolder = configuration["DataFolder"] ?? DataFolder;
        licenseServerUrl = configuration["LicenseServerUrl"];
        // Set before loading so the property is never null; LoadHostConfig replaces it.
        CurrentHostConfig = new HostConfig(dataFolder);
        // Loads with false, so the managers are first updated from Start once the I/O manager and
        // outputs are in place.
        LoadHostConfig(false);
        // Must come after LoadHostConfig, since the output file's path comes from the loaded host
        // config's folder.
        LoadOutputConfig(false);
    }

    /// <summary>
    /// The start: joins the I/O manager, creates the outputs, hands the configuration to the managers
    /// and asks for the licence nag when due.
    /// </summary>
    public static void Start(IServiceProvider services)
    {
        var configManager = services.GetRequiredService<IConfigManager>();
        // Without a registered I/O manager, IoManager stays null, and LicenseText skips it through
        // ?.
        if (services.GetService<IIoManager>() is { } ioManager)
        {
            configManager.IoManager = ioManager;
        }

        // Order matters: the outputs first, then the managers, then the start count, then the nag,
        // which reads the licence and logs that count.
        configManager.InitializeOutputs();
        configManager.UpdateManagers();
        configManager.IncrementStartupCount();
        configManager.EvaluateLicenseNag();
    }

    public IIoManager IoManager { private get; set; } = null!;
    public ISessionManager SessionManager { private get; set; } = null!;

    public HostConfig CurrentHostConfig { get; private set; }
    public OutputConfig CurrentOutputConfig { get; private set; } = new();

    public string HostConfigFilename => Path.Combine(CurrentHostConfig.ConfigFolder, "host-config.json");
    public string OutputConfigFilename => Path.Combine(CurrentHostConfig.ConfigFolder, "output-config.json");
    private string LicenseFilename => Path.Combine(CurrentHostConfig.ConfigFolder, "license.txt");

    /// <summary>
    /// The configured name is used only with the whitelabel feature and only when it is not empty;
    /// otherwise the fixed source name is used.
    /// </summary>
    public string ProductName => HasWhiteLabelLicense && !string.IsNullOrEmpty(CurrentHostConfig.ProductName) ? CurrentHostConfig.ProductName : AcnSourceName;
    /// <summary>
    /// Spaces are removed, so "My Panel" gives "MyPanel".
    /// </summary>
    public string GetProductFileName() => ProductName.Replace(" ", "");

    public string DeviceName { get; set; } = Environment.MachineName;
    /// <summary>
    /// The fixed source name followed by a space and the device name, which defaults to the machine
    /// name.
    /// </summary>
    public string FullAcnSourceName => $"{AcnSourceName} {DeviceName}";
    public IDictionary<string, string> DeviceTags { get; set; } = new Dictionary<string, string>();

    public bool FirstStart { get; private set; }

    public IObservable<bool> ConfigUpdated => configUpdated;

    public void LoadHostConfig(bool updateManagers)
    {
        // A fresh HostConfig on each load, so values from an earlier load do not linger for keys
        // the file lacks.
        var config = new HostConfig(dataFolder);
        var filename = Path.Combine(config.ConfigFolder, "host-config.json");
        // FirstStart only tells whether the host file was missing at this load.
        FirstStart = !File.Exists(filename);
        if (FirstStart)
        {
            // A new install gets fresh ids, which are written out below so that they stay the same
            // on later starts.
            config.InstanceId = Guid.NewGuid().ToString("n");
            config.AcnSourceId = Guid.NewGuid();
        }
        else
        {
            // PopulateObject keeps the constructor's folder defaults for anything the file does
            // not set.
            JsonConvert.PopulateObject(File.ReadAllText(filename), config);
        }

        // Every folder is created on each load; CreateDirectory does nothing for a folder that
        // already exists.
        foreach (var folder in new[] { config.ConfigFolder, config.DatabaseFolder, config.CueFolder, config.SoundFolder, config.ImageFolder, config.TransferFolder, config.BackupFolder })
        {
            Directory.CreateDirectory(folder);
        }

        // Set before saving, since SaveHostConfig writes CurrentHostConfig to a path built from
        // that same config.
        CurrentHostConfig = config;
        if (FirstStart)
        {
            SaveHostConfig();
        }

        if (updateManagers)
        {
            UpdateManagers();
        }
    }

    /// <summary>
    /// Overwrites the whole file with indented JSON.
    /// </summary>
    public void SaveHostConfig() => File.WriteAllText(HostConfigFilename, JsonConvert.SerializeObject(CurrentHostConfig, Formatting.Indented));

    public void UpdateHostConfig(HostConfig value)
    {
        // The folders are not stored, so the current ones stay
        JsonConvert.PopulateObject(JsonConvert.SerializeObject(value), CurrentHostConfig);
        // The passed object is not kept: CurrentHostConfig stays the same instance, so code
        // holding a reference to it sees the new values.
        SaveHostConfig();
        UpdateManagers();
    }

    public void LoadOutputConfig(bool updateManagers)
    {
        if (File.Exists(OutputConfigFilename))
        {
            // A file holding only a JSON null gives null here, which falls back to defaults.
            CurrentOutputConfig = JsonConvert.DeserializeObject<OutputConfig>(File.ReadAllText(OutputConfigFilename)) ?? new();
        }
        else
        {
            CurrentOutputConfig = new();
            // A missing file is written with defaults, so later loads read it from disk.
            SaveOutputConfig();
        }

        if (updateManagers)
        {
            UpdateManagers();
        }
    }

    public void SaveOutputConfig() => File.WriteAllText(OutputConfigFilename, JsonConvert.SerializeObject(CurrentOutputConfig, Formatting.Indented));

    public void UpdateOutputConfig(OutputConfig value)
    {
        // Unlike the host config, the passed object replaces the current one outright.
        CurrentOutputConfig = value;
        SaveOutputConfig();
        UpdateManagers();
    }

    public Task<NetworkInterfaceSettings> GetNetworkInterfaceSettings() => IoManager.GetNetworkSettings();

    public void UpdateManagers()
    {
        log.LogInformation("Updating managers with the current configuration");
        // SendPriority is narrowed to a byte here; values from 0 to 255 pass through unchanged.
        outputManager.SendPriority = (byte)CurrentOutputConfig.SendPriority;
        outputManager.OptimizeSend = CurrentOutputConfig.OptimizeSend;
        outputManager.SerialPassthruFunction = CurrentOutputConfig.SerialPassthruFunction;
        outputManager.DemoLicense = HasDemoLicense;
        if (services?.GetService<PortOperationManager>() is { } portOperationManager)
        {
            // None keeps the engine's own end of data (stopping the output)
            portOperationManager.EndOfDataOperation = CurrentOutputConfig.EndOfDataOperation == EndOfDataOperations.None ? EndOfDataOperations.StoppingOutput : CurrentOutputConfig.EndOfDataOperation;
            // The period comes from the frequency: 40 Hz gives 25 ms, and 44 Hz gives about 22.7
            // ms.
            portOperationManager.SetOutputPeriodMS(Milliseconds.FromMS(1000.0 / CurrentOutputConfig.OutputFrequencyInt));
        }

        // Fires only after every setting has been pushed, so subscribers see the managers already
        // updated.
        configUpdated.OnNext(true);
    }

    public void InitializeOutputs()
    {
        // Both outputs are registered on every call; the ArtNetStream starts with the current send
        // priority.
        outputManager.SetOutput(new ArtNetStream(loggerFactory) { DefaultSendPriority = (byte)CurrentOutputConfig.SendPriority });
        outputManager.SetOutput(new VirtualStream(loggerFactory, StreamPortTypes.VirtualOutput));
    }

    /// <summary>
    /// Connects to the configured server and waits up to 10 s for its answer; Unknown when none came.
    /// The transport is resolved here as its client needs this ConfigManager.
    /// </summary>
    public async Task<AuthenticationStatuses> ConnectToRemoteServer()
    {
        var transport = services.GetRequiredService<IRemoteClientTransport>();
        // Expects a server to be set; the ! only silences the nullable warning.
        await transport.Connect(CurrentHostConfig.RemoteControlServer!);
        // The wait blocks a thread, so it runs on the thread pool rather than on the caller's
        // thread.
        await Task.Run(() => transport.WaitForAuthentication(TimeSpan.FromSeconds(10)));
        // Read after the wait whether or not an answer came in time.
        return transport.AuthenticationStatus;
    }

    public string GetCurrentVersion(bool includeReleaseDate, CultureInfo cultureInfo = null!)
    {
        var release = StartupService.ReleaseData;
        // The date uses the short date pattern of the given culture, or of the current culture
        // when none is passed. Without a date only the version is returned, and an empty string
        // when there is no version.
        return includeReleaseDate && release.Date != null
            ? $"{release.Version} ({release.Date.Value.ToString("d", cultureInfo ?? CultureInfo.CurrentCulture)})"
            : release.Version ?? string.Empty;
    }

    // Configuration issues

    public IReadOnlyList<ConfigIssue> ConfigIssues
    {
        get
        {
            lock (configIssues)
            {
                // A copy is returned, so callers can enumerate it while other threads change the
                // list.
                return configIssues.ToList();
            }
        }
    }

    /// <summary>
    /// Warnings and worse are serious.
    /// </summary>
    public bool HasSeriousConfigIssues => ConfigIssues.Any(x => x.Severity >= IssueSeverities.Warning);

    public Task SetConfigIssues(IList<ConfigIssue> issues)
    {
        lock (configIssues)
        {
            // The whole list is replaced under the lock, so a reader never sees it half cleared.
            configIssues.Clear();
            configIssues.AddRange(issues);
        }

        return Task.CompletedTask;
    }

    public void AddConfigIssue(ConfigIssue configIssue)
    {
        lock (configIssues)
        {
            // Codes stay unique: an issue with an existing code replaces the old one and moves to
            // the end of the list.
            configIssues.RemoveAll(x => x.Code == configIssue.Code);
            configIssues.Add(configIssue);
        }
    }

    public void RemoveConfigIssue(string code)
    {
        lock (configIssues)
        {
            // An unknown code changes nothing.
            configIssues.RemoveAll(x => x.Code == code);
        }
    }

    // Licence

    public string CurrentHardwareId => hardwareId.Value;

    /// <summary>
    /// The licence text: from the I/O manager, else the device tag "lic", else the one fetched online.
    /// </summary>
    private string? LicenseText
    {
        // Each read goes back to its sources, so a changed source is seen on the next access.
        get
        {
            string? text = IoManager?.LicenseString;
            if (string.IsNullOrEmpty(text))
            {
                // TryGetValue sets text to null when the tag is missing, which lets the file be
                // tried next.
                DeviceTags.TryGetValue("lic", out text);
            }

            if (string.IsNullOrEmpty(text) && File.Exists(LicenseFilename))
            {
                text = File.ReadAllText(LicenseFilename);
            }

            // Text that is only whitespace counts as none. Otherwise it is trimmed, so the same
            // licence with a trailing newline compares equal to the cached text.
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
    }

    /// <summary>
    /// The valid licence, checked again when its text changes.
    /// </summary>
    private LicenseSignaturePayload? License
    {
        get
        {
            var text = LicenseText;
            // Validation runs only when the text differs from the last one checked; the same text
            // reuses the cached result, even a failed one.
            if (text != checkedLicenseText)
            {
                checkedLicenseText = text;
                var (isValid, payload) = ValidateLicense();
                license = isValid ? payload : null;
            }

            return license;
        }
    }

    /// <summary>
    /// No licence gives an empty set, so every feature check gives false.
    /// </summary>
    public HashSet<string> LicenseFeatures => License?.Features ?? new();
    public bool HasLightingLicense => LicenseFeatures.Contains("lighting");
    public bool HasDemoLicense => LicenseFeatures.Contains("demo");
    public bool HasWhiteLabelLicense => LicenseFeatures.Contains("whitelabel");

    /// <summary>
    /// A licence is signed for this hardware id by the licence issuer. This build holds no key to
    /// verify a signature with, so no licence text is valid.
    /// </summary>
    public (bool isValid, LicenseSignaturePayload payload) ValidateLicense()
    {
        // Only logs when there is a text to check.
        if (LicenseText != null)
        {
            log.LogWarning("The licence for hardware id {HardwareId} cannot be verified", CurrentHardwareId);
        }

        return (false, null!);
    }

    /// <summary>
    /// Asks the licence server for this hardware id's licence and keeps what it sends.
    /// </summary>
    public async Task<bool> UpdateLicenseOnline()
    {
        // Without a server setting, nothing is sent and the licence file is left as it is.
        if (string.IsNullOrEmpty(licenseServerUrl))
        {
            log.LogWarning("No licence server is set");
            return false;
        }

        try
        {
            // The timeout covers the whole request.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // The body is a JSON object with a single HardwareId field.
            var body = new StringContent(JsonConvert.SerializeObject(new { HardwareId = CurrentHardwareId }), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(licenseServerUrl, body);
            if (!response.IsSuccessStatusCode)
            {
                log.LogWarning("The licence server refused: {StatusCode}", response.StatusCode);
                return false;
            }

            // The response body is stored as it comes; it is judged only by the validation that
            // reading License triggers below.
            await File.WriteAllTextAsync(LicenseFilename, await response.Content.ReadAsStringAsync());
        }
        catch (Exception ex)
        {
            // Any failure, including a failed file write, returns false without updating the
            // managers.
            log.LogWarning(ex, "Failed to reach the licence server: {Message}", ex.Message);
            return false;
        }

        // The managers are updated before the check, so the demo flag follows the new file whether
        // or not it turns out valid.
        UpdateManagers();
        // Reading License here validates again, because the text changed. An unusable answer
        // returns false and the file is kept.
        if (License == null)
        {
            return false;
        }

        // Only subscribers present now are told; it fires only for a licence that passed
        // validation.
        licenseActivated.OnNext(true);
        return true;
    }

    public bool ClearLicense()
    {
        // Only the file source is cleared; a licence from the I/O manager or the device tag stays
        // in effect.
        if (!File.Exists(LicenseFilename))
        {
            return false;
        }

        File.Delete(LicenseFilename);
        UpdateManagers();
        return true;
    }

    /// <summary>
    /// Counted in memory only, starting from zero for each instance.
    /// </summary>
    public void IncrementStartupCount() => startupCount++;

    /// <summary>
    /// The nag is requested while there is no lighting licence, or only a demo one.
    /// </summary>
    public void EvaluateLicenseNag()
    {
        // For example, no licence nags, a lighting licence alone does not, and lighting together
        // with demo nags.
        bool nag = !HasLightingLicense || HasDemoLicense;
        log.LogInformation("Start {StartupCount}: licence nag {Nag}", startupCount, nag);
        licenseNagRequested.OnNext(nag);
    }

    public IObservable<bool> LicenseNagRequested => licenseNagRequested;
    public IObservable<bool> LicenseActivated => licenseActivated;

    /// <summary>
    /// Works out the hardware id of every id version; returns them by version, with the manager
    /// that knows the current version.
    /// </summary>
    public static (IDictionary<int, LicenseDeviceId> deviceIds, DeviceIdManager deviceIdManager) GetHardwareId()
    {
        var deviceIds = new Dictionary<int, LicenseDeviceId>();
        // Version 1 combines wired MAC addresses, leaving out Docker bridges, with the contents of
        // the machine id file. The formatter is handed deviceIds and the version, and the lazy
        // hardwareId field reads the id from that dictionary after GetDeviceId has run.
        var deviceIdManager = new DeviceIdManager()
            .AddBuilder(1, builder => builder
                .AddMacAddress(excludeWireless: true, excludeDockerBridge: true)
                .AddComponent("MachineId", new FileContentsDeviceIdComponent("/etc/machine-id", true))
                .UseFormatter(new LicenseDeviceIdFormatter(deviceIds, 1)));

        deviceIdManager.GetDeviceId(1);
        return (deviceIds, deviceIdManager);
    }
}
