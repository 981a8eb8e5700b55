using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns;

/// <summary>
/// `balena [--port N] [--uuid U] [--commit C]`: the Balena supervisor (/v1, /v2, key in `apikey=`), the cloud
/// API (/v6, `Bearer` key) and the Snap store info endpoint (/v2/snaps/info/ralritia) on http://127.0.0.1:N,
/// answering from one device (app 1001), its releases and tags. Keys: `supervisor-key` and `api-key`.
/// GET /standin/state shows the state and what was asked of it. An update moves the device to its target
/// release.
/// </summary>
public static class Balena
{
    const long AppId = 1001, DeviceId = 4242;
    static readonly object gate = new();
    static string uuid = "", runningCommit = "", hostname = "";
    static long? targetRelease;
    static string? hwTag;
    static readonly List<string> events = new();
    static readonly JArray releases = JArray.Parse("""
        [
          { "id": 101, "commit": "c101", "semver": "1.0.0", "revision": 0, "env": "prod", "status": "success", "is_invalidated": false, "created_at": "2024-01-10T10:00:00Z" },
          { "id": 102, "commit": "c102", "semver": "1.1.0", "revision": 0, "env": "prod", "status": "success", "is_invalidated": false, "created_at": "2024-03-01T10:00:00Z" },
          { "id": 103, "commit": "c103", "semver": "1.2.0", "revision": 1, "env": "prod", "status": "success", "is_invalidated": false, "created_at": "2024-05-01T10:00:00Z" },
          { "id": 104, "commit": "c104", "semver": "1.3.0", "revision": 0, "env": "dev", "status": "success", "is_invalidated": false, "created_at": "2024-06-01T10:00:00Z" },
          { "id": 105, "commit": "c105", "semver": "1.2.1", "revision": 0, "env": "prod", "status": "success", "is_invalidated": true, "created_at": "2024-05-15T10:00:00Z" },
          { "id": 106, "commit": "c106", "semver": "1.2.2", "revision": 0, "env": "prod", "status": "failed", "is_invalidated": false, "created_at": "2024-05-20T10:00:00Z" }
        ]
        """);
    const string SnapInfo = """
        { "name": "ralritia", "channel-map": [
          { "version": "1.4.0", "channel": { "architecture": "amd64", "name": "stable", "risk": "stable", "track": "latest", "released-at": "2024-04-01T08:00:00.000000+00:00" } },
          { "version": "1.5.0", "channel": { "architecture": "amd64", "name": "candidate", "risk": "candidate", "track": "latest", "released-at": "2024-05-01T08:00:00.000000+00:00" } },
          { "version": "1.6.0-dev", "channel": { "architecture": "amd64", "name": "edge", "risk": "edge", "track": "latest", "released-at": "2024-06-01T08:00:00.000000+00:00" } },
          { "version": "1.4.0", "channel": { "architecture": "arm64", "name": "stable", "risk": "stable", "track": "latest", "released-at": "2024-04-02T08:00:00.000000+00:00" } },
          { "version": "1.5.0", "channel": { "architecture": "arm64", "name": "candidate", "risk": "candidate", "track": "latest", "released-at": "2024-05-02T08:00:00.000000+00:00" } },
          { "version": "1.3.0", "channel": { "architecture": "armhf", "name": "stable", "risk": "stable", "track": "latest", "released-at": "2024-03-02T08:00:00.000000+00:00" } }
        ] }
        """;

    public static async Task<int> Run(string[] args)
    {
        string port = Program.Option(args, "port", "48484");
        uuid = Program.Option(args, "uuid", "0123456789abcdef0123456789abcdef");
        runningCommit = Program.Option(args, "commit", "c102");
        hostname = uuid[..7];

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Balena stand-in ready on http://127.0.0.1:{port}");
        while (true)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            _ = Task.Run(() => Handle(context));
        }
    }

    static void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string body = new StreamReader(request.InputStream).ReadToEnd();
        string path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
        string filter = request.QueryString["$filter"] ?? "";
        string method = request.HttpMethod;
        int status = 200;
        object? reply;
        lock (gate)
        {
            events.Add($"{method} {path}");
            // Supervisor calls pass only with the key in the apikey query parameter, though the
            // real supervisor also takes it as a Bearer Authorization header.
            bool cloud = path.StartsWith("/v6/");
            if (path == "/standin/state")
            {
                reply = new { uuid, runningCommit, hostname, targetRelease, hwTag, events };
            }
            else if (path == "/v2/snaps/info/ralritia")
            {
                (status, reply) = request.Headers["Snap-Device-Series"] == "16" ? (200, JObject.Parse(SnapInfo)) : (400, Error("missing Snap-Device-Series"));
            }
            else if (cloud ? request.Headers["Authorization"] != "Bearer api-key" : request.QueryString["apikey"] != "supervisor-key")
            {
                (status, reply) = (401, Error("Unauthorized"));
            }
            else
            {
                (status, reply) = cloud ? Cloud(method, path, filter, body) : Supervisor(method, path, body);
            }
        }

        byte[] bytes = reply is null ? [] : Encoding.UTF8.GetBytes(reply as string ?? JsonConvert.SerializeObject(reply));
        context.Response.StatusCode = status;
        context.Response.ContentType = reply is string ? "text/plain" : "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    static object Error(string message) => new { status = "failed", message };

    static (int, object?) Supervisor(string method, string path, string body)
    {
        switch (method, path)
        {
            case ("GET", "/v1/device"):
                // The versions and the Idle status are fixed, and the reply has fewer fields than
                // the real supervisor's /v1/device reply.
                return (200, new { api_port = 48484, os_version = "balenaOS 5.3.0", supervisor_version = "16.4.0", status = "Idle", commit = runningCommit });
            case ("GET", "/v2/device/name"):
                return (200, new { status = "success", deviceName = "stand-in-device" });
            case ("GET", "/v2/device/vpn"):
                return (200, new { status = "success", vpn = new { enabled = true, connected = false } });
            case ("GET", "/v2/device/tags"):
                return (200, new { status = "success", tags = DeviceTags().Select(x => new { name = x.Key, value = x.Value }) });
            case ("GET", "/v1/device/host-config"):
                return (200, new { network = new { hostname } });
            case ("PATCH", "/v1/device/host-config"):
                hostname = (string?)JObject.Parse(body)["network"]?["hostname"] ?? hostname;
                return (200, "OK");
            case ("POST", "/v1/update"):
                // The supervisor fetches the target state: the device then runs its target release
                if (targetRelease != null)
                {
                    // The switch is instant here, while the real supervisor answers first and then
                    // downloads and starts the release in the background.
                    runningCommit = (string)releases.First(x => (long)x["id"]! == targetRelease)["commit"]!;
                }
                return (204, null);
            case ("POST", "/v1/shutdown"):
            case ("POST", "/v1/reboot"):
                return (202, new { Data = "OK", Error = (string?)null });
            case ("POST", $"/v2/applications/1001/restart-service"):
                return (string?)JObject.Parse(body)["serviceName"] == "main" ? (200, "OK") : (404, Error("Service not found"));
            case ("GET", "/v2/applications/1001/state"):
                return (200, new { local = new { }, dependent = new { }, commit = runningCommit });
            default:
                return (404, Error("Not found"));
        }
    }

    static (int, object?) Cloud(string method, string path, string filter, string body)
    {
        if (method == "GET" && path == "/v6/device")
        {
            // The OData filter is compared as this exact text, where the real cloud API parses any
            // filter expression.
            bool match = filter == $"uuid eq '{uuid}'";
            return (200, new { d = match ? new[] { Device() } : [] });
        }
        if (method == "GET" && path == $"/v6/device(uuid='{uuid}')")
        {
            return (200, new { d = new[] { new { id = DeviceId } } });
        }
        if (method == "PATCH" && path == $"/v6/device({DeviceId})")
        {
            long release = (long)JObject.Parse(body)["should_be_running__release"]!;
            if (!releases.Any(x => (long)x["id"]! == release))
            {
                return (400, "Invalid release");
            }
            targetRelease = release;
            return (200, "OK");
        }
        if (method == "GET" && path == "/v6/release")
        {
            // The query's $top, $orderby and $select are never read here, though the real API
            // applies them.
            return (200, new { d = Releases(filter).Select(Release) });
        }
        bool hwFilter = filter == $"(tag_key eq 'hw') and (device eq {DeviceId})";
        if (method == "GET" && path == "/v6/device_tag" && hwFilter)
        {
            return (200, new { d = hwTag == null ? [] : new[] { new { tag_key = "hw", value = hwTag } } });
        }
        if (method == "PATCH" && path == "/v6/device_tag" && hwFilter)
        {
            hwTag = (string?)JObject.Parse(body)["value"];
            return (200, "OK");
        }
        if (method == "POST" && path == "/v6/device_tag")
        {
            JObject tag = JObject.Parse(body);
            if ((long?)tag["device"] != DeviceId || (string?)tag["tag_key"] != "hw" || hwTag != null)
            {
                return (409, "Unique key constraint violated");
            }
            hwTag = (string?)tag["value"];
            return (201, tag);
        }
        return (404, "Not found");
    }

    static Dictionary<string, string> DeviceTags() => new() { ["env"] = "prod", ["lic"] = "" };

    static object Device() => new
    {
        id = DeviceId,
        belongs_to__application = new Dictionary<string, long> { ["__id"] = AppId },
        should_be_running__release = targetRelease == null ? null : new Dictionary<string, long?> { ["__id"] = targetRelease },
        is_running__release = releases.Where(x => (string)x["commit"]! == runningCommit).Select(Release),
    };

    /// <summary>
    /// The releases an OData filter of the program's form selects, newest first, at most $top=7
    /// </summary>
    static IEnumerable<JToken> Releases(string filter)
    {
        Match commit = Regex.Match(filter, @"^commit eq '(\w+)'$");
        if (commit.Success)
        {
            return releases.Where(x => (string)x["commit"]! == commit.Groups[1].Value);
        }
        Match app = Regex.Match(filter, @"\(belongs_to__application eq (\d+)\) and \(is_invalidated eq false\) and \(status eq 'success'\)");
        Match env = Regex.Match(filter, @"release_tag/any\(rt:\(tag_key eq 'env'\) and \(value eq '(\w+)'\)\)");
        if (!app.Success || long.Parse(app.Groups[1].Value) != AppId)
        {
            return [];
        }
        return releases
            .Where(x => !(bool)x["is_invalidated"]! && (string)x["status"]! == "success")
            .Where(x => !env.Success || (string)x["env"]! == env.Groups[1].Value)
            .OrderByDescending(x => (DateTime)x["created_at"]!)
            .Take(7);
    }

    static object Release(JToken x) => new
    {
        id = (long)x["id"]!,
        commit = (string)x["commit"]!,
        is_finalized_at__date = (DateTime)x["created_at"]!,
        known_issue_list = (string?)null,
        note = $"Release {x["semver"]}",
        semver = (string)x["semver"]!,
        revision = (int)x["revision"]!,
    };
}
