/*
 * Page model for changing the logged-on user's PIN. SaveCommand hands both entered PINs to the
 * session manager, which checks the current PIN and stores the new one. On success the page goes
 * back, or home when there is nowhere to go back to. A wrong PIN, or no logged-on user, leaves the
 * page open with the reason shown in ErrorText.
 */
using System.Reactive.Concurrency;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;

namespace JalneTec.RalriTia.ViewModels;

/// <summary>
/// Changes the logged-on user's PIN: the current PIN must be given first.
/// </summary>
[Bindable]
public class EditUserPinViewModel : BaseViewModel
{
   private readonly ISessionManager sessionManager;

   public EditUserPinViewModel(ILogger<EditUserPinViewModel> logger, IScheduler scheduler, IIoManager ioManager, IMyNavigator navigator, IConfigManager configManager, PortOperationManager portOperationManager, ISessionManager sessionManager, IStorageManager storageManager, IMenuManager menuManager, IOutputManager outputManager, IMenuFocusManager menuFocusManager)
      : base(logger, scheduler, ioManager, configManager, portOperationManager, sessionManager, storageManager, menuFocusManager, menuManager, outputManager, navigator)
   {
      this.sessionManager = sessionManager;
      BackCommand = new AsyncRelayCommand(() => this.navigator.NavigateBackOrHomeAsync(this));
      SaveCommand = new AsyncRelayCommand(OnSave);
   }

   public string CurrentPin { get; set; } = string.Empty;

   public string NewPin { get; set; } = string.Empty;

   /// <summary>
   /// Null until a save fails. It stays set after a later successful save, since the page then
   /// leaves.
   /// </summary>
   public string? ErrorText { get; private set; }

   public ICommand SaveCommand { get; }

   private async Task OnSave()
   {
      try
      {
         await sessionManager.ChangePin(CurrentPin, NewPin);
         await navigator.NavigateBackOrHomeAsync(this);
      }
      catch (UnauthorizedAccessException e)
      {
         ErrorText = e.Message;
         // The property raises no change notice by itself, so the change is announced here for the
         // binding.
         OnPropertyChanged(nameof(ErrorText));
      }
   }
}
