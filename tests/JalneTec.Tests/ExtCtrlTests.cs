using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Text;
using JalneTec.RalriTia;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace JalneTec.Tests;

/// <summary>
/// The external DSP managers as the program creates them, against the stand-ins on the managers' fixed ports
/// (Symetrix 48631, Q-SYS 1702: the tests of this class run one at a time)
/// </summary>
public class ExtCtrlTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, because xUnit creates a new instance per test;
    /// Dispose removes the folder with everything the app wrote into it.
    /// </summary>
    private readonly string dataFolder = Directory.CreateTempSubdirectory("ExtCtrlTests-").FullName;

    public void Dispose() => Directory.Delete(dataFolder, true);

    private WebApplication Start(ExternalControlTypes type)
    {
        // The config subfolder must exist before the file is written. The raw string's double
        // braces mark interpolation, so the enum name is written into ExternalControlType.
        Directory.CreateDirectory(Path.Combine(dataFolder, "config"));
        File.WriteAllText(Path.Combine(dataFolder, "config", "host-config.json"),
            $$"""{ "ExternalControlType": "{{type}}", "SymetrixServer": "127.0.0.1", "QSysDspServer": "127.0.0.1" }""");
        // The data folder goes in on the command line, so the app reads the config written just
        // above.
        return WebStartup.Build([$"--DataFolder={dataFolder}"]);
    }

    private static async Task WaitForAsync(Func<bool> condition)
    {
        // Polls at most 200 times, 50 ms apart, which is about 10 s in all.
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        // A final check: a condition that turns true during the last wait still passes, and one
        // that never does fails here.
        Assert.True(condition());
    }

    /// <summary>
    /// The lines a stream brings, split on CR or LF as they come (a StreamReader waits for the byte after a CR)
    /// </summary>
    private static async IAsyncEnumerable<string> LinesAsync(Stream stream, [EnumeratorCancellation] CancellationToken token = default)
    {
        var buffer = new byte[4096];
        var line = new StringBuilder();
        int length;
        // A partial line stays in the builder across reads. A last line with no CR or LF before
        // the stream ends is not yielded.
        while ((length = await stream.ReadAsync(buffer, token)) > 0)
        {
            foreach (char c in Encoding.ASCII.GetString(buffer, 0, length))
            {
                // Empty lines are skipped, so CR LF yields one line rather than a line followed by
                // an empty one.
                if (c is not ('\r' or '\n'))
                    line.Append(c);
                else if (line.Length > 0)
                {
                    yield return line.ToString();
                    line.Clear();
                }
            }
        }
    }

    private static async Task ReadUntilAsync(Stream stream, params string[] lines)
    {
        // Order does not matter, and a line expected twice only has to arrive once.
        var missing = lines.ToHashSet();
        // After 10 s the token cancels the pending read, which ends the test with a cancellation.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await foreach (var line in LinesAsync(stream, timeout.Token))
            if (missing.Remove(line) && missing.Count == 0)
                return;
        // Reached only when the stream ends first; the assertion then lists the lines that never
        // came.
        Assert.Empty(missing);
    }

    private static Task SendAsync(TcpClient client, string text) => client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    /// <summary>
    /// Wraps the given controls in one page, code P1, with a single section.
    /// </summary>
    private static Settings OnePage(params Control[] controls) => new() { Pages = [new Page { Code = "P1", Sections = [new Section { Controls = [.. controls] }] }] };

    [Fact]
    public async Task SymetrixFromTheStartReadsSetsAndFollowsTheDsp()
    {
        using var hosts = new StandInHosts();
        // Starts the StandInHosts process with the symetrix argument and returns once its output
        // shows "ready".
        await hosts.StartAsync("dotnet", [StandInHosts.StandIns, "symetrix"], "ready");
        using var dsp = new TcpClient("127.0.0.1", 48631);
        // Control 3 is set on the DSP side before the app exists, so the value the manager later
        // reports must come from reading the DSP.
        await SendAsync(dsp, "CS 3 21845\r");

        await using var app = Start(ExternalControlTypes.Symetrix);
        // Once the app's PUR request appears in the process output, the app has connected.
        await WaitForAsync(() => { lock (hosts.Output) return hosts.Output.Contains("PUR"); });
        var manager = app.Services.GetRequiredService<SymetrixManager>();
        await app.Services.GetRequiredService<IStorageManager>().SavePluginSettings("SYMETRIX",
            OnePage(new Control { ControlId = "1", ControlType = ControlTypes.Level }, new Control { ControlId = "3", ControlType = ControlTypes.Discrete, SelectorValue = 21845 }));
        // Control 1 was never set, so it reads 0. Waiting on both controls covers the read that
        // follows saving the settings.
        await WaitForAsync(() => manager.GetControlData("3")?.Value == 21845 && manager.GetControlData("1")?.Value == 0);

        // Sets go out as #id=value lines with five-digit ids. A level of 0.25 is expected as
        // 16384, the whole number nearest to 0.25 × 65535 = 16383.75. Control 2 is in no saved
        // page, yet its level is still sent.
        manager.SetValue("4", "65535");
        manager.SetLevel("1", 0.25);
        manager.SetLevel("2", 0.25);
        await ReadUntilAsync(dsp.GetStream(), "#00004=65535", "#00001=16384", "#00002=16384");

        // Subscribing before the peer sends the change keeps the update from being missed.
        var update = manager.ControlDataUpdated.FirstAsync(x => x.controlId == "3").Timeout(TimeSpan.FromSeconds(10)).ToTask();
        await SendAsync(dsp, "CS 3 43690\r");
        Assert.Equal(43690, (await update).data.Value);
    }

    [Fact]
    public async Task SymetrixRepliesAckNakAndValuesAreParsed()
    {
        // The test holds the DSP port itself, so the app connects to this listener, and each reply
        // is scripted from the line received.
        var listener = new TcpListener(IPAddress.Loopback, 48631);
        listener.Start();
        try
        {
            await using var app = Start(ExternalControlTypes.Symetrix);
            var manager = app.Services.GetRequiredService<SymetrixManager>();
            using var dsp = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var received = new List<string>();
            // Records every line the app sends until the connection closes; the task is not
            // awaited.
            _ = Task.Run(async () =>
            {
                await foreach (var line in LinesAsync(dsp.GetStream()))
                {
                    lock (received)
                        received.Add(line);
                    // an error (NAK) answers RI; the PUR and NOP replies carry pushed (#id=val) and plain (id val) values
                    string? reply = line switch
                    {
                        "RI" => "NAK",
                        "PUR" => "#00007=00123\rACK",
                        "NOP" => "8 456\r#00000=5\r#x=1\rACK",
                        _ when line.StartsWith("CSQ") => null,
                        _ => "ACK",
                    };
                    // CSQ sets get no reply at all.
                    if (reply != null)
                        await SendAsync(dsp, reply + "\r");
                }
            });

            // Control 8 comes only from the plain "8 456" line in the NOP reply.
            await WaitForAsync(() => manager.GetControlData("8") != null);
            // The pushed #00007=00123 line gives the value 123, its text without the leading
            // zeros, and a position of 123 / 65535.
            Assert.Equal((123, "123", 123.0 / ushort.MaxValue), (manager.GetControlData("7")!.Value, manager.GetControlData("7")!.StringValue, manager.GetControlData("7")!.Position));
            Assert.Equal(456, manager.GetControlData("8")!.Value);
            // The reply's #00000=5 line leaves no control 0 behind.
            Assert.Null(manager.GetControlData("0"));

            // a pushed control is not read back after a set, a plainly read one is
            manager.SetValue("7", "1");
            // The set of 8 is followed by a GS2 read; control 7, known from a pushed line, gets
            // none.
            manager.SetValue("8", "2");
            await WaitForAsync(() => { lock (received) return received.Contains("GS2 8"); });
            lock (received)
            {
                Assert.Contains("CSQ 7 1", received);
                Assert.DoesNotContain("GS2 7", received);
            }
        }
        finally
        {
            // Stopping frees port 48631 for the next test, even after a failure.
            listener.Stop();
        }
    }

    [Fact]
    public async Task QSysFromTheStartReadsSetsAndFollowsTheCore()
    {
        using var hosts = new StandInHosts();
        // Same process as the Symetrix test, started with the qsys argument, listening on 1702.
        await hosts.StartAsync("dotnet", [StandInHosts.StandIns, "qsys"], "ready");
        using var core = new TcpClient("127.0.0.1", 1702);
        // Mute is set on the core before the app starts, so the later value 1 shows the app read
        // it.
        await SendAsync(core, "csv Mute 1\n");

        await using var app = Start(ExternalControlTypes.QSys);
        // The app's cgsna request with these arguments appearing in the output shows that it is
        // polling.
        await WaitForAsync(() => { lock (hosts.Output) return hosts.Output.Contains("cgsna 1 200"); });
        var manager = app.Services.GetRequiredService<QSysManager>();
        await app.Services.GetRequiredService<IStorageManager>().SavePluginSettings("QSYS",
            OnePage(new Control { ControlId = "Mute", ControlType = ControlTypes.ToggleButton }, new Control { ControlId = "Main Gain", ControlType = ControlTypes.Level }));
        await WaitForAsync(() => manager.GetControlData("Mute")?.Value == 1 && manager.GetControlData("Main Gain") != null);

        // FalseValue is the manager's text for the off state; the wait below expects it to read
        // back as 0.
        manager.SetValue("Mute", manager.FalseValue!);
        manager.SetLevel("Main Gain", 0.25);
        // the core's poll writes each control's line apart: wait for both, or a late 0.25 is taken for the update below
        await WaitForAsync(() => manager.GetControlData("Mute")?.Value == 0 && manager.GetControlData("Main Gain") is { Position: 0.25, StringValue: "0.25" });

        var update = manager.ControlDataUpdated.FirstAsync(x => x.controlId == "Main Gain").Timeout(TimeSpan.FromSeconds(10)).ToTask();
        // The control name is quoted because it contains a space.
        await SendAsync(core, "csp \"Main Gain\" 0.75\n");
        Assert.Equal(0.75, (await update).data.Position);
    }
}
