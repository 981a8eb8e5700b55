using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace StandIns;

/// <summary>
/// `qsys [--port 1702]`: a Q-SYS core's External Control Protocol on 127.0.0.1 (commands end with LF, replies
/// with CRLF). Named controls, created when first named, hold a value whose position is the value clamped to
/// 0..1. sg: sr; cg name: cv; csv name value, csp name position; change groups per connection (cgc, cga,
/// cgd) with auto poll (cgsna id ms): the changed controls as cv lines, then cgpna; else bad_command.
/// </summary>
public static class QSys
{
    static readonly Regex Token = new("\"((?:[^\"\\\\]|\\\\.)*)\"|(\\S+)");
    static readonly Dictionary<string, double> controls = new();
    static readonly Dictionary<string, int> versions = new();
    static int version;

    public static async Task<int> Run(string[] args)
    {
        int port = int.Parse(Program.Option(args, "port", "1702"));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"Q-SYS stand-in ready on 127.0.0.1:{port}");
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    static async Task Serve(TcpClient client)
    {
        using var connection = client;
        var stream = client.GetStream();
        // change group id -> control name -> the version last reported
        var groups = new Dictionary<string, Dictionary<string, int>>();
        using var cts = new CancellationTokenSource();
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // Connections stay open however long they sit idle, while a Q-SYS core drops an ECP
            // connection after 60 seconds without a command.
            while (await reader.ReadLineAsync() is { } line)
            {
                string[] command = Token.Matches(line).Select(m => m.Groups[1].Success ? Regex.Unescape(m.Groups[1].Value) : m.Groups[2].Value).ToArray();
                if (command.Length > 0)
                    Console.WriteLine(line);
                lock (controls)
                {
                    switch (command)
                    {
                        case []:
                            break;
                        case ["sg"]:
                            Send(stream, "sr \"StandIn\" \"Core\" 1 1");
                            break;
                        case ["cg", var name]:
                            Send(stream, Cv(name));
                            break;
                        case ["csv" or "csp", var name, var text] when double.TryParse(text, CultureInfo.InvariantCulture, out double value):
                            controls[name] = command[0] == "csp" ? Math.Clamp(value, 0, 1) : value;
                            versions[name] = ++version;
                            break;
                        case ["cgc", var id]:
                            groups[id] = new();
                            break;
                        case ["cgd", var id]:
                            groups.Remove(id);
                            break;
                        case ["cga", var id, var name] when groups.TryGetValue(id, out var group):
                            group[name] = -1;
                            break;
                        case ["cgsna", var id, var text] when groups.TryGetValue(id, out var group) && int.TryParse(text, out int ms):
                            _ = Poll(stream, groups, id, ms, cts.Token);
                            break;
                        // Commands not listed here answer bad_command, among them the sa
                        // keep-alive that a Q-SYS core accepts.
                        default:
                            Send(stream, "bad_command");
                            break;
                    }
                }
            }
        }
        catch (IOException)
        {
        }
        cts.Cancel();
    }

    static async Task Poll(NetworkStream stream, Dictionary<string, Dictionary<string, int>> groups, string id, int ms, CancellationToken token)
    {
        var group = groups[id];
        while (!token.IsCancellationRequested)
        {
            lock (controls)
            {
                // Polling ends when the group is deleted or created anew
                if (groups.GetValueOrDefault(id) != group)
                    return;
                foreach (var name in group.Keys.ToList())
                {
                    if (versions.GetValueOrDefault(name) != group[name])
                    {
                        group[name] = versions.GetValueOrDefault(name);
                        Send(stream, Cv(name));
                    }
                }
                Send(stream, "cgpna");
            }
            await Task.Delay(ms, token).ContinueWith(_ => { });
        }
    }

    static string Cv(string name)
    {
        double value = controls.GetValueOrDefault(name);
        return FormattableString.Invariant($"cv \"{name}\" \"{value:0.##}\" {value} {Math.Clamp(value, 0, 1)}");
    }

    static void Send(NetworkStream stream, string line)
    {
        try
        {
            stream.Write(Encoding.UTF8.GetBytes(line + "\r\n"));
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
        }
    }
}
