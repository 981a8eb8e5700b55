/*
 * Holds the services the menu builder draws on, and the save hooks behind its settings pages.
 * Output settings are written through the config manager, which saves them and updates the
 * managers. A port change asks for a restart; on yes the host config is stored before the service
 * restarts, so the restarted service reads the new port.
 */
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.WelvaLio;

namespace JalneTec.RalriTia.Services;

public partial class MenuManager
{
    private readonly IIoManager ioManager;
    private readonly IConfigManager configManager;
    private readonly ISessionManager sessionManager;
    private readonly IOutputManager outputManager;
    private readonly IStorageManager storageManager;
    private readonly IMenuFocusManager menuFocusManager;
    private readonly IAudioManager audioManager;
    private readonly IVelopackUpdateService velopack;
    private readonly SelrelorCloudService selrelorCloudService;

    public MenuManager(IIoManager ioManager, IConfigManager configManager, ISessionManager sessionManager, IOutputManager outputManager, IStorageManager storageManager, IMenuFocusManager menuFocusManager,
        IAudioManager audioManager, IVelopackUpdateService velopack, SelrelorCloudService selrelorCloudService, IThemeService themeService, DialogService dialogService, PageService pageService)
    {
        this.ioManager = ioManager;
        this.configManager = configManager;
        this.sessionManager = sessionManager;
        this.outputManager = outputManager;
        this.storageManager = storageManager;
        this.menuFocusManager = menuFocusManager;
        this.audioManager = audioManager;
        this.velopack = velopack;
        this.selrelorCloudService = selrelorCloudService;
        ThemeService = themeService;
        DialogService = dialogService;
        PageService = pageService;
    }

    private IThemeService ThemeService { get; }

    private DialogService DialogService { get; }

    private PageService PageService { get; }

    /// <summary>
    /// Saves the output config and hands it to the managers.
    /// </summary>
    private Task SaveOutputConfig()
    {
        // Handing the current config back to UpdateOutputConfig is what writes it to its file and
        // pushes it to the managers; changing CurrentOutputConfig alone does neither.
        configManager.UpdateOutputConfig(configManager.CurrentOutputConfig);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A new port takes effect after a restart: on yes the host config is saved and the service restarts.
    /// </summary>
    private async Task PromptPortRestartAsync()
    {
        // The `is true` test treats a dismissed dialog or a null answer as no, and then nothing is
        // saved or restarted.
        if (await DialogService.ShowMessageDialogAsync("Restart required", "The new port is used after a restart. Restart now?") is true)
        {
            // The save comes first so that the stored host config already holds the new port when
            // the service starts again.
            await configManager.SetHostConfig();
            await ioManager.RestartService();
        }
    }

    private async Task OnOscPortSaveAsync(int oscPortBeforeEdit)
    {
        // For example, an OSC port edited from 8000 and left at 8000 asks nothing, while a change
        // to 9000 asks for a restart.
        if (configManager.CurrentHostConfig.OscPort != oscPortBeforeEdit)
            await PromptPortRestartAsync();
    }

    /// <summary>
    /// Asks for the restart every time, without comparing against the port as it was before the
    /// edit.
    /// </summary>
    private Task PromptLocalTrafficPortRestartAsync(SystemSettingsViewModel viewModel) => PromptPortRestartAsync();
}
