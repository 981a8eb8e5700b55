namespace JalneTec.RalriTia.Interfaces;

/// <summary>
/// Builds runtime timelines and keeps the settings backed up in the cloud
/// </summary>
public interface IMessageServer
{
    Task BackupSettingsToCloud();
    Task<WelvaLio.Timeline> BuildTimelineInstance(BusinessObject.Timeline timeline);
}
