/*
 * Lists available releases and lets the user upgrade the device to one of them after a yes/no
 * confirmation. The constructor starts LoadData without awaiting it. LoadData fetches releases
 * from ioManager, builds ReleaseItems and posts every change notification through the scheduler,
 * on success and on failure. A short selector press on a release runs the confirm, upgrade and
 * notice steps in turn, and a long press runs BackCommand.
 */
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace JalneTec.RalriTia.ViewModels;


[Bindable]
public class UpdateViewModel : BaseViewModel, IItemSelector
{

   public UpdateViewModel(ILogger<UpdateViewModel> logger, IScheduler scheduler, IIoManager ioManager, IMyNavigator navigator, IConfigManager configManager, PortOperationManager portOperationManager, ISessionManager sessionManager, Interfaces.IStorageManager storageManager, IMenuManager menuManager, IOutputManager outputManager, IMenuFocusManager menuFocusManager)
      : base(logger, scheduler, ioManager, configManager, portOperationManager, sessionManager, storageManager, menuFocusManager, menuManager, outputManager, navigator)
   {
      BackCommand = new AsyncRelayCommand(() => this.navigator.NavigateBackOrHomeAsync(this));
      // Not awaited, so the view first shows its ListVisibilityInverse content while ReleaseItems
      // is still null.
      LoadData();
      log.LogInformation("UpdateViewModel created");
   }


   private async Task LoadData()
   {
      try
      {
         var releases = await ioManager.GetReleases();
         // Without a current version, SubTitle stays null and its row stays collapsed.
         if (!string.IsNullOrEmpty(releases.CurrentVersion))
         {
            SubTitle = $"Currently running {releases.CurrentVersion}. Select version below to upgrade.";
         }

         ReleaseItems = releases.Releases.Select(x => new ReleaseModel(x)).ToList();

         // SubTitle is already set by this point, so its notifications are raised here together
         // with the list notifications.
         scheduler.Schedule(() =>
         {
            OnPropertyChanged("SubTitle");
            OnPropertyChanged("SubTitleVisibility");
            OnPropertyChanged("ReleaseItems");
            OnPropertyChanged("ListVisibility");
            OnPropertyChanged("ListVisibilityInverse");
         });
         log.LogDebug("List of {ReleaseCount} releases loaded", ReleaseItems.Count);
      }
      catch (Exception e)
      {
         // Unwraps one AggregateException level so the logged message shows the underlying cause.
         if (e is AggregateException ae)
            e = ae.InnerException!;
         log.LogWarning(e, "Failed to get list of releases: {Message}", e.Message);
         SubTitle = "Unable to get list of releases, make sure you're connected to the internet.";
         // ReleaseItems stays null, so raising the visibility pair keeps the list hidden and the
         // inverse content shown alongside the error text.
         scheduler.Schedule(() =>
         {
            OnPropertyChanged("SubTitle");
            OnPropertyChanged("SubTitleVisibility");
            OnPropertyChanged("ListVisibility");
            OnPropertyChanged("ListVisibilityInverse");
         });
      }
   }

   public string? SubTitle { get; set; }

   public Visibility SubTitleVisibility => string.IsNullOrEmpty(SubTitle) ? Visibility.Collapsed : Visibility.Visible;

   public Visibility ListVisibility => ReleaseItems == null ? Visibility.Collapsed : Visibility.Visible;

   public Visibility ListVisibilityInverse => ReleaseItems == null ? Visibility.Visible : Visibility.Collapsed;

   public IList<ReleaseModel> ReleaseItems { get; private set; } = null!;

   public async Task SelectorPressedShort(DependencyObject focusItem)
   {
      // Presses on elements without a ReleaseModel data context do nothing.
      if (focusItem is FrameworkElement fe && fe.DataContext is ReleaseModel releaseModel)
      {
         // The running version is listed for context but can't be installed again.
         if (releaseModel.IsCurrent)
            return;

         // Nothing is sent to the device unless the user answers yes.
         bool yesNo = await menuFocusManager.DisplayConfirmYesNo(this, navigator, "Upgrade Device", $"Upgrade to {releaseModel.Version}?");

         if (yesNo)
         {
            // The release is chosen by Id, and the notice is shown only after UpgradeToRelease
            // completes.
            await ioManager.UpgradeToRelease(releaseModel.Id);
            await menuFocusManager.DisplayDialog(this, navigator, "Upgrade Device", "Upgrade started. The app will close and restart shortly.");
         }
      }
   }

   /// <summary>
   /// A long press means back; the command is started without waiting for navigation to finish.
   /// </summary>
   public Task SelectorPressedLong(DependencyObject focusItem)
   {
      BackCommand?.Execute(null);
      return Task.CompletedTask;
   }
}
