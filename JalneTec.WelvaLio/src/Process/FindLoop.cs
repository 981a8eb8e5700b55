using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.Process;

/// <summary>
/// Finds where the cue comes back to its first frame: the last later frame with the same data
/// (within 2 levels unless an exact match is asked for) gives the loop end, returned in
/// context.ResultObject with the loop start.
/// </summary>
public class FindLoop(bool exactMatch) : IProcessCommandInput
{
    public async Task Execute(ProcessorContext context, IInputReader inputReader)
    {
        InputFrame? first = null;
        Milliseconds? loopEnd = null;
        while (await inputReader.GetFrame() is InputFrame inputFrame)
        {
            if (first == null)
                first = inputFrame;
            else if (Matches(first, inputFrame))
                loopEnd = inputFrame.TimestampMS;
        }

        context.ResultObject = new { LoopStartMS = first?.TimestampMS.InternalValue, LoopEndMS = loopEnd?.InternalValue };
    }

    private bool Matches(InputFrame a, InputFrame b) =>
        a.DmxData.Count == b.DmxData.Count &&
        a.DmxData.All(x => b.DmxData.FirstOrDefault(y => y.UniverseId == x.UniverseId) is { } other &&
                           other.Data.Length == x.Data.Length &&
                           x.Data.Zip(other.Data).All(v => Math.Abs(v.First - v.Second) <= (exactMatch ? 0 : 2)));
}
