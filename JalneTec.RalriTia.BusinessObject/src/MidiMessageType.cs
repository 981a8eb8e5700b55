/*
 * Kinds of MIDI message: note, control change or program change.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum MidiMessageType
    {
        Note,
        ControlChange,
        ProgramChange,
    }
}
