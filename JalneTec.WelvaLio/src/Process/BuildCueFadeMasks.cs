/*
 * Scans all input frames and records, per universe id, which of the first 512 channels ever held a
 * nonzero value, then stores that dictionary of boolean masks as the context's result object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.Process;

public class BuildCueFadeMasks : IProcessCommandInput
{
    private readonly Dictionary<int, bool[]> usedChannels = [];

    public async Task Execute(ProcessorContext context, IInputReader inputReader)
    {
        while (await inputReader.GetFrame() is InputFrame inputFrame)
        {
            foreach (var output in inputFrame.DmxData)
            {
                bool[]? channels = null;

                for (int channel = 0; channel < Math.Min(output.Data.Length, 512); channel++)
                {
                    if (output.Data[channel] > 0)
                    {
                        // The mask is fetched or created only at the first nonzero channel of an
                        // output, so universes that never carry a nonzero value get no entry at
                        // all.
                        if (channels is null)
                        {
                            if (!usedChannels.TryGetValue(output.UniverseId, out channels))
                            {
                                channels = new bool[512];
                                usedChannels.Add(output.UniverseId, channels);
                            }
                        }
                        channels[channel] = true;
                    }
                }
            }
        }
        context.ResultObject = usedChannels;
    }
}
