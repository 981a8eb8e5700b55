using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

/// <summary>
/// Writes frames to the file writer: optional data and timestamp transforms, then the cosmos id
/// mapping; a sync packet follows every frame when asked for or when the source had sync.
/// Universes get their header on first use (the analyzer's up front) and a footer in WriteOutput.
/// </summary>
public class OutputWriter(ITransformData? dataTransform, ITransformTimestamp? timestampTransform, bool addSyncFrames,
    IDictionary<int, int>? cosmosIdMapping, Analyzer? analyzer) : IOutputWriter
{
    private readonly HashSet<int> universes = [];
    private long sequence;

    public IFileWriter? FileWriter { get; set; }

    public Task Output(ProcessorContext context, OutputFrame outputFrame, Action<BaseDmxFrame>? action = null)
    {
        if (universes.Count == 0 && analyzer != null)
        {
            foreach (var universe in analyzer.Universes.Select(x => MapUniverse(x.UniverseId)).Distinct().Order())
                AddUniverse(universe);
        }

        foreach (var dmxData in outputFrame.DmxData)
        {
            foreach (var frame in dataTransform?.TransformData(dmxData) ?? [dmxData])
            {
                var timestampMS = timestampTransform == null ? outputFrame.TimestampMS : Milliseconds.FromMS(timestampTransform.TransformTimestamp(frame, outputFrame.TimestampMS, context));
                var universe = MapUniverse(frame.UniverseId);
                AddUniverse(universe);
                var packet = DmxDataOutputPacket.CreateFullFrame(0, timestampMS, ++sequence, universe, frame.Destination, frame.Data, frame.SyncAddress, frame.Priority);
                action?.Invoke(packet.Content);
                FileWriter?.Output(packet);
            }
        }

        if (addSyncFrames || context.HasSyncFrames)
        {
            var sync = DmxDataOutputPacket.CreateSync(0, outputFrame.TimestampMS, ++sequence, outputFrame.SyncAddress, null);
            action?.Invoke(sync.Content);
            FileWriter?.Output(sync);
        }

        return Task.CompletedTask;
    }

    public Task WriteOutput()
    {
        foreach (var universe in universes)
            FileWriter?.Footer(universe);

        return Task.CompletedTask;
    }

    private int MapUniverse(int universeId) => cosmosIdMapping != null && cosmosIdMapping.TryGetValue(universeId, out var mapped) ? mapped : universeId;

    private void AddUniverse(int universeId)
    {
        if (universes.Add(universeId))
            FileWriter?.Header(universeId);
    }
}
