using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.Process;

/// <summary>
/// Drops the all-black frames at the start (the rest move up to start at zero) and, unless only
/// the start is trimmed, at the end.
/// </summary>
public class TrimBlack(bool startOnly) : IProcessCommandInputOutput
{
    public async Task Execute(ProcessorContext context, IInputReader inputReader, IOutputWriter outputWriter)
    {
        Milliseconds? offset = null;
        var blackFrames = new List<InputFrame>();
        while (await inputReader.GetFrame() is InputFrame inputFrame)
        {
            if (inputFrame.IsAllBlack())
            {
                if (offset != null)
                    blackFrames.Add(inputFrame);
                continue;
            }

            offset ??= inputFrame.TimestampMS;
            foreach (var frame in blackFrames.Append(inputFrame))
            {
                frame.TimestampMS -= offset.Value;
                await outputWriter.Output(context, frame);
            }

            blackFrames.Clear();
        }

        if (startOnly)
        {
            foreach (var frame in blackFrames)
            {
                frame.TimestampMS -= offset!.Value;
                await outputWriter.Output(context, frame);
            }
        }
    }
}
