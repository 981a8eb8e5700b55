/*
 * Kinds of entry that a timeline can hold.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum TimelineEventTypes
    {
        Unknown,
        Cue,
        Sound,
        OutputEvent,
        Comment,
        Preset,
    }
}
