using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.Process;

/// <summary>
/// Moves every frame to the nearest multiple of the analyzed frame interval, keeping frames apart
/// by at least one interval.
/// </summary>
public class QuantizeTiming(Analyzer analyzer) : IProcessCommandInputOutput
{
    public async Task Execute(ProcessorContext context, IInputReader inputReader, IOutputWriter outputWriter)
    {
        var interval = analyzer.AdjustedIntervalMS ?? analyzer.ShortestIntervalMS ?? Milliseconds.FromMS(25);
        Milliseconds? last = null;
        while (await inputReader.GetFrame() is InputFrame inputFrame)
        {
            var quantized = Milliseconds.FromMS(Math.Round((inputFrame.TimestampMS / interval).InternalValue)) * interval;
            if (last != null && quantized <= last.Value)
                quantized = last.Value + interval;
            inputFrame.TimestampMS = quantized;
            last = quantized;
            await outputWriter.Output(context, inputFrame);
        }
    }
}
