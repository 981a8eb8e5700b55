/*
 * Copies every frame from the input reader to the output writer in order, awaiting each write
 * before reading the next frame.
 */
using System;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.Process;

public class Convert : IProcessCommandInputOutput
{
    public async Task Execute(ProcessorContext context, IInputReader inputReader, IOutputWriter outputWriter)
    {
        while (await inputReader.GetFrame() is InputFrame inputFrame)
        {
            await outputWriter.Output(context, inputFrame);
        }
    }
}
