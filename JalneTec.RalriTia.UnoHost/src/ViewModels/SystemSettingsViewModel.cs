/*
 * Page model for the system settings page; it only adds a Back command, which goes back or, when
 * there is nowhere to go, home. The menu manager's restart prompt for local traffic takes it as
 * its view model.
 */
using System.Reactive.Concurrency;
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;

namespace JalneTec.RalriTia.ViewModels;

/// <summary>
/// The system settings page, over which restart prompts are shown.
/// </summary>
[Bindable]
public class SystemSettingsViewModel : BaseViewModel
{
   public SystemSettingsViewModel(ILogger<SystemSettingsViewModel> logger, IScheduler scheduler, IIoManager ioManager, IMyNavigator navigator, IConfigManager configManager, PortOperationManager portOperationManager, ISessionManager sessionManager, IStorageManager storageManager, IMenuManager menuManager, IOutputManager outputManager, IMenuFocusManager menuFocusManager)
      : base(logger, scheduler, ioManager, configManager, portOperationManager, sessionManager, storageManager, menuFocusManager, menuManager, outputManager, navigator)
   {
      // Same back-or-home behaviour as the other settings pages, passing this view model as the
      // navigation source.
      BackCommand = new AsyncRelayCommand(() => this.navigator.NavigateBackOrHomeAsync(this));
   }
}
