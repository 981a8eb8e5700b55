using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using JalneTec.RalriTia.BalenaDBus;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using Meadow.Peripherals.Displays;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Threading;
using NetworkManager.DBus;
using Newtonsoft.Json;
using Tmds.DBus;
using UnitsNet;
using IConnection = NetworkManager.DBus.IConnection;

namespace JalneTec.RalriTia {

/// <summary>
/// Manager of Balena capabilities
/// </summary>
public class BalenaManager : BaseIoManager, IIoManager {

    /// <summary>
    /// Shared by all instance methods for both supervisor and cloud calls; the static
    /// GetReleaseInfo cannot reach it and creates its own client.
    /// </summary>
    private readonly HttpClient httpClient = HttpClientHelper.CreateClient();

    /// <summary>
    /// DBus system connection to talk to NetworkManager DBUS
    /// </summary>
    private readonly Connection dbusSystemConnection;

    /// <summary>
    /// DBus raw connection to talk to Linux DBus
    /// </summary>
    private readonly Tmds.DBus.Protocol.DBusConnection dbusProtocolConnection;

    /// <summary>
    /// The DBUS models for NetworkManager
    /// </summary>
    private readonly INetworkManager dbusNetworkManager;


    /// <summary>
    /// The current operating environment
    /// </summary>
    public string OperatingEnvironment { get; private set; } = string.Empty;


    /// <summary>
    /// The current license
    /// </summary>
    public string LicenseString { get; private set; } = string.Empty;


    /// <summary>
    /// The current hardware board setting
    /// </summary>
    public HardwareBoardTypes HardwareBoard { get; private set; } = HardwareBoardTypes.Default;


    /// <summary>
    /// Flag indicating that environment variables were found and should be used in place of Balena tags
    /// </summary>
    private readonly bool hasEnvironmentVariables;


    /// <summary>
    /// New up a Balena manager
    /// </summary>
    /// <param name="logger">The logger for reporting</param>
    public BalenaManager(ILogger logger) : base(logger) {
        // Only used in the startup log line below; it is null when the variable is not set.
        string deviceName = Environment.GetEnvironmentVariable("BALENA_DEVICE_NAME_AT_INIT");

        log.LogInformation("Initializing BalenaManager on {DeviceNickName} / {DeviceHostname}",
                deviceName, Environment.MachineName);

        // Any DBus failure is caught below and construction carries on, so the DBus fields may be
        // null or left unconnected afterwards.
        try {
            log.LogInformation("Initializing DBus");

            // Initialise DBUS from host providing special named path
            string systemBusAddress = Environment.GetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS") ?? "unix:path=/host/run/dbus/system_bus_socket";
            // Two clients on the same bus address: the Connection serves typed proxies such as the
            // NetworkManager one, while the protocol-level DBusConnection is what TimedateClient
            // needs for GetNtpStatus.
            dbusSystemConnection = new Connection(systemBusAddress);
            dbusProtocolConnection = new Tmds.DBus.Protocol.DBusConnection(systemBusAddress);

            // Create DBus Proxy for interfacing with NetworkManager
            dbusNetworkManager = dbusSystemConnection.CreateProxy<INetworkManager>("org.freedesktop.NetworkManager",
                "/org/freedesktop/NetworkManager");

            // Startup DBus services
            JoinableTaskFactory jtf = new JoinableTaskFactory(new JoinableTaskContext());
            // Run blocks the constructor until both ConnectAsync calls have finished, so the
            // connections are open before any method uses them when no exception occurs.
            jtf.Run(async () => {
                await dbusSystemConnection.ConnectAsync();
                await dbusProtocolConnection.ConnectAsync();
            });
        }
        catch (Exception dbusException) {
            // Only a warning, so a host without a reachable system bus still gets a working
            // manager for the HTTP-based members.
            log.LogWarning(dbusException, "Failed to initialize DBus: {Message}", dbusException.Message);
        }

        // Check for overridden env variables
        LicenseString = Environment.GetEnvironmentVariable("lic") ?? string.Empty;
        OperatingEnvironment = Environment.GetEnvironmentVariable("env") ?? string.Empty;
        // The parse ignores case. An unset or unrecognised hwboard value makes TryParse return
        // false, so HardwareBoard keeps its initial Default value.
        if (Enum.TryParse(Environment.GetEnvironmentVariable("hwboard"), true, out HardwareBoardTypes hardwareBoard)) {
            HardwareBoard = hardwareBoard;
        }

        // When specified via ENV, note it
        if (HardwareBoard != HardwareBoardTypes.None || !string.IsNullOrEmpty(LicenseString) || !string.IsNullOrEmpty(OperatingEnvironment)) {
            // Once set, GetHostInfo no longer copies the env and lic device tags over these
            // properties, so values from the environment take priority.
            this.hasEnvironmentVariables = true;
            log.LogInformation("Via env variables: Operating environment: {OperatingEnvironment}   License: {License}   HwBoard: {HwBoard}",
                OperatingEnvironment, LicenseString, HardwareBoard);
        }
    }


    /// <summary>
    /// Flag indicating if an update is available
    /// </summary>
    public bool UpdateAvailable { get; private set; }

    /// <summary>
    /// Flag indicating if the device supports upgrade
    /// </summary>
    public bool SupportsUpgrade => true;

    /// <summary>
    /// The unique identifier of the device
    /// </summary>
    public string DeviceUUID => Environment.GetEnvironmentVariable("BALENA_DEVICE_UUID")!;


    /// <summary>
    /// Get the unique identifier of the device
    /// </summary>
    public static string GetDeviceUUID () {
        // Static counterpart of DeviceUUID for callers without an instance; both return null when
        // BALENA_DEVICE_UUID is not set.
        return Environment.GetEnvironmentVariable("BALENA_DEVICE_UUID")!;
    }


    /// <summary>
    /// Public API base URL for Balena cloud. Override with BALENA_API_URL if needed.
    /// </summary>
    private static string ApiUrl =>
        Environment.GetEnvironmentVariable("BALENA_API_URL")?.TrimEnd('/') ?? "https://api.balena-cloud.com";


    /// <summary>
    /// Get the status of NTP
    /// </summary>
    public async Task<bool?> GetNtpStatus() {
        try {
            // Null means the status is unknown: either DBus was never set up, or the query below
            // threw and was logged.
            if (dbusProtocolConnection == null) {
                return null;
            }

            log.LogDebug("Getting NTP status");
            // True or false comes straight from the timedate query over the protocol connection;
            // null is passed through unchanged.
            bool? isNtp = await TimedateClient.GetNTPStatus(dbusProtocolConnection);
            log.LogDebug("NTP Status: {Status}", isNtp);
            return isNtp;
        }
        catch (Exception e) {
            log.LogError(e, "Failed to get NTP status: {Message}", e.Message);
            return null;
        }
    }


    /// <summary>
    /// Get the network settings
    /// </summary>
    public async Task<NetworkInterfaceSettings> GetNetworkSettings() {

        // These two values are only used for the host-config request at the end of the method.
        string? supervisorAddress = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_ADDRESS");
        string? supervisorApiKey = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_API_KEY");

        // Without NetworkManager or an eth0 device the caller gets null instead of partly filled
        // settings.
        if (dbusNetworkManager == null) {
            return null!;
        }

        // Get the 'eth0' interface
        IDevice device = await dbusNetworkManager.GetDeviceByIpIfaceAsync("eth0");
        if (device == null) {
            return null!;
        }

        log.LogTrace("Device id for eth0: {DeviceId}", device!.ObjectPath);

        // Current network data
        NetworkInterfaceSettings settings = new();

        // Each value below is read from NetworkManager through a separate DBus property call on
        // the eth0 device or its IPv4 config.
        settings.InterfaceName = await device!.GetInterfaceAsync();

        string? ipv4Method = null;
        (IDictionary<string, IDictionary<string, object>> settings, ulong) settingsAndVersion = await device.GetAppliedConnectionAsync(0);
        // The applied connection is a dictionary keyed by setting group, for example ipv4, and
        // then by setting name.
        if (settingsAndVersion.settings.TryGetValue("ipv4", out IDictionary<string, object> ipv4Setting)) {
            if (ipv4Setting.TryGetValue("method", out object methodValue)) {
                ipv4Method = methodValue.ToString();
            }
        }

        // Only the method value auto counts as DHCP; manual, a missing ipv4 group or a missing
        // method key all give false.
        settings.UseDHCP = ipv4Method == "auto";

        IIP4Config ipv4Config = await device.GetIp4ConfigAsync();
        // The gateway comes from the live IPv4 config object rather than the saved connection
        // settings.
        settings.Gateway = await ipv4Config.GetGatewayAsync();

        IEnumerable<IDictionary<string, object>> addressData = await ipv4Config.GetAddressDataAsync();
        // Only the first address is reported. An empty address list leaves Address and
        // NetmaskLength at their defaults.
        IDictionary<string, object> addressFirst = addressData.FirstOrDefault();
        if (addressFirst?.TryGetValue("address", out object addressValue) ?? false) {
            settings.Address = (string)addressValue;
        }

        if (addressFirst?.TryGetValue("prefix", out object prefixValue) ?? false) {
            // DBus delivers the prefix boxed as a uint, so it must be unboxed as uint before the
            // int cast; casting the boxed value directly to int would throw InvalidCastException.
            // A prefix of 24 ends up as NetmaskLength 24.
            settings.NetmaskLength = (int)(uint)prefixValue;
        }

        // The body is read and logged before EnsureSuccessStatusCode, so a failing response still
        // shows up in the trace log before the HttpRequestException is thrown. The same pattern is
        // used for every request in this class.
        HttpResponseMessage response = await httpClient.GetAsync(supervisorAddress + "/v1/device/host-config?apikey=" + supervisorApiKey);
        string responseBody = await response.Content.ReadAsStringAsync();
        log.LogTrace("Host config data: {HostConfigData}", responseBody);
        response.EnsureSuccessStatusCode();
        BalenaHostConfig balenaHostConfig = JsonConvert.DeserializeObject<BalenaHostConfig>(responseBody)!;
        // The host name comes from the supervisor's host config, not from NetworkManager.
        settings.OverrideHostName = balenaHostConfig.Network.Hostname;

        // Return the settings
        return settings;
    }


    /// <summary>
    /// Get the device name
    /// </summary>
    public async Task<string> GetDeviceName () {

        string? supervisorAddress = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_ADDRESS");
        string? supervisorApiKey = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_API_KEY");

        // The exception carries no parameter name; it only signals that one of the two supervisor
        // variables is unset or empty.
        if (string.IsNullOrEmpty(supervisorAddress) || string.IsNullOrEmpty(supervisorApiKey)) {
            throw new ArgumentNullException();
        }

        HttpResponseMessage response = await httpClient.GetAsync(supervisorAddress + "/v2/device/name?apikey=" + supervisorApiKey);
        string responseBody = await response.Content.ReadAsStringAsync();
        log.LogTrace("Device data: {DeviceData}", responseBody);
        response.EnsureSuccessStatusCode();
        // The JSON is mapped onto BalenaDeviceName and only its DeviceName is returned.
        BalenaDeviceName balenaDeviceName = JsonConvert.DeserializeObject<BalenaDeviceName>(responseBody)!;

        return balenaDeviceName.DeviceName!;
    }


    /// <summary>
    /// Get host info
    /// </summary>
    public async Task<HostInfo> GetHostInfo () {

        string? supervisorAddress = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_ADDRESS");
        string? supervisorApiKey = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_API_KEY");
        string? balenaAppId = Environment.GetEnvironmentVariable("BALENA_APP_ID");

        // All three variables are needed, because the app-state request at the end puts the app id
        // in its path.
        if (string.IsNullOrEmpty(supervisorAddress) || string.IsNullOrEmpty(supervisorApiKey) || string.IsNullOrEmpty(balenaAppId)) {
            throw new ArgumentNullException();
        }

        // Get supervisor version
        HostInfo hostInfo = new HostInfo();
        HttpResponseMessage response = await httpClient.GetAsync(supervisorAddress + "/v1/device?apikey=" + supervisorApiKey);
        string responseBody = await response.Content.ReadAsStringAsync();
        log.LogTrace("DeviceInfo data: {DeviceInfoData}", responseBody);
        // A non-success status on any request here except the tags request aborts the whole method
        // with HttpRequestException.
        response.EnsureSuccessStatusCode();
        BalenaDeviceInfo? deviceInfo = JsonConvert.DeserializeObject<BalenaDeviceInfo>(responseBody);
        hostInfo.SupervisorVersion = deviceInfo!.SupervisorVersion;
        // Both versions come from the same /v1/device response.
        hostInfo.OSVersion = deviceInfo.OsVersion;

        // Get device name
        response = await httpClient.GetAsync(supervisorAddress + "/v2/device/name?apikey=" + supervisorApiKey);
        responseBody = await response.Content.ReadAsStringAsync();
        log.LogTrace("Device data: {DeviceData}", responseBody);
        // This repeats GetDeviceName's request so that HostInfo is filled in one pass.
        response.EnsureSuccessStatusCode();
        BalenaDeviceName? balenaDeviceName = JsonConvert.DeserializeObject<BalenaDeviceName>(responseBody);
        hostInfo.DeviceName = balenaDeviceName!.DeviceName;

        // Get VPN status
        response = await httpClient.GetAsync(supervisorAddress + "/v2/device/vpn?apikey=" + supervisorApiKey);
        responseBody = await response.Content.ReadAsStringAsync();
        log.LogTrace("VPN data: {VpnData}", responseBody);
        response.EnsureSuccessStatusCode();
        BalenaVpnStatus? balenaVpnStatus = JsonConvert.DeserializeObject<BalenaVpnStatus>(responseBody);
        // Both VPN flags come from the nested vpn object of the response.
        hostInfo.VpnEnabled = balenaVpnStatus!.Vpn.Enabled;
        hostInfo.VpnConnected = balenaVpnStatus.Vpn.Connected;

        // Get tags
        try {
            // Only the tags step is optional. An HttpRequestException leaves Tags unset and the
            // method continues, while a JSON or mapping error still propagates.
            response = await httpClient.GetAsync(supervisorAddress + "/v2/device/tags?apikey=" + supervisorApiKey);
            responseBody = await response.Content.ReadAsStringAsync();
            log.LogTrace("Tags data: {TagsData}", responseBody);
            response.EnsureSuccessStatusCode();
            BalenaTags? balenaTags = JsonConvert.DeserializeObject<BalenaTags>(responseBody);
            // ToDictionary throws ArgumentException if two tags share a name, and that error is
            // not caught by the handler below.
            hostInfo.Tags = balenaTags!.Tags.ToDictionary(x => x.Name, x => x.Value);
        }
        catch (HttpRequestException httpRequestException) {
            // Perhaps too old to use this API
            log.LogWarning(httpRequestException, "Failed to get tags: {Message}", httpRequestException.Message);
        }

        // Get app state
        response = await httpClient.GetAsync($"{supervisorAddress}/v2/applications/{balenaAppId}/state?apikey={supervisorApiKey}");
        responseBody = await response.Content.ReadAsStringAsync();
        log.LogTrace("App State data: {AppData}", responseBody);
        response.EnsureSuccessStatusCode();
        BalenaAppState? appState = JsonConvert.DeserializeObject<BalenaAppState>(responseBody);
        // The running commit reported by the supervisor for this app.
        hostInfo.AppCommitId = appState!.Commit;

        // Log environment settings
        if (!this.hasEnvironmentVariables) {
            // Env/License etc from tags if we don't have environment variables for it
            if (hostInfo.Tags != null) {
                // Only a non-empty tag overwrites the property; a missing or empty tag keeps the
                // current value. For example, tags env=test and no lic give OperatingEnvironment
                // test and an unchanged LicenseString.
                if (hostInfo.Tags.TryGetValue("env", out string? value) && !string.IsNullOrEmpty(value)) {
                    OperatingEnvironment = value;
                }

                if (hostInfo.Tags.TryGetValue("lic", out value) && !string.IsNullOrEmpty(value)) {
                    LicenseString = value;
                }
            }
        }
        // Logs the effective values whichever source they came from, env or tags.
        log.LogInformation("Operating environment: {OperatingEnvironment}   License: {License}   HwBoard: {HwBoard}",
            OperatingEnvironment, LicenseString, HardwareBoard);

        return hostInfo;
    }


    /// <summary>
    /// Get releases from the cloud.
    /// </summary>
    public async Task<ReleaseInfo> GetReleases () {

        string? supervisorAddress = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_ADDRESS");
        string? supervisorApiKey = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_API_KEY");
        string? balenaAppId = Environment.GetEnvironmentVariable("BALENA_APP_ID");
        string? balenaApiKey = Environment.GetEnvironmentVariable("BALENA_API_KEY");
        string? deviceUUID = Environment.GetEnvironmentVariable("BALENA_DEVICE_UUID");

        // Supervisor and cloud credentials plus the device UUID are all needed, because the method
        // mixes both APIs.
        if (string.IsNullOrEmpty(supervisorAddress) || string.IsNullOrEmpty(supervisorApiKey) ||
                string.IsNullOrEmpty(balenaAppId) || string.IsNullOrEmpty(balenaApiKey) ||
                string.IsNullOrEmpty(deviceUUID)) {
            throw new ArgumentNullException();
        }

        // Get app state
        HttpResponseMessage response = await httpClient.GetAsync($"{supervisorAddress}/v2/applications/{balenaAppId}/state?apikey={supervisorApiKey}");
        string responseBody = await response.Content.ReadAsStringAsync();
        response.EnsureSuccessStatusCode();
        // Its commit is used below to mark which listed release is current.
        BalenaAppState? appState = JsonConvert.DeserializeObject<BalenaAppState>(responseBody);

        // Get releases
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, ApiUrl +
                        "/v6/device?$filter=uuid eq %27" + deviceUUID +
                        "%27&$select=id,belongs_to__application,should_be_running__release&$expand=is_running__release($select=id,commit,is_finalized_at__date,known_issue_list,note,semver,revision)");
        // Cloud requests authenticate with the BALENA_API_KEY as a Bearer token rather than an
        // apikey query value.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", balenaApiKey);
        response = await httpClient.SendAsync(request);
        responseBody = await response.Content.ReadAsStringAsync();
        response.EnsureSuccessStatusCode();
        // First throws InvalidOperationException when no device matches the UUID.
        BalenaDevice device = JsonConvert.DeserializeObject<BalenaDeviceResponse>(responseBody)!.Devices.First();
        // IsRunningRelease is the expanded release list from the request, so it holds at most the
        // one running release; it is null when the expansion is absent.
        BalenaRelease? currentRelease = device.IsRunningRelease?.FirstOrDefault();
       
        // Store the release date
        if (currentRelease != null) {
            Release? currentAppRelease = currentRelease!.GetRelease(true);
            // Release data is shared through StartupService, so callers of GetReleases update it
            // as a side effect.
            StartupService.ReleaseData.Date = currentAppRelease.ReleaseDate; // Important to set the release date on startup
        }

        // Use the application of the device when known
        if (device.BelongsToApplication?.Id != null) {
            // The cloud's application id for the device replaces BALENA_APP_ID in the release
            // filter.
            balenaAppId = device.BelongsToApplication.Id.ToString();
        }
        string? whereClause;
        // Filter by 'env' tag matching our environment (Balena sets release_tag from device when device environment tags change)
        if ((string.IsNullOrEmpty(OperatingEnvironment) ? "prod" : OperatingEnvironment) == "prod") {
            whereClause = $"(belongs_to__application eq {balenaAppId}) and (is_invalidated eq false) and (status eq 'success') and (release_tag/any(rt:(tag_key eq 'env') and (value eq 'prod')))";
        } else {
            whereClause = $"(belongs_to__application eq {balenaAppId}) and (is_invalidated eq false) and (status eq 'success')";
        }
        whereClause = whereClause.Replace("'", "%27"); // URL encode single quotes
        request = new HttpRequestMessage(HttpMethod.Get, ApiUrl +
                        "/v6/release?$select=id,commit,is_finalized_at__date,known_issue_list,note,semver,revision&$filter=" + whereClause + "&$top=7&$orderby=created_at desc");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", balenaApiKey);
        // The query returns at most seven releases, newest first by creation time.
        response = await httpClient.SendAsync(request);
        responseBody = await response.Content.ReadAsStringAsync();
        response.EnsureSuccessStatusCode();
        BalenaReleaseResponse releaseResponse = JsonConvert.DeserializeObject<BalenaReleaseResponse>(responseBody)!;
        List<Release> result = new List<Release>();
        foreach (BalenaRelease release in releaseResponse.Releases) {
            // A release is current when its commit equals the commit the supervisor reports as
            // running.
            result.Add(release.GetRelease(release.Commit == appState!.Commit));
        }

        // Get flag indicating that an update is available (later release than current)
        if (!result.Any()) {
            // No releases found
            UpdateAvailable = false;
        } else {
            // An update is available only if some other listed release has a higher Id than the
            // current one. For example, with ids 15, 14 and 12 and current 14 it is true; with
            // current 15 it is false. If the current release is not listed at all, the flag is
            // false.
            Release? currentListedRelease = result.FirstOrDefault(x => x.IsCurrent);
            if (currentListedRelease != null) {
                UpdateAvailable = result.Any(x => !x.IsCurrent && x.Id > currentListedRelease.Id);
            } else {
                UpdateAvailable = false;
            }
        }

        // If the current release is not in the list, add it
        if (!result.Any(x => x.IsCurrent) && device.IsRunningRelease.Any()) {
            // The list is trimmed to six entries before the running release is appended, so the
            // result still holds at most seven releases.
            BalenaRelease currentBalenaRelease = device.IsRunningRelease.First();
            result = result.Take(6).ToList();
            result.Add(currentBalenaRelease.GetRelease(true));
        }

        // Sorting by Id puts the appended current release in order among the others.
        // CurrentVersion is null when the device reports no running release.
        return new ReleaseInfo {
            Releases = result.OrderByDescending(x => x.Id).ToList(),
            CurrentVersion = device.IsRunningRelease?.FirstOrDefault()?.Version
        };
    }


    /// <summary>
    /// Get the commit id of the App
    /// </summary>
    /// <returns></returns>
    public async Task<string> GetAppCommitId () {

        string? supervisorAddress = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_ADDRESS");
        string? supervisorApiKey = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_API_KEY");
        string? balenaAppId = Environment.GetEnvironmentVariable("BALENA_APP_ID");

        if (string.IsNullOrEmpty(supervisorAddress) || string.IsNullOrEmpty(supervisorApiKey) || string.IsNullOrEmpty(balenaAppId)) {
            throw new ArgumentNullException();
        }

        // Get app state
        HttpResponseMessage response = await httpClient.GetAsync($"{supervisorAddress}/v2/applications/{balenaAppId}/state?apikey={supervisorApiKey}");
        string responseBody = await response.Content.ReadAsStringAsync();
        log.LogTrace("App State data: {AppData}", responseBody);
        response.EnsureSuccessStatusCode();
        BalenaAppState? appState = JsonConvert.DeserializeObject<BalenaAppState>(responseBody);
        // The commit can be passed to GetReleaseInfo to fetch that release's details.
        return appState!.Commit;
    }


    /// <summary>
    /// Get release info Balena release
    /// </summary>
    /// <returns></returns>
    public static async Task<Release> GetReleaseInfo (string appCommitId) {
        // Static, so it depends only on the cloud API key and uses its own client, which is
        // disposed when the method ends.
        string? balenaApiKey = Environment.GetEnvironmentVariable("BALENA_API_KEY");
        if (string.IsNullOrEmpty(balenaApiKey)) {
            throw new ArgumentNullException();
        }

        // Get release
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, ApiUrl +
                        "/v6/release?$select=id,commit,is_finalized_at__date,known_issue_list,note,semver,revision&$filter=commit eq %27" + appCommitId + "%27");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", balenaApiKey);
        using HttpClient httpClient = HttpClientHelper.CreateClient();
        HttpResponseMessage response = await httpClient.SendAsync(request);
        string responseBody = await response.Content.ReadAsStringAsync();
        response.EnsureSuccessStatusCode();
        BalenaReleaseResponse releaseResponse = JsonConvert.DeserializeObject<BalenaReleaseResponse>(responseBody)!;
        List<Release> result = new List<Release>();
        foreach (BalenaRelease release in releaseResponse.Releases) {
            // Every returned release has the requested commit, so IsCurrent is true for each one.
            result.Add(release.GetRelease(release.Commit == appCommitId));
        }

        // Null when no release has that commit.
        return result.FirstOrDefault()!;
    }


    /// <summary>
    /// Instruct the Supervisor to upgrade to a specific release.
    /// </summary>
    public async Task UpgradeToRelease (long? releaseId) {

        string? supervisorAddress = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_ADDRESS");
        string? supervisorApiKey = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_API_KEY");
        string? balenaAppId = Environment.GetEnvironmentVariable("BALENA_APP_ID");
        string? balenaApiKey = Environment.GetEnvironmentVariable("BALENA_API_KEY");
        string? deviceUUID = Environment.GetEnvironmentVariable("BALENA_DEVICE_UUID");

        // The supervisor variables are checked here because ForceUpdate, called at the end, needs
        // them.
        if (string.IsNullOrEmpty(supervisorAddress) || string.IsNullOrEmpty(supervisorApiKey) ||
                string.IsNullOrEmpty(balenaAppId) || string.IsNullOrEmpty(balenaApiKey) ||
                string.IsNullOrEmpty(deviceUUID)) {
            throw new ArgumentNullException();
        }

        // Fetch device
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, ApiUrl +
                     "/v6/device?$filter=uuid eq %27" + deviceUUID +
                     "%27&$select=id,belongs_to__application,should_be_running__release");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", balenaApiKey);
        HttpResponseMessage response = await httpClient.SendAsync(request);
        string responseBody = await response.Content.ReadAsStringAsync();
        log.LogTrace("Device release data: {DeviceReleaseData}", responseBody);
        response.EnsureSuccessStatusCode();
        // Only the device's numeric Id is used, as the key for the PATCH below.
        BalenaDevice device = JsonConvert.DeserializeObject<BalenaDeviceResponse>(responseBody)!.Devices.First();

        // releaseId is serialised as given, including null.
        BalenaDeviceUpdate deviceUpdate = new BalenaDeviceUpdate {
            ShouldBeRunningRelease = releaseId
        };
        log.LogWarning("Will upgrade device id {DeviceId} to release {ReleaseId}",
            device.Id, releaseId);
        // The PATCH changes which release the cloud wants the device to run; nothing is downloaded
        // until the supervisor checks in.
        request = new HttpRequestMessage(HttpMethod.Patch, $"{ApiUrl}/v6/device({device.Id})");
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", balenaApiKey);
        request.Content = new StringContent(JsonConvert.SerializeObject(deviceUpdate), Encoding.UTF8, "application/json");
        response = await httpClient.SendAsync(request);
        responseBody = await response.Content.ReadAsStringAsync();
        log.LogInformation("Device update data: {DeviceUpdateData}", responseBody);
        response.EnsureSuccessStatusCode();

        // Runs only after the PATCH succeeded, so the supervisor checks against the new target
        // release.
        await ForceUpdate();
    }


    /// <summary>
    /// Force the Supervisor to check for updates.
    /// </summary>
    public async Task ForceUpdate () {

        log.LogDebug("Force update");

        string? supervisorAddress = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_ADDRESS");
        string? supervisorApiKey = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_API_KEY");

        if (string.IsNullOrEmpty(supervisorAddress) || string.IsNullOrEmpty(supervisorApiKey)) {
            throw new ArgumentNullException();
        }

        // Posts an empty body. A non-success status throws before the release list is refreshed.
        HttpResponseMessage response = await httpClient.PostAsync(supervisorAddress + "/v1/update?apikey=" + supervisorApiKey,
            new StringContent(string.Empty));
        response.EnsureSuccessStatusCode();

        try {
            // Refreshing recomputes UpdateAvailable and the release date. A failure here is only
            // logged, because the update request itself already succeeded.
            await GetReleases();
        }
        catch (Exception fetchException) {
            log.LogError(fetchException, "Failed to get updates: {Message}", fetchException.Message);
        }
    }


    /// <summary>
    /// The new proposed network settings
    /// </summary>
    public NetworkInterfaceSettings ProposedNetworkSettings { get; set; } = null!;


    /// <inheritdoc />
    public virtual void Dispose () {
        // Null-conditional because the constructor may have failed before assigning either
        // connection.
        dbusSystemConnection?.Dispose();
        dbusProtocolConnection?.Dispose();
    }


    /// <summary>
    /// Shut down
    /// </summary>
    public async Task Shutdown () {

        string? supervisorAddress = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_ADDRESS");
        string? supervisorApiKey = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_API_KEY");

        if (string.IsNullOrEmpty(supervisorAddress) || string.IsNullOrEmpty(supervisorApiKey)) {
            throw new ArgumentNullException();
        }

        // After this request succeeds the process may not get to run much longer.
        HttpResponseMessage response = await httpClient.PostAsync(supervisorAddress + "/v1/shutdown?apikey=" + supervisorApiKey,
            new StringContent(string.Empty));
        string responseBody = await response.Content.ReadAsStringAsync();
        log.LogInformation("Shutdown result: {ShutdownResponse}", responseBody);
        response.EnsureSuccessStatusCode();
        // The HTTP request may not complete as the supervisor will tear down the network stack when the containers are closed
    }


    /// <summary>
    /// Reboot
    /// </summary>
    public async Task Reboot () {

        string? supervisorAddress = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_ADDRESS");
        string? supervisorApiKey = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_API_KEY");

        if (string.IsNullOrEmpty(supervisorAddress) || string.IsNullOrEmpty(supervisorApiKey)) {
            throw new ArgumentNullException();
        }

        // The response body is logged before the status check, as with Shutdown.
        HttpResponseMessage response = await httpClient.PostAsync(supervisorAddress + "/v1/reboot?apikey=" + supervisorApiKey,
            new StringContent(string.Empty));
        string responseBody = await response.Content.ReadAsStringAsync();
        log.LogInformation("Reboot result: {RebootResponse}", responseBody);
        response.EnsureSuccessStatusCode();
    }


    /// <summary>
    /// Restart main service
    /// </summary>
    public Task RestartService () {

        string? supervisorAddress = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_ADDRESS");
        string? supervisorApiKey = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_API_KEY");
        string? balenaAppId = Environment.GetEnvironmentVariable("BALENA_APP_ID");

        if (string.IsNullOrEmpty(supervisorAddress) || string.IsNullOrEmpty(supervisorApiKey) || string.IsNullOrEmpty(balenaAppId)) {
            throw new ArgumentNullException();
        }

        // The restart targets the service named main.
        BalenaServiceName serviceNameData = new BalenaServiceName {
            ServiceName = "main"
        };

        // The method returns at once, so the caller's own response can still go out. Exceptions
        // inside this task, including a failed status check, never reach the caller.
        _ = Task.Run(async () => {
            await Task.Delay(5000); // Allow the HTTP request to complete; fire and forget
            log.LogWarning("Restarting service");
            HttpResponseMessage response = await httpClient.PostAsync($"{supervisorAddress}/v2/applications/{balenaAppId}/restart-service?apikey={supervisorApiKey}",
                new StringContent(JsonConvert.SerializeObject(serviceNameData), Encoding.UTF8, "application/json"));
            string responseBody = await response.Content.ReadAsStringAsync();
            log.LogInformation("Restart result: {RestartResponse}", responseBody);
            response.EnsureSuccessStatusCode();
            // The HTTP request may not complete as the supervisor will tear down the network stack when the containers are closed
        });

        // Completes as soon as validation has passed and the background restart is scheduled.
        return Task.CompletedTask;
    }


    /// <summary>
    /// Apply the <see cref="ProposedNetworkSettings"/>
    /// </summary>
    /// <remarks>Will return boolean indicating if a reboot is required (for host name)</remarks>
    public async Task<bool> ApplyProposedNetworkSettings () {
        // Needs NetworkManager over DBus, and the caller must have set ProposedNetworkSettings
        // first.
        if (dbusNetworkManager == null) {
            throw new ArgumentNullException();
        }
        if (ProposedNetworkSettings == null) {
            throw new ArgumentNullException();
        }

        // These are not checked here, unlike the other supervisor calls; the request below uses
        // them as they are.
        string? supervisorAddress = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_ADDRESS");
        string? supervisorApiKey = Environment.GetEnvironmentVariable("BALENA_SUPERVISOR_API_KEY");

        log.LogWarning("Applying proposed network settings {@Proposed}", ProposedNetworkSettings);

        // Only ever set to true, when a host name change is scheduled.
        bool? rebootRequired = null;

        // Check for host name change
        HttpResponseMessage response = await httpClient.GetAsync(supervisorAddress + "/v1/device/host-config?apikey=" + supervisorApiKey);
        string responseBody = await response.Content.ReadAsStringAsync();
        log.LogTrace("Host config data: {HostConfigData}", responseBody);
        response.EnsureSuccessStatusCode();
        BalenaHostConfig balenaHostConfig = JsonConvert.DeserializeObject<BalenaHostConfig>(responseBody)!;
        bool overrideHostName = true;
        string deviceUUID = Environment.GetEnvironmentVariable("BALENA_DEVICE_UUID")!;

        // The host name is left alone only when no name is proposed and the current one equals the
        // first seven characters of the device UUID. For example, with UUID abcdefg123 and current
        // host name abcdefg, an empty proposal schedules no PATCH.
        if (string.IsNullOrEmpty(ProposedNetworkSettings.OverrideHostName) && balenaHostConfig.Network.Hostname == deviceUUID.Substring(0, 7)) {
            // No need to override the host name
            overrideHostName = false;
        }

        if (overrideHostName) {
            // A null proposal writes an empty host name.
            balenaHostConfig.Network.Hostname = ProposedNetworkSettings.OverrideHostName ?? string.Empty;
            log.LogDebug("Updating host config to {HostConfig} in 15 seconds", JsonConvert.SerializeObject(balenaHostConfig));
#pragma warning disable CAC001 // ConfigureAwaitChecker
            // The PATCH runs 15 seconds later in the background. Its result is only logged and
            // never reaches the caller, and its status code is not checked.
            _ = Task.Run(async () => {
                await Task.Delay(15000);
                log.LogDebug("Updating host config");
                HttpResponseMessage response = await httpClient.PatchAsync(supervisorAddress + "/v1/device/host-config?apikey=" + supervisorApiKey,
                    new StringContent(JsonConvert.SerializeObject(balenaHostConfig), Encoding.UTF8, "application/json"));
                string? responseBody = await response.Content.ReadAsStringAsync();
                log.LogDebug("HostConfig update response = {HostConfigResponse}, status code {StatusCode}", responseBody, response.StatusCode);
            });
#pragma warning restore CAC001 // ConfigureAwaitChecker
            // Set as soon as the PATCH is scheduled, before it has run.
            rebootRequired = true;
        }

        // Unlike GetNetworkSettings, a missing eth0 throws here instead of returning null.
        IDevice device = await dbusNetworkManager.GetDeviceByIpIfaceAsync("eth0");
        if (device == null) {
            throw new ArgumentException("Device not found");
        }

        // The Uuid of the active connection identifies which saved NetworkManager profile to edit.
        IDevice activeConnection = await device.GetActiveConnectionAsync();
        string activeConnectionUuid = await dbusSystemConnection.CreateProxy<IActive>("org.freedesktop.NetworkManager",
                        activeConnection.ObjectPath).GetAsync<string>("Uuid");

        // Get current connection settings and version
        IDevice[] savedConnections = await dbusSystemConnection.CreateProxy<ISettings>("org.freedesktop.NetworkManager",
                        "/org/freedesktop/NetworkManager/Settings").ListConnectionsAsync();
        // Only the saved profile whose uuid matches the active connection is changed. If none
        // matches, the loop changes nothing and the method still returns the reboot flag.
        foreach (IDevice savedConnection in savedConnections) {
            IConnection connection = dbusSystemConnection.CreateProxy<IConnection>("org.freedesktop.NetworkManager",
                            savedConnection.ObjectPath);
            IDictionary<string, IDictionary<string, object>> settings = await connection.GetSettingsAsync();

            // The indexers throw KeyNotFoundException if a profile lacks the connection group or
            // its id or uuid keys.
            IDictionary<string, object> settingsConnection = settings["connection"];
            string name = (string)settingsConnection["id"];
            string uuid = (string)settingsConnection["uuid"];

            if (uuid != activeConnectionUuid) {
                continue;
            }

            // Found connection - update the settings
            log.LogTrace("Connection settings: {Settings}", JsonConvert.SerializeObject(settings));
            // Update ipv4 settings
            IDictionary<string, dynamic> ipv4 = settings["ipv4"];
            // The old and new IPv4 data are logged as JSON so a change can be traced afterwards.
            log.LogInformation("Existing data {ipv4}", JsonConvert.SerializeObject(ipv4));
            // Removing the old address and gateway data means DHCP mode keeps no stale static
            // values, and manual mode rebuilds all three keys from the proposal.
            ipv4.Remove("address-data");
            ipv4.Remove("gateway");
            ipv4.Remove("addresses");
            if (!ProposedNetworkSettings.UseDHCP) {
                // Parse throws FormatException for text that is not an address; loopback addresses
                // are rejected as well.
                IPAddress ipAddress = IPAddress.Parse(ProposedNetworkSettings.Address);
                if (IPAddress.IsLoopback(ipAddress)) {
                    throw new ArgumentOutOfRangeException("Address");
                }

                // Prefix lengths 8 to 30 are accepted. For example, 24 passes while 31 throws.
                if (ProposedNetworkSettings.NetmaskLength < 8 || ProposedNetworkSettings.NetmaskLength > 30) {
                    throw new ArgumentOutOfRangeException("NetmaskLength");
                }

                ipv4["method"] = "manual";
                // address-data is an array of dictionaries whose prefix must be a uint to match
                // the DBus type.
                ipv4["address-data"] = new IDictionary<string, object>[] {
                    new Dictionary<string, object> {
                        { "address", ipAddress.ToString() },
                        { "prefix", (uint)ProposedNetworkSettings.NetmaskLength }
                    }
                };
                List<uint> addresses = new List<uint> {
                    BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0)
                    , (uint)ProposedNetworkSettings.NetmaskLength
                };

                // The gateway is optional; without one the triple ends in 0.
                if (!string.IsNullOrEmpty(ProposedNetworkSettings.Gateway)) {
                    IPAddress gatewayAddress = IPAddress.Parse(ProposedNetworkSettings.Gateway);
                    if (IPAddress.IsLoopback(gatewayAddress)) {
                        throw new ArgumentOutOfRangeException("Gateway");
                    }

                    ipv4["gateway"] = gatewayAddress.ToString();
                    addresses.Add(BitConverter.ToUInt32(gatewayAddress.GetAddressBytes(), 0));
                } else {
                    // Alternate way of passing in no gateway
                    addresses.Add(0);
                }
                // A single triple, so the profile has exactly one static address.
                ipv4["addresses"] = new uint[][] {
                        addresses.ToArray()
                };

                log.LogInformation("New data {ipv4}", JsonConvert.SerializeObject(ipv4));
            } else {
                // DHCP only needs the method, since the static keys were removed above.
                ipv4["method"] = "auto";
            }

            log.LogInformation("Update network settings");
            // Writes the edited settings back to the saved profile.
            await connection.UpdateAsync(settings);
            log.LogInformation("Activating");
            // Activation on eth0 applies the updated profile; until then the interface keeps its
            // old addresses.
            await dbusNetworkManager.ActivateConnectionAsync(new RootDevice(), device, new RootDevice());
            log.LogInformation("Update network settings...Done");
        }

        // True only when a host name PATCH was scheduled; an address change alone returns false.
        return rebootRequired == true;
    }


    /// <summary>
    /// Execute a command, passing text on its standard input
    /// </summary>
    /// <param name="fileName">The program to run</param>
    /// <param name="standardInput">The text written to the standard input</param>
    static private void ExecuteCommand (string fileName, string standardInput) {
        // The program runs with no arguments, and all of its input comes through standard input.
        ProcessStartInfo processStartInfo = new ProcessStartInfo {
            FileName = fileName,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        Process process = new Process {
            StartInfo = processStartInfo
        };

        process.Start();
        // WriteLine appends a newline, and closing the stream afterwards signals end of input to
        // the program.
        process.StandardInput.WriteLine(standardInput);
        process.StandardInput.Close();
        // Both outputs are read to the end before WaitForExit and then discarded. Neither the
        // output nor the exit code reaches the caller.
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
    }


    /// <summary>
    /// Set the VNC password
    /// </summary>
    /// <param name="password"></param>
    public void SetVncPassword (string password) {
        log.LogInformation("Setting VNC password");
        // CR and LF are stripped so chpasswd gets exactly one user:password line and the password
        // cannot start a second entry. A null password becomes an empty one.
        string cleanPassword = (password ?? string.Empty).Replace("\r", string.Empty).Replace("\n", string.Empty);
        ExecuteCommand("chpasswd", "vncuser:" + cleanPassword);
    }


    /// <summary>
    /// Set the hardware tags within the support center
    /// </summary>
    protected async Task SetHardwareTags (string serialNumber, IEnumerable<(string devicePath, string symbolicPath, string displayName)> outputs) {
        // Every failure in this method, missing variables included, is caught and logged, so
        // callers never see an exception from it.
        try {
            string? balenaApiKey = Environment.GetEnvironmentVariable("BALENA_API_KEY");
            string? deviceUUID = Environment.GetEnvironmentVariable("BALENA_DEVICE_UUID");

            // Fetch device
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, ApiUrl +
                         "/v6/device(uuid='" + deviceUUID + "')?$select=id");
            // The device is looked up by UUID only to get its numeric id for the tag queries.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", balenaApiKey);
            HttpResponseMessage response = await httpClient.SendAsync(request);
            string responseBody = await response.Content.ReadAsStringAsync();
            log.LogTrace("Device id data: {DeviceIdData}", responseBody);
            response.EnsureSuccessStatusCode();
            var balenaDeviceId = JsonConvert.DeserializeObject<BalenaDeviceResponse>(responseBody)!.Devices.First().Id;

            // Fetch device tag
            request = new HttpRequestMessage(HttpMethod.Get, $"{ApiUrl}/v6/device_tag?$filter=(tag_key%20eq%20'hw')%20and%20(device%20eq%20{balenaDeviceId})");
            // Looks up the device's hw tag; the response lists zero or more matching tags.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", balenaApiKey);
            response = await httpClient.SendAsync(request);
            responseBody = await response.Content.ReadAsStringAsync();
            log.LogTrace("Device tag data: {DeviceTagData}", responseBody);
            response.EnsureSuccessStatusCode();
            DeviceTagResponse balenaDeviceTagResponse = JsonConvert.DeserializeObject<DeviceTagResponse>(responseBody)!;

            // Each output becomes displayName@devicePath, joined with slashes. For example, Left
            // on /dev/ttyA and Right on /dev/ttyB give Left@/dev/ttyA/Right@/dev/ttyB.
            string outputString = string.Join("/", outputs.Select(x => x.displayName + "@" + x.devicePath));

            // Check if tag value needs updating
            string hardwareValue = "s=" + serialNumber;
            // With serial 123 and one output this becomes s=123, out=Left@/dev/ttyA; with no
            // outputs it is just s=123.
            if (!string.IsNullOrEmpty(outputString)) {
                hardwareValue += ", out=" + outputString;
            }

            // An existing tag is patched only when its value differs, so unchanged hardware causes
            // no write; otherwise a new hw tag is created for the device.
            if (balenaDeviceTagResponse.DeviceTags.Any()) {
                if (balenaDeviceTagResponse.DeviceTags.First().Value != hardwareValue) {

                    // Update device tag
                    BalenaDeviceTagUpdate tagUpdate = new BalenaDeviceTagUpdate() {
                        Value = hardwareValue
                    };
                    // The PATCH targets the tag through the same filter used in the lookup, not
                    // through a tag id.
                    request = new HttpRequestMessage(HttpMethod.Patch, $"{ApiUrl}/v6/device_tag?$filter=(tag_key%20eq%20'hw')%20and%20(device%20eq%20{balenaDeviceId})");
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", balenaApiKey);
                    request.Content = new StringContent(JsonConvert.SerializeObject(tagUpdate), Encoding.UTF8, "application/json");
                    response = await httpClient.SendAsync(request);
                    responseBody = await response.Content.ReadAsStringAsync();
                    log.LogInformation("Device tag update data: {DeviceTagUpdateData}", responseBody);
                    response.EnsureSuccessStatusCode();
                }
            }
            else {
                // Create device tag
                BalenaDeviceTagUpdate tagUpdate = new BalenaDeviceTagUpdate() {
                    DeviceId = balenaDeviceId,
                    Key = "hw",
                    Value = hardwareValue
                };
                // Creating the tag needs the device id and key as well as the value.
                request = new HttpRequestMessage(HttpMethod.Post, $"{ApiUrl}/v6/device_tag");
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", balenaApiKey);
                request.Content = new StringContent(JsonConvert.SerializeObject(tagUpdate), Encoding.UTF8, "application/json");
                response = await httpClient.SendAsync(request);
                responseBody = await response.Content.ReadAsStringAsync();
                log.LogInformation("Device tag update data: {DeviceTagUpdateData}", responseBody);
                response.EnsureSuccessStatusCode();
            }
        } catch (Exception tagException) {
            log.LogError(tagException, "Failed to set hardware tags: {Message}", tagException.Message);
        }
    }


    /// <summary>
    /// Check if the device is mounted
    /// </summary>
    /// <param name="deviceName">The device name</param>
    public override bool IsMounted (string deviceName) {
        // Find out if /dev/{deviceName} is already mounted
        ProcessStartInfo checkPsi = new() { 
            FileName = "/bin/findmnt",
            ArgumentList = { "-rno", "SOURCE,TARGET", "/dev/" + deviceName },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process check = Process.Start(checkPsi)!;
        // findmnt is run with the options -r, -n and -o SOURCE,TARGET for the device path, and its
        // output is not read.
        check.WaitForExit();
        // findmnt exits with 0 when a matching mount exists; any other code means the device is
        // not mounted or the check failed.
        return check.ExitCode == 0;
    }


    /// <summary>
    /// Mount the device
    /// </summary>
    /// <param name="deviceName">The device name</param>
    /// <param name="fileSystem">The file system type</param>
    public override bool MountDevice (string deviceName, string fileSystem) {
        // For example, sda1 with vfat runs mount -t vfat -o rw /dev/sda1 /mnt/storage-sda1. A null
        // file system passes an empty -t value.
        log.LogInformation("Mounting device {DeviceName} with file system {FileSystem}", deviceName, fileSystem);
        // Mount the device
        ProcessStartInfo mountPsi = new() {
            FileName = "/bin/mount",
            ArgumentList = { "-t", fileSystem ?? string.Empty, "-o", "rw", "/dev/" + deviceName, "/mnt/storage-" + deviceName },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        // Start mount process
        using Process mount = Process.Start(mountPsi)!;
        // The method waits for exit before reading the output, which is only logged when mounting
        // fails.
        mount.WaitForExit();
        string output = mount.StandardOutput.ReadToEnd();
        string errorText = mount.StandardError.ReadToEnd();
        if (mount.ExitCode != 0) {
            log.LogDebug("Mounting result {ExitCode}   Output {Output}   Error {ErrorText}", mount.ExitCode, output, errorText);
        }
        // Only exit code 0 counts as success.
        return mount.ExitCode == 0;
    }


    /// <summary>
    /// Unmount the device
    /// </summary>
    /// <param name="mountPoint">The mount point</param>
    public override bool UnmountDevice (string mountPoint) {
        // -f forces the unmount. A null mount point is passed as an empty argument.
        log.LogInformation("Unmounting device at {MountPoint}", mountPoint);
        // Unmount the device
        ProcessStartInfo unmountPsi = new() {
            FileName = "/bin/umount",
            ArgumentList = { "-f", mountPoint ?? string.Empty },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };

        // Start unmount process
        using Process unmount = Process.Start(unmountPsi)!;
        unmount.WaitForExit();
        string output = unmount.StandardOutput.ReadToEnd();
        string errorText = unmount.StandardError.ReadToEnd();
        if (unmount.ExitCode != 0) {
            log.LogDebug("Unmounting result {ExitCode}   Output {Output}   Error {ErrorText}", unmount.ExitCode, output, errorText);
        }
        // The result follows the same exit-code rule as MountDevice.
        return unmount.ExitCode == 0;
    }


    /// <summary>
    /// Handle user activity (not supported on this device)
    /// </summary>
    public override void UserActivity()
    {
        // Any call throws NotImplementedException.
        throw new NotImplementedException();
    }


    #region IIoManager

    /// <summary>
    /// Never neither emits nor completes, so subscribers to these streams receive nothing.
    /// </summary>
    public IObservable<bool> RotaryPress => Observable.Never<bool>();

    public IObservable<int> Rotate => Observable.Never<int>();

    public IObservable<bool> DisplayActive => Observable.Never<bool>();

    public IObservable<bool> DevicePlug => Observable.Never<bool>();

    /// <summary>
    /// No user activity is tracked, so the screen never locks for lack of it
    /// </summary>
    public TimeSpan TimeSinceLastUserActivity => TimeSpan.Zero;

    /// <summary>
    /// Reads always return 0 and writes are discarded.
    /// </summary>
    public byte CurrentBacklightBrightness { get => 0; set { } }

    /// <summary>
    /// These settings are only stored; nothing in this class reads them back.
    /// </summary>
    public byte BacklightBrightness { get; set; }

    public float FrontPanelLedBrightness { get; set; }

    public TimeSpan BacklightDuration1 { get; set; }

    public TimeSpan BacklightDuration2 { get; set; }

    public string[] OneWireDeviceIds => Array.Empty<string>();

    /// <summary>
    /// No external display is available, so this is always null.
    /// </summary>
    public IPixelDisplay ExternalDisplay => null!;

    public string HardwareModel => "Linux";

    /// <summary>
    /// Only the CPU temperature is available, and it is read through LinuxIoHelper.
    /// </summary>
    public Temperature? ReadBoardTemperature () => null;

    public Temperature? ReadCpuTemperature () => LinuxIoHelper.ReadCpuTemperature(log);

    /// <summary>
    /// Fan speed, fan target and fan state are all unknown.
    /// </summary>
    public (int?, int?, bool?) ReadFanData () => (null, null, null);

    /// <summary>
    /// Both chrony values are null.
    /// </summary>
    public Task<(string, string)> GetChronyStatus () => Task.FromResult<(string, string)>((null!, null!));

    /// <summary>
    /// The status contains only the host name and CPU temperature.
    /// </summary>
    public Task<DeviceStatus> GetDeviceStatus () =>
        Task.FromResult(new DeviceStatus { HostName = Environment.MachineName, CpuTemperature = ReadCpuTemperature() });

    public IList<SerialPortInfo> ListSerialPorts () => new List<SerialPortInfo>();

    public Task<IList<ConfigIssue>> VerifyGlobalConfig () => Task.FromResult<IList<ConfigIssue>>(new List<ConfigIssue>());

    /// <summary>
    /// This public overload takes a different tuple shape from the protected SetHardwareTags, which
    /// is the one that writes the hw tag, and it does nothing.
    /// </summary>
    public Task SetHardwareTags (IEnumerable<(string pixelOutputName, string rs485Type, string hardware)> outputs) => Task.CompletedTask;

    public Task Test (bool value) => Task.CompletedTask;

    public void SetFrontpanelLed (Color color) {
    }

    /// <summary>
    /// The blink request is only logged.
    /// </summary>
    public void SetBlink (bool value) {
        log.LogDebug("Set blink = {Value}", value);
    }

    public void SystemReady () {
    }

    public void SetupExternalDisplay (ExternalDisplays externalDisplayType) {
    }

    public void UpdateNtpSource (string ntpServer) {
    }

    #endregion
}
}
