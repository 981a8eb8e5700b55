using System.Text;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// Payload triggers of the UDP and TCP listeners and the TCP connector. Each received line
/// (white space around it ignored) that equals a registered payload fires its trigger: true for a
/// start payload, false for a stop payload.
/// </summary>
internal abstract class PayloadTriggerListener : IDisposable
{
    protected readonly ILogger log;
    private readonly List<(string Payload, TriggerInstance Instance, bool IsStart)> triggers = [];

    protected PayloadTriggerListener(ILogger logger)
    {
        log = logger;
    }

    public void AddTrigger(string payload, TriggerInstance inputTrigger, bool isStart)
    {
        lock (triggers)
            triggers.Add((payload.Trim(), inputTrigger, isStart));
    }

    public void ClearTriggers()
    {
        lock (triggers)
            triggers.Clear();
    }

    protected async Task ProcessReceivedData(byte[] data)
    {
        List<(string Payload, TriggerInstance Instance, bool IsStart)> current;
        lock (triggers)
            current = [.. triggers];

        var lines = Encoding.UTF8.GetString(data).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            foreach (var trigger in current.Where(x => x.Payload == line))
            {
                try
                {
                    await trigger.Instance.Action(trigger.Instance.Id, trigger.IsStart);
                    trigger.Instance.InjectReceivedData.OnNext((trigger.IsStart, line));
                }
                catch (Exception ex)
                {
                    log.LogWarning(ex, "Trigger {Id} failed on payload {Payload}: {Message}", trigger.Instance.Id, line, ex.Message);
                }
            }
        }
    }

    public abstract void Dispose();
}
