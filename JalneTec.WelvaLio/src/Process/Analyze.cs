/*
 * Reads every frame from the input reader and discards it, producing no output and setting no
 * result.
 */
using System;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.Process;

public class Analyze : IProcessCommandInput
{
    public async Task Execute(ProcessorContext context, IInputReader inputReader)
    {
        while (await inputReader.GetFrame() is not null) ;
    }
}
