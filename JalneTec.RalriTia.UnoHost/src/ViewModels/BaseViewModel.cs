/*
 * Gives every view model its shared services and a teardown path. Subclasses add their
 * subscriptions to disposables, and Dispose ends them all in list order and then empties the list,
 * so a second Dispose has nothing left to end. BackCommand must be set by the subclass
 * constructor; until then it is null.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;

namespace JalneTec.RalriTia.ViewModels;

/// <summary>
/// What every page's view model has: the services, the navigator, a Back command and the
/// subscriptions it disposes when the page goes away.
/// </summary>
public abstract class BaseViewModel : ObservableObject, IDisposable
{
   protected readonly ILogger log;
   protected readonly IScheduler scheduler;
   protected readonly IIoManager ioManager;
   protected readonly IConfigManager configManager;
   protected readonly IMyNavigator navigator;
   protected readonly IMenuFocusManager menuFocusManager;
   /// <summary>
   /// Owned by this object: anything added here is disposed with the view model.
   /// </summary>
   protected readonly List<IDisposable> disposables = [];
   protected readonly IObservable<long> timer100msSubject;

   protected BaseViewModel(ILogger logger, IScheduler scheduler, IIoManager ioManager, IConfigManager configManager, PortOperationManager portOperationManager, ISessionManager sessionManager, IStorageManager storageManager, IMenuFocusManager menuFocusManager, IMenuManager menuManager, IOutputManager outputManager, IMyNavigator navigator)
   {
      log = logger;
      this.scheduler = scheduler;
      this.ioManager = ioManager;
      this.configManager = configManager;
      this.menuFocusManager = menuFocusManager;
      this.navigator = navigator;
      // A cold interval: nothing ticks until something subscribes, and each subscription gets its
      // own ticks, starting 100 ms after it subscribes, on threads the scheduler picks.
      timer100msSubject = Observable.Interval(TimeSpan.FromMilliseconds(100), scheduler);
   }

   public ICommand BackCommand { get; protected set; } = null!;

   public void Dispose()
   {
      // Each entry is disposed once, and the list is then cleared, so later calls find nothing to
      // dispose.
      disposables.ForEach(x => x.Dispose());
      disposables.Clear();
      GC.SuppressFinalize(this);
   }
}
