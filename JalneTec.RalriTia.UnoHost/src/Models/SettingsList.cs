namespace JalneTec.RalriTia.Models;

/// <summary>
/// The rows of one settings screen; Parent is the list that Back returns to.
/// </summary>
public class SettingsList : IDisposable
{
    public string Title { get; set; } = string.Empty;

    public string? SubTitle { get; set; }

    public List<SettingItem> Items { get; } = [];

    public SettingsListPopulator? Parent { get; set; }

    public void Dispose() => Items.Clear();
}
