namespace JalneTec.RalriTia.Models;

/// <summary>
/// Holds a settings list and how to build it again, so a screen can show it with current values.
/// </summary>
public class SettingsListPopulator(Func<Task<SettingsList>>? getter = null)
{
    public Func<Task<SettingsList>>? Getter { get; } = getter;

    public SettingsList Current { get; set; } = new();

    public async Task Populate()
    {
        if (Getter != null)
            Current = await Getter();
    }
}
