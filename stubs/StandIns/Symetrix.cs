using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIns;

/// <summary>
/// `symetrix [--port 48631]`: a Symetrix DSP's text control protocol on 127.0.0.1 (commands end with CR).
/// RI, EH, SQ, NOP: ACK; CS id val: ACK; CSQ id val: quiet; GS2 id: "id val"; PUR: "#id=val" for each control set so far,
/// then ACK; else NAK. Controls are 0..65535, 0 until set; every change is pushed to all clients as "#id=val".
/// </summary>
public static class Symetrix
{
    static readonly Dictionary<int, int> controls = new();
    static readonly List<NetworkStream> clients = new();

    public static async Task<int> Run(string[] args)
    {
        int port = int.Parse(Program.Option(args, "port", "48631"));
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"Symetrix stand-in ready on 127.0.0.1:{port}");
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
        lock (controls)
            clients.Add(stream);
        try
        {
            // Split on CR or LF as they come (a reader would wait for the byte after a CR)
            var buffer = new byte[1024];
            var line = new StringBuilder();
            int length;
            while ((length = await stream.ReadAsync(buffer)) > 0)
            {
                foreach (char c in Encoding.ASCII.GetString(buffer, 0, length))
                {
                    if (c is not ('\r' or '\n'))
                    {
                        line.Append(c);
                        continue;
                    }
                    if (line.ToString().Trim() is not "" and var command)
                        Console.WriteLine(command);
                    lock (controls)
                        Reply(stream, line.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    line.Clear();
                }
            }
        }
        catch (IOException)
        {
        }
        lock (controls)
            clients.Remove(stream);
    }

    static void Reply(NetworkStream stream, string[] command)
    {
        switch (command)
        {
            case []:
                return;
            case ["RI"]:
                Send(stream, "Symetrix stand-in");
                break;
            case ["EH" or "SQ", _] or ["NOP"]:
                Send(stream, "ACK");
                break;
            case ["PUR"]:
                foreach (var (id, value) in controls)
                    Send(stream, $"#{id:D5}={value:D5}");
                Send(stream, "ACK");
                break;
            case ["GS2", var id] when int.TryParse(id, out int controlId):
                Send(stream, $"{controlId} {controls.GetValueOrDefault(controlId)}");
                break;
            case ["CS" or "CSQ", var id, var text] when int.TryParse(id, out int controlId) && int.TryParse(text, out int value) && value is >= 0 and <= 65535:
                if (command[0] == "CS")
                    Send(stream, "ACK");
                controls[controlId] = value;
                foreach (var client in clients)
                    Send(client, $"#{controlId:D5}={value:D5}");
                break;
            default:
                Send(stream, "NAK");
                break;
        }
    }

    static void Send(NetworkStream stream, string line)
    {
        try
        {
            stream.Write(Encoding.ASCII.GetBytes(line + "\r"));
        }
        catch (IOException)
        {
        }
    }
}
