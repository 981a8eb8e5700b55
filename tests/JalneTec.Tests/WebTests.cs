using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using JalneTec.RalriTia;
using Microsoft.AspNetCore.Builder;

namespace JalneTec.Tests;

/// <summary>
/// The web side as the program joins it (WebStartup) on a free port on 127.0.0.1, on a fresh data folder.
/// </summary>
public class WebTests : IAsyncLifetime
{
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
        Directory.Delete(dataFolder, true);
    }

    [Fact]
    public async Task ApiRefusesWithoutSignIn()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/ApiAccount")).StatusCode);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "no-such-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("/api/ApiAccount")).StatusCode);
    }

    /// <summary>
    /// A SignalR client (JSON protocol over a WebSocket) on the hub: sends the invocations, then
    /// returns the first message the server sends to the target
    /// </summary>
    private async Task<JsonElement> ReceiveFromHubAsync(string target, params string[] invocations)
    {
        using var ws = new ClientWebSocket();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await ws.ConnectAsync(new Uri(http.BaseAddress!.ToString().Replace("http", "ws") + "hub"), cts.Token);
        foreach (var message in new[] { "{\"protocol\":\"json\",\"version\":1}" }.Concat(invocations.Select(i => $"{{\"type\":1,\"target\":\"{i}\",\"arguments\":[]}}")))
            await ws.SendAsync(Encoding.UTF8.GetBytes(message + "\u001e"), WebSocketMessageType.Text, true, cts.Token);
        var buffer = new byte[1 << 20];
        var text = new StringBuilder();
        while (true)
        {
            var result = await ws.ReceiveAsync(buffer, cts.Token);
            text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            var records = text.ToString().Split('\u001e');
            foreach (var record in records[..^1])
            {
                var json = JsonDocument.Parse(record).RootElement;
                if (json.TryGetProperty("target", out var t) && t.GetString() == target)
                    return json.GetProperty("arguments")[0];
            }
            text.Clear().Append(records[^1]);
        }
    }
}
