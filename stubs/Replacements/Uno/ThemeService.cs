// Plain stand-in for the UI framework (Uno/WinUI, not served here): only the members 008's view models, models and services call.
namespace Uno.Extensions.Toolkit;

// The app's theme, kept in memory
public class ThemeService : IThemeService
{
    public AppTheme Theme { get; private set; }

    public Task<bool> SetThemeAsync(AppTheme theme)
    {
        Theme = theme;
        return Task.FromResult(true);
    }
}
