/*
 * Feeds every input frame into an IndexBuilder created for the source filename and closes it once
 * the input ends; a null filename throws before anything is read.
 */
using System;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.Process;

public class BuildIndex : IProcessCommandInput
{
    public async Task Execute(ProcessorContext context, IInputReader inputReader)
    {
        ArgumentNullException.ThrowIfNull(context.SourceFilename);

        var indexBuilder = new IndexBuilder(context.SourceFilename);
        while (await inputReader.GetFrame() is InputFrame inputFrame)
        {
            indexBuilder.WriteFrame(inputFrame);
        }
        indexBuilder.Close();
    }
}
