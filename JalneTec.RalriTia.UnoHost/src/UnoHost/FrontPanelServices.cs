using System.Reactive.Concurrency;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace JalneTec.RalriTia.UnoHost;

/// <summary>
/// Joins the front panel to the program's host, as the Uno app does: its services and view models
/// go into the host's services, and the built host becomes App.Host.
/// </summary>
public static class FrontPanelServices
{
    public static IServiceCollection AddFrontPanel(this IServiceCollection services)
    {
        // The panel's UI thread
        services.TryAddSingleton<IScheduler>(_ => new EventLoopScheduler());
        services.AddSingleton<IThemeService, ThemeService>();
        services.AddSingleton<IMenuFocusManager, MenuFocusManager>();
        services.AddSingleton<IMyNavigator, PanelNavigator>();
        services.AddSingleton<DialogService>();
        services.AddSingleton<PageService>();
        services.AddSingleton<SelrelorCloudService>();
        services.AddSingleton<IMenuManager, MenuManager>();
        services.TryAddSingleton(provider => (StorageManager)provider.GetRequiredService<IStorageManager>());
        services.AddSingleton<ISessionManager, SessionManager>();
        services.AddSingleton<IVelopackUpdateService, VelopackUpdateService>();
        services.AddSingleton<IWebServerInfo, WebServerInfo>();

        // View models without navigation data; the others are built by the navigator with theirs
        services.AddTransient<SystemSettingsViewModel>();
        services.AddTransient<EditUserPinViewModel>();
        services.AddTransient<ConfigIssueViewModel>();
        services.AddTransient<ReleaseViewModel>();
        services.AddTransient<UpdateViewModel>();
        services.AddTransient<CuePlayerViewModel>();
        services.AddTransient<SoundPlayerViewModel>();
        return services;
    }

    public static void UseFrontPanel(this IHost host)
    {
        App.Host = host;
        host.Services.GetRequiredService<IConfigManager>().SessionManager = host.Services.GetRequiredService<ISessionManager>();
        if (host.Services.GetRequiredService<IConfigManager>().CurrentHostConfig.AutoLogonUserId is { } userId)
            Task.Run(() => host.Services.GetRequiredService<ISessionManager>().LogOnUser(userId, true)).GetAwaiter().GetResult();
        App.HostNavInitializeTcs.TrySetResult();
    }
}
