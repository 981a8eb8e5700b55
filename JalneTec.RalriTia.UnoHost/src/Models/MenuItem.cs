using System.Reactive.Concurrency;
using CommunityToolkit.Mvvm.ComponentModel;
using JalneTec.RalriTia.Services;
using Microsoft.UI.Xaml.Media;
using Uno.Extensions.Toolkit;

namespace JalneTec.RalriTia.Models;

/// <summary>
/// A card of a menu; a tap runs its TappedAction.
/// </summary>
public class MenuItem : ObservableObject
{
    public string? Name { get; set; }

    public string? Description { get; set; }

    public string? Icon { get; set; }

    public double Width { get; set; }

    public Brush? Background { get; private set; }

    public Func<MenuItem, Task>? TappedAction { get; set; }

    public void SetBackground(Brush background) => Background = background;

    /// <summary>
    /// Tells the view that every property may have changed.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    public void Tapped(IMenuFocusManager menuFocusManager, IMyNavigator navigator, IScheduler scheduler, ILogger log, IThemeService themeService)
    {
        if (TappedAction == null)
            return;

        scheduler.Schedule(() => TappedAction(this).ContinueWith(t => log.LogError(t.Exception, "Menu item {Name} failed", Name), TaskContinuationOptions.OnlyOnFaulted));
    }
}
