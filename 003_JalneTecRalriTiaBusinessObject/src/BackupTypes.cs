namespace JalneTec.RalriTia.BusinessObject
{
    public enum BackupTypes
    {
        Full,
        Database,
        Cue,
        Sound,
        Timelines,
        Cues = Cue,
        Sounds = Sound,
    }
}
