/*
 * Lists the kinds of cue; members take values 0 to 6 in declared order.
 */
namespace JalneTec.WelvaLio.Contract
{
    public enum CueTypes
    {
        File,
        Static,
        Audio,
        JSON,
        RecordedCue,
        Snapshot,
        Video,
    }
}
