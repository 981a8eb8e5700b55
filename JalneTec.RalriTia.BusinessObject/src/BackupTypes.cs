/*
 * Kinds of backup; Cues and Sounds are aliases of Cue and Sound.
 */
namespace JalneTec.RalriTia.BusinessObject
{
    public enum BackupTypes
    {
        Full,
        Database,
        Cue,
        Sound,
        Timelines,
        Preset,
        Cues = Cue,
        Sounds = Sound,
    }
}
