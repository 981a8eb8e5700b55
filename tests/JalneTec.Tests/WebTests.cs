using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using JalneTec.RalriTia;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio.Contract;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using DataModel = JalneTec.RalriTia.DataModel;

namespace JalneTec.Tests;

// The URL triggers are static: another program host's trigger update would clear this one's
[CollectionDefinition("UrlTriggers", DisableParallelization = true)]
public class UrlTriggersCollection;

/// <summary>
/// The web side as the program joins it (WebStartup) on a free port on 127.0.0.1, on a fresh data folder.
/// </summary>
[Collection("UrlTriggers")]
public class WebTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets a new GUID-named folder.
    /// </summary>
    private readonly string dataFolder = Path.Combine(Path.GetTempPath(), "WebTests-" + Guid.NewGuid().ToString("n"));
    private WebApplication app = null!;
    private HttpClient http = null!;

    public async Task InitializeAsync()
    {
        app = WebStartup.Build([$"--DataFolder={dataFolder}", "--urls=http://127.0.0.1:0"]);
        await app.StartAsync();
        http = new HttpClient { BaseAddress = new Uri(app.Urls.First()), Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task DisposeAsync()
    {
        http.Dispose();
        await app.DisposeAsync();
        // Releases SQLite's pooled connections so none keeps the database file open when the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(dataFolder, true);
    }

    /// <summary>
    /// Throws if T is not registered, which fails the test at the call.
    /// </summary>
    private T Get<T>() where T : notnull => app.Services.GetRequiredService<T>();

    /// <summary>
    /// Nothing in the program issues user tokens: one is stored for a new user as a sign-in would
    /// </summary>
    private async Task<int> SignInAsync()
    {
        using var db = new DataModel.MainDbContext { DatabaseFolder = Get<IConfigManager>().CurrentHostConfig.DatabaseFolder };
        var token = new DataModel.UserToken { User = new() { Name = "Ann", Created = DateTimeOffset.UtcNow }, Token = "ann-token", Created = DateTimeOffset.UtcNow };
        db.UserToken.Add(token);
        await db.SaveChangesAsync();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "ann-token");
        // EF Core fills in the new user's generated key during SaveChangesAsync, so UserId is
        // valid here.
        return token.User.UserId;
    }

    private async Task<JsonElement> JsonAsync(HttpResponseMessage response)
    {
        // Checks the status before parsing, so an error body fails with the status rather than a
        // JSON mismatch.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>());
    }

    [Fact]
    public async Task ApiRefusesWithoutSignIn()
    {
        // A request with no Authorization header and one with an unknown token both get 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/ApiAccount")).StatusCode);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "no-such-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/ApiAccount")).StatusCode);
    }

    [Fact]
    public async Task ApiAccountsAreCreatedListedReadAndUpdatedAndTheAuditHasUserAndIp()
    {
        var userId = await SignInAsync();
        var created = (await JsonAsync(await http.PostAsJsonAsync("/api/ApiAccount", new { name = "Desk", remoteControl = true }))).GetProperty("data");
        var apiId = created.GetProperty("apiId").GetInt32();
        var key = created.GetProperty("apiKey").GetString()!;
        // Only the key's length is checked, not its content.
        Assert.Equal(44, key.Length);

        var list = await JsonAsync(await http.GetAsync("/api/ApiAccount"));
        Assert.Equal((1, "Desk"), (list.GetProperty("count").GetInt32(), list.GetProperty("items")[0].GetProperty("name").GetString()));
        // The PUT body renames the account and turns off remote control; the read below confirms
        // both.
        await JsonAsync(await http.PutAsJsonAsync("/api/ApiAccount/Api", new { apiId, name = "Booth", remoteControl = false }));

        // The new key signs in too
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", key);
        var read = (await JsonAsync(await http.GetAsync($"/api/ApiAccount/{apiId}"))).GetProperty("data");
        Assert.Equal(("Booth", false), (read.GetProperty("name").GetString(), read.GetProperty("remoteControl").GetBoolean()));
        // The key is returned only on creation, and never by a read.
        Assert.False(read.TryGetProperty("apiKey", out _));

        // An error comes back as ErrorResponse, with an error status
        var missing = await http.GetAsync("/api/ApiAccount/999");
        // An unknown id surfaces as 500, with a non-empty "error" field in the body.
        Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
        Assert.False(string.IsNullOrEmpty((await missing.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString()));

        // The last signed-in user's request left its user and IP for the audit
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "ann-token");
        await JsonAsync(await http.GetAsync("/api/ApiAccount"));
        // The PIN change happens outside any request, so the audit's user and IP must come from
        // the last signed-in request, Ann's from 127.0.0.1.
        await Get<IServerOperations>().SetNewPin(userId, "1234");
        var audit = (await Get<IServerOperations>().ListAudits(1)).Single();
        Assert.Equal((userId, "127.0.0.1"), (audit.UserId, audit.ClientIP));
    }

    /// <summary>
    /// Replaces the trigger set with one enabled REST trigger at the given path; action None lets
    /// the value rules be tested alone.
    /// </summary>
    private Task RegisterUrlTriggerAsync(string path, TriggerActionTypes action) => Get<IExtConnManager>().UpdateInputTriggerManagers(
        [new InputTrigger { InputTriggerId = 1, Enabled = true, Type = TriggerTypes.RestApi, Address = path, Action = new TriggerActionBase { Type = action } }]);

    [Theory]
    [InlineData("GET", "", null, HttpStatusCode.OK, "True")]
    [InlineData("GET", "?v=OFF", null, HttpStatusCode.OK, "False")]
    [InlineData("POST", "", "\"on\"", HttpStatusCode.OK, "True")]
    [InlineData("POST", "?v=1", "0", HttpStatusCode.OK, "False")]
    [InlineData("GET", "?v=maybe", null, HttpStatusCode.UnprocessableEntity, "Invalid")]
    [InlineData("POST", "", "2.5", HttpStatusCode.UnprocessableEntity, "Invalid")]
    [InlineData("POST", "", "{not json", HttpStatusCode.UnprocessableEntity, "Invalid")]
    public async Task UrlTriggerValueRules(string method, string query, string? body, HttpStatusCode status, string text)
    {
        await RegisterUrlTriggerAsync("/Trigger/Rules", TriggerActionTypes.None);
        // The request path differs in case from the registered one, so matching ignores case.
        var request = new HttpRequestMessage(new HttpMethod(method), "/trigger/RULES" + query);
        // In the "?v=1" row, the body "0" gives False, so a body value takes precedence over the
        // query value.
        if (body != null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        var response = await http.SendAsync(request);
        Assert.Equal(status, response.StatusCode);
        // The body names the parsed value, "True" or "False", or "Invalid" with status 422 for a
        // value that is neither, such as "maybe", 2.5 or malformed JSON.
        Assert.Contains(text, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UrlTriggerActsAndTheHubPushesTheServerState()
    {
        await RegisterUrlTriggerAsync("/mute", TriggerActionTypes.SetMasterMute);
        using var hub = await ConnectHubAsync();
        // Calling the trigger runs SetMasterMute, and the hub pushes the new server state with
        // masterMute true.
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/mute")).StatusCode);
        Assert.True((await ReceiveAsync(hub, "CurrentServerState")).GetProperty("masterMute").GetBoolean());
    }

    [Fact]
    public async Task HubPushesThePlayerStatusWhileACuePlays()
    {
        var cue = new Cue { Code = "C1", CueType = CueTypes.Snapshot };
        await Get<IServerOperations>().SaveCue(cue);
        // The cue's file is written into the cue folder so PlayCue has content to play.
        File.WriteAllText(Path.Combine(Get<IConfigManager>().CurrentHostConfig.CueFolder, Cue.GetCueFileName(cue.CueId, cue.CueType)), "{\"1\":\"CgsM\"}");
        using var hub = await ConnectHubAsync();
        await Get<IStorageManager>().PlayCue(cue.CueId, 0);
        // Earlier PlayerStatus messages may still show the player inactive, so they are skipped;
        // each wait is bounded by ReceiveAsync's 10 s.
        while (!(await ReceiveAsync(hub, "PlayerStatus")).GetProperty("playerActive").GetBoolean()) { }
    }

    [Fact]
    public async Task HubSendsTheMetronomeBeatsAfterJoiningItsGroup()
    {
        using var hub = await ConnectHubAsync("JoinMetronome");
        // The first beat after joining the group has beatNumber 1.
        Assert.Equal(1, (await ReceiveAsync(hub, "MetronomeBeat")).GetProperty("beatNumber").GetInt32());
    }

    /// <summary>
    /// A SignalR client (JSON protocol over a WebSocket) on the hub, having sent the invocations
    /// </summary>
    private async Task<ClientWebSocket> ConnectHubAsync(params string[] invocations)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(http.BaseAddress!.ToString().Replace("http", "ws") + "hub"), default);
        // The handshake goes first; each invocation is of type 1 and uses its own target name as
        // its id, so it gets a completion.
        foreach (var message in invocations.Select(i => $"{{\"type\":1,\"target\":\"{i}\",\"arguments\":[],\"invocationId\":\"{i}\"}}").Prepend("{\"protocol\":\"json\",\"version\":1}"))
            await ws.SendAsync(Encoding.UTF8.GetBytes(message + "\u001e"), WebSocketMessageType.Text, true, default);
        // The handshake, then the invocations' completions
        for (var replies = 0; replies <= invocations.Length; replies += (await ReceiveRecordsAsync(ws)).Length) { }
        return ws;
    }

    /// <summary>
    /// The first argument of the next message the server sends to the target (waits at most 10 s)
    /// </summary>
    private static async Task<JsonElement> ReceiveAsync(WebSocket ws, string target)
    {
        // One timeout covers the whole wait, however many unrelated messages, such as pings,
        // arrive first.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            foreach (var json in await ReceiveRecordsAsync(ws, cts.Token))
                if (json.TryGetProperty("target", out var t) && t.GetString() == target)
                    return json.GetProperty("arguments")[0];
        }
    }

    private static async Task<JsonElement[]> ReceiveRecordsAsync(WebSocket ws, CancellationToken token = default)
    {
        // 1 MiB per read; a message longer than that is gathered across several reads.
        var buffer = new byte[1 << 20];
        var text = new StringBuilder();
        do
        {
            var result = await ws.ReceiveAsync(buffer, token);
            text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }
        while (text[^1] != '\u001e');
        // One read can carry several records; splitting on the separator and dropping empty
        // entries gives one JSON element per record.
        return text.ToString().Split('\u001e', StringSplitOptions.RemoveEmptyEntries).Select(r => JsonDocument.Parse(r).RootElement).ToArray();
    }
}
