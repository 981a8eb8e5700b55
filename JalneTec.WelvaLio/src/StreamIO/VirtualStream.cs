/*
 * SendDmx forwards slices of the outgoing channel data to sender callbacks registered through
 * AddOutput. Each registration gives an offset and channel count into the data, an optional cap on
 * calls per second, and the callback. Registrations live in a concurrent bag that ClearOutputs
 * empties. Descriptive properties return fixed values, statistics are always null, and TestPort
 * completes at once.
 */
using System.Collections.Concurrent;
using System.Net;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio.StreamIO;

public class VirtualStream : BaseStream, IDmxCommunication
{
    private readonly ILogger log;

    public string Name => "Virtual";

    public byte DefaultSendPriority { get => 0; set { } }

    public bool SupportsSendPriority => false;

    public StreamPortTypes PortType { get; private set; }

    public string Manufacturer => "DMX Core";

    public string Model => "Virtual";

    public bool Operational => true;

    public int? SubPortCount => null;

    public string PortId => "0";

    public string DeviceId => "0";

    public bool SupportsUniverseId => false;

    private readonly ConcurrentBag<OutputMapping> outputMappings = [];

    public VirtualStream(
        ILoggerFactory loggerFactory,
        StreamPortTypes streamPortType)
    {
        log = loggerFactory.CreateLogger<VirtualStream>();
        this.PortType = streamPortType;
    }

    public void Dispose()
    {
    }

    public SendStatistics? GetOutputStatistics(bool reset)
    {
        return null;
    }

    public void ClearOutputs()
    {
        outputMappings.Clear();
    }

    public void AddOutput(int needChannels, int channelOffset, int maxCallsPerSecond, Func<ReadOnlyMemory<byte>, Task<bool>> sender)
    {
        outputMappings.Add(new OutputMapping
        {
            MaxCallsPerSecond = maxCallsPerSecond,
            NeedChannels = needChannels,
            ChannelOffset = channelOffset,
            Sender = sender
        });
    }

    /// <summary>
    /// Per-callback state: LastData holds the slice the sender last accepted, and LastSendWatch
    /// times the gap since that accepted send.
    /// </summary>
    protected class OutputMapping
    {
        public byte[]? LastData { get; set; }
        public int NeedChannels { get; set; }
        public int ChannelOffset { get; set; }
        public Func<ReadOnlyMemory<byte>, Task<bool>> Sender { get; set; } = default!;
        public int MaxCallsPerSecond { get; set; }
        public System.Diagnostics.Stopwatch LastSendWatch { get; } = new System.Diagnostics.Stopwatch();
    }

    public override async Task SendDmx(
        Milliseconds timestampMS,
        IPAddress? destination,
        int universeIdOrSubPort,
        ReadOnlyMemory<byte> data,
        OutputFrameTypes outputFrameType,
        DmxDebugData? debugData = null,
        byte? priority = null,
        int syncAddress = 0,
        OutputProtocols? protocol = null)
    {
        foreach (var outputMapping in outputMappings)
        {
            // A mapping is skipped when it asks for no channels or its window runs past the data,
            // e.g. offset 500 with 20 channels needs at least 520 bytes.
            if (outputMapping.NeedChannels > 0 && outputMapping.ChannelOffset + outputMapping.NeedChannels <= data.Length)
            {
                if (outputMapping.MaxCallsPerSecond > 0)
                {
                    // Minimum gap between sends in milliseconds, so 40 calls per second gives 25
                    // ms; a stopwatch that never ran means no prior send, so the first slice
                    // passes.
                    var deltaTime = 1000.0 / outputMapping.MaxCallsPerSecond;

                    if (outputMapping.LastSendWatch.IsRunning)
                    {
                        if (outputMapping.LastSendWatch.ElapsedMilliseconds < deltaTime)
                        {
                            continue;
                        }
                    }
                }

                var newData = data.Slice(outputMapping.ChannelOffset, outputMapping.NeedChannels);

                // Data identical to the last accepted slice is not resent, so a steady universe
                // triggers no callbacks.
                if (outputMapping.LastData is null || !newData.Span.SequenceEqual(outputMapping.LastData))
                {
                    // Timer and cached data update only when the sender returns true, so a refused
                    // slice is offered again on the next call even if unchanged.
                    if (await outputMapping.Sender(newData))
                    {
                        outputMapping.LastSendWatch.Restart();

                        if (outputMapping.LastData == null ||
                            outputMapping.LastData.Length != newData.Length)
                        {
                            // The cache buffer is reallocated only when its length differs,
                            // otherwise it is overwritten in place.
                            outputMapping.LastData = new byte[newData.Length];
                        }

                        newData.CopyTo(outputMapping.LastData);
                    }
                }
            }
        }
    }

    public string GetOutputKey(StreamOutputKeyParameters portConfig)
    {
        return $"{portConfig.OutputType}:{portConfig.OutputProtocol}:{portConfig.DestinationAddress}";
    }

    public Task TestPort()
    {
        return Task.CompletedTask;
    }
}
