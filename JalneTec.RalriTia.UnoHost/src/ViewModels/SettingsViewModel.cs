/*
 * Shows one level of a settings tree built by SettingsListPopulator and keeps its values current.
 * The constructor copies the populator's current list into SettingItems and takes its title,
 * subtitle and parent. It also subscribes to timer100msSubject so that items marked AutoUpdate
 * refresh on each tick. Back either rebuilds and shows the parent list or leaves settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using Uno.Extensions.Navigation;

namespace JalneTec.RalriTia.ViewModels;

[Bindable]
public class SettingsViewModel : BaseViewModel
{
   public ObservableCollection<SettingItem> SettingItems { get; } = new();
   
   public SettingsViewModel(ILogger<SettingsViewModel> logger, IScheduler scheduler, IIoManager ioManager, IMyNavigator navigator, IConfigManager configManager, PortOperationManager portOperationManager, JalneTec.RalriTia.Interfaces.IStorageManager storageManager, ISessionManager sessionManager, IMenuFocusManager menuFocusManager, IMenuManager menuManager, IOutputManager outputManager, SettingsListPopulator settingsListPop)
      : base(logger, scheduler, ioManager, configManager, portOperationManager, sessionManager, storageManager, menuFocusManager, menuManager, outputManager, navigator)
   {
      BackCommand = new AsyncRelayCommand(OnBack);

      var settingsList = settingsListPop.Current;

      SettingItems.Clear();
      foreach (var item in settingsList.Items)
      {
         SettingItems.Add(item);
         // Lets any item ask for every item on this page to be refreshed, through RefreshValues.
         item.RefreshAllValues = RefreshValues;
      }

      Title = settingsList.Title;
      SubTitle = settingsList.SubTitle;

      // A non-null parent marks this list as nested; OnBack uses it to go up one level.
      parent = settingsList.Parent;

      // The list is tracked in the inherited disposables together with the timer subscription
      // added next.
      disposables.Add(settingsList);
      disposables.Add(timer100msSubject.Subscribe(_ =>
      {
         foreach (var item in settingsList.Items)
         {
            if (item.AutoUpdate)
               item.RefreshValue();
         }
      }));
   }

   public Action? RefreshVisibility { get; set; }

   public string Title { get; }

   public string? SubTitle { get; set; }

   private SettingsListPopulator? parent;

   /// <summary>
   /// A parent with a Getter is repopulated first so the upper level shows values changed here, and
   /// then a new SettingsViewModel is opened with the parent as its data.
   /// </summary>
   private async Task OnBack()
   {
      if (parent != null)
      {
         if (parent.Getter is not null)
            await parent.Populate();
         await navigator.NavigateViewModelAsync<SettingsViewModel>(this, data: parent);
      }
      else
         await navigator.NavigateBackOrHomeAsync(this);
   }

   private void RefreshValues()
   {
      foreach (var item in SettingItems)
         item.RefreshValue();

      // Runs after all values are refreshed so the view can re-evaluate which items are shown.
      RefreshVisibility?.Invoke();
   }
}
