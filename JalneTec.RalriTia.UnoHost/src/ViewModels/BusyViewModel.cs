/*
 * Shows a busy screen with a fixed title from a BusyModel and a status line that follows the
 * model's Status observable. Each status value is handed to the scheduler before any property
 * changes, so the bindings are notified on that scheduler's thread. The status line becomes
 * visible the first time a non-empty value arrives. Both selector presses complete at once and do
 * nothing.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Microsoft.UI.Xaml;

namespace JalneTec.RalriTia.ViewModels;

[Bindable]
public class BusyViewModel : BaseViewModel, IItemSelector, IBlockingView
{
    public Visibility BusyStatusVisibility { get; set; } = Visibility.Collapsed;

    public BusyViewModel(
        ILogger<BusyViewModel> logger,
        IScheduler scheduler,
        IIoManager ioManager,
        IMyNavigator navigator,
		IConfigManager configManager,
		PortOperationManager portOperationManager,
        IStorageManager storageManager,
        IMenuFocusManager menuFocusManager,
        IMenuManager menuManager,
		IOutputManager outputManager,
		ISessionManager sessionManager,
		BusyModel model) : base(logger, scheduler, ioManager, configManager, portOperationManager, sessionManager, storageManager, menuFocusManager, menuManager, outputManager, navigator)
    {
        Title = model.Title;
        model.Status.ObserveOn(this.scheduler).Subscribe(v =>
        {
            BusyStatus = v;

            // Visibility is only ever switched to Visible and never back, so a later empty status
            // leaves the line shown with blank text.
            if (!string.IsNullOrEmpty(v) && BusyStatusVisibility != Visibility.Visible)
            {
                BusyStatusVisibility = Visibility.Visible;
                OnPropertyChanged(nameof(BusyStatusVisibility));
            }

            OnPropertyChanged(nameof(BusyStatus));
        });
    }

    public string Title { get; set; }
    public string BusyStatus { get; set; }

    public Task SelectorPressedShort(DependencyObject focusItem)
    {
        return Task.CompletedTask;
    }

    public Task SelectorPressedLong(DependencyObject focusItem)
    {
        return Task.CompletedTask;
    }
}
