/*
 * Writes the whole input to the output extraCopies + 1 times, rewinding the reader after each
 * pass; for example, extraCopies 2 gives three full passes.
 */
using System;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.Process;

public class Duplicate
   (int extraCopies) : IProcessCommandInputOutput
{
    public async Task Execute(ProcessorContext context, IInputReader inputReader, IOutputWriter outputWriter)
    {
        for (int copy = 0; copy <= extraCopies; copy++)
        {
            while (await inputReader.GetFrame() is InputFrame inputFrame)
            {
                await outputWriter.Output(context, inputFrame);
            }
            inputReader.Rewind(true, false, 1);
        }
    }
}
