/*
 * Routes DMX frames through a table keyed on input address and universe id, where null in either
 * key part acts as a wildcard. AddUniverseMapping creates the table on first use and gathers
 * output targets in a set, so an identical target is stored once. TransformData looks up a frame's
 * targets and returns one rebuilt frame per target, or the unchanged frame when no table exists.
 */
using System.Net;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.Processor.Transform;

public class UniverseMapper : ITransformData
{
    private Dictionary<(IPAddress? InputAddress, int? InputUniverseId), HashSet<(IPAddress? OutputAddress, bool OutputMulticast, int? OutputUniverseId)>>? universeMapping;

    public IDictionary<(IPAddress? InputAddress, int? InputUniverseId), HashSet<(IPAddress? OutputAddress, bool OutputMulticast, int? OutputUniverseId)>>? UniverseMapping => universeMapping;

    public void AddUniverseMapping(IPAddress? inputAddress, int? inputUniverseId, IPAddress? outputAddress, bool outputMulticast, int? outputUniverseId)
    {
        universeMapping ??= [];

        if (!universeMapping.TryGetValue((inputAddress, inputUniverseId), out var mapping))
        {
            mapping = [];
            universeMapping.Add((inputAddress, inputUniverseId), mapping);
        }
        mapping.Add((outputAddress, outputMulticast, outputUniverseId));
    }

    public IList<DmxDataFrame> TransformData(DmxDataFrame dmxData)
    {
        var toResendFrames = new List<DmxDataFrame>();

        HashSet<(IPAddress? OutputAddress, bool OutputMulticast, int? OutputUniverseId)>? mappings = null;
        if (universeMapping != null)
        {
            // Lookup order is exact address and universe, then any address with this universe,
            // then this address with any universe; the first hit wins.
            if (!universeMapping.TryGetValue((dmxData.Destination, dmxData.UniverseId), out mappings) &&
                !universeMapping.TryGetValue((null, dmxData.UniverseId), out mappings))
            {
                universeMapping.TryGetValue((dmxData.Destination, null), out mappings);
            }
        }
        else
        {
            toResendFrames.Add(dmxData);
        }

        // When a table exists but no key matches, the returned list is empty and the frame is
        // dropped.
        if (mappings != null)
        {
            foreach (var outputMap in mappings)
            {
                IPAddress? outputAddress;
                // A null output address means multicast when flagged, otherwise the frame keeps
                // its own destination.
                if (outputMap.OutputAddress is null)
                {
                    if (outputMap.OutputMulticast)
                    {
                        outputAddress = null;
                    }
                    else
                    {
                        outputAddress = dmxData.Destination;
                    }
                }
                else
                {
                    outputAddress = outputMap.OutputAddress;
                }
                // A null output universe keeps the incoming universe id; sync address, data and
                // sequence carry over unchanged.
                toResendFrames.Add(DmxDataFrame.CreateFrame(outputMap.OutputUniverseId ?? dmxData.UniverseId, dmxData.SyncAddress, dmxData.Data, outputAddress, dmxData.Sequence));
            }
        }
        return toResendFrames;
    }
}
