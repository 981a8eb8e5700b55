/*
 * Shows the list of available releases and, on Snap and macOS app deployments, opens a download
 * page when a release is tapped. The constructor starts LoadData without awaiting it. LoadData
 * fetches releases from ioManager, fills SubTitle and ReleaseItems, and raises change
 * notifications so the bound view switches from its ListVisibilityInverse content to the list.
 * Presses from the view arrive through the two IItemSelector methods: a short press opens a link
 * and a long press runs BackCommand.
 */
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Common;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using JalneTec.RalriTia.ViewModels;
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
public class ReleaseViewModel : BaseViewModel, IItemSelector
{
   private const string SnapStoreUrl = "https://snapcraft.io/ralritia";
   private const string MacDownloadsUrl = "https://downloads.example/mac.html";

   public ReleaseViewModel(ILogger<ReleaseViewModel> logger, IScheduler scheduler, IIoManager ioManager, IMyNavigator navigator, IConfigManager configManager, PortOperationManager portOperationManager, ISessionManager sessionManager, Interfaces.IStorageManager storageManager, IMenuManager menuManager, IOutputManager outputManager, IMenuFocusManager menuFocusManager)
      : base(logger, scheduler, ioManager, configManager, portOperationManager, sessionManager, storageManager, menuFocusManager, menuManager, outputManager, navigator)
   {
      // Back leaves the page through the navigator, going back or, when that is not possible,
      // home.
      BackCommand = new AsyncRelayCommand(() => this.navigator.NavigateBackOrHomeAsync(this));
      // Not awaited: the constructor returns while releases load, so ReleaseItems is still null
      // and ListVisibility stays collapsed until LoadData assigns it.
      LoadData();
      log.LogInformation("ReleaseViewModel created");
   }

   /// <summary>
   /// Decides whether the Snap-only channel column is given any width.
   /// </summary>
   public bool IsSnap => PlatformEnvironment.Current.Deployment == DeploymentEnvironment.Snap;

   /// <summary>
   /// Only Snap and macOS app deployments have a page to open, so this one check gates both the
   /// subtitle hint and short-press handling.
   /// </summary>
   public bool IsReleaseLinkSupported
   {
      get
      {
         var deployment = PlatformEnvironment.Current.Deployment;
         return deployment == DeploymentEnvironment.Snap || deployment == DeploymentEnvironment.macOSApp;
      }
   }

   /// <summary>
   /// 140 pixels on Snap and zero elsewhere, so the channel column takes no space when it is not
   /// relevant.
   /// </summary>
   public GridLength ChannelColumnWidth => IsSnap ? new GridLength(140) : new GridLength(0);

   private async Task LoadData()
   {
      try
      {
         var releases = await ioManager.GetReleases();
         // An empty or null version leaves SubTitle unset, so SubTitleVisibility stays collapsed.
         if (!string.IsNullOrEmpty(releases.CurrentVersion))
         {
            SubTitle = IsReleaseLinkSupported
               ? $"Currently running {releases.CurrentVersion}. Tap a release below to open download page."
               : $"Currently running {releases.CurrentVersion}.";
            OnPropertyChanged("SubTitle");
            OnPropertyChanged("SubTitleVisibility");
         }

         // Each release is wrapped in a ReleaseModel; once this is assigned, ReleaseItems is
         // non-null and ListVisibility turns Visible.
         ReleaseItems = releases.Releases.Select(x => new ReleaseModel(x)).ToList();

         // The list notifications are posted through the injected scheduler rather than raised
         // inline.
         scheduler.Schedule(() =>
         {
            OnPropertyChanged("ReleaseItems");
            OnPropertyChanged("ListVisibility");
            OnPropertyChanged("ListVisibilityInverse");
         });
         log.LogDebug("List of {ReleaseCount} releases loaded", ReleaseItems.Count);
      }
      catch (Exception e)
      {
         // Unwraps one level of AggregateException so that the log and message show the underlying
         // cause.
         if (e is AggregateException ae)
            e = ae.InnerException!;
         log.LogWarning(e, "Failed to get list of releases: {Message}", e.Message);
         // ReleaseItems stays null on failure, so the list stays hidden and this text explains
         // why.
         SubTitle = "Unable to get list of releases, make sure you're connected to the internet.";
         OnPropertyChanged("SubTitle");
         OnPropertyChanged("SubTitleVisibility");
      }
   }

   /// <summary>
   /// The plain setter raises nothing, so every assignment above is followed by manual SubTitle and
   /// SubTitleVisibility notifications.
   /// </summary>
   public string? SubTitle { get; set; }

   public Visibility SubTitleVisibility => string.IsNullOrEmpty(SubTitle) ? Visibility.Collapsed : Visibility.Visible;

   public Visibility ListVisibility => ReleaseItems == null ? Visibility.Collapsed : Visibility.Visible;

   public Visibility ListVisibilityInverse => ReleaseItems == null ? Visibility.Visible : Visibility.Collapsed;

   /// <summary>
   /// Null until LoadData succeeds; the two visibility properties above read null as still loading
   /// or failed.
   /// </summary>
   public IList<ReleaseModel> ReleaseItems { get; private set; } = null!;

   /// <summary>
   /// Each guard returns quietly, so presses on other deployments, on elements without a
   /// ReleaseModel context, or on the running release do nothing.
   /// </summary>
   public async Task SelectorPressedShort(DependencyObject focusItem)
   {
      if (!IsReleaseLinkSupported)
         return;

      if (focusItem is not FrameworkElement fe)
         return;
      if (fe.DataContext is not ReleaseModel model)
         return;

      // The running version is listed for context but can't be installed again.
      if (model.IsCurrent)
         return;

      // Snap opens the store page and the macOS app opens the downloads page; any other deployment
      // yields null and returns below.
      var url = PlatformEnvironment.Current.Deployment switch
      {
         DeploymentEnvironment.Snap => SnapStoreUrl,
         DeploymentEnvironment.macOSApp => MacDownloadsUrl,
         _ => null,
      };
      if (string.IsNullOrWhiteSpace(url))
         return;

      // Task.Run moves the browser launch onto the thread pool, and the press awaits it.
      await Task.Run(() => BaseIoManager.OpenBrowser(url));
   }

   /// <summary>
   /// A long press means back; the command is started and a completed task is returned at once,
   /// without waiting for navigation.
   /// </summary>
   public Task SelectorPressedLong(DependencyObject focusItem)
   {
      BackCommand?.Execute(null);
      return Task.CompletedTask;
   }
}
