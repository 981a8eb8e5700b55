/*
 * Binds the sound player's settings to storageManager. The description properties read the stored
 * loop, fade and volume values, and the set commands open numeric input pages through the
 * navigator and write the results back. Fade-out and stop are passed straight to storageManager. A
 * subscription to CurrentStateChanged keeps the volume text current until Dispose ends it.
 * SetNavigator must be called before any set command runs, because those commands use navigator
 * without a null check.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Data;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Windows.Input;
using Uno.Extensions.Navigation;

namespace JalneTec.RalriTia.ViewModels;

/// <summary>
/// View-model used by the audio player: loop count, fade in/out durations
/// and master volume, plus fade-out and stop of the current playback.
/// </summary>
[Bindable]
public class SoundPlayerViewModel : ObservableObject, IDisposable
{
   private readonly ILogger log;
   private readonly IStorageManager storageManager;
   private INavigator? navigator;
   private readonly IConfigManager configManager;
   /// <summary>
   /// Subscriptions owned by this view model; Dispose releases and clears them.
   /// </summary>
   protected List<IDisposable> disposables = new();

   public SoundPlayerViewModel(ILogger<SoundPlayerViewModel> logger, IStorageManager storageManager, IConfigManager configManager, IScheduler scheduler)
   {
      log = logger;
      this.storageManager = storageManager;
      this.configManager = configManager;
#pragma warning disable MVVMTK0034
      FadeOutCommand = new AsyncRelayCommand(async () => await this.storageManager.FadeOutSound());
      StopCommand = new AsyncRelayCommand(async () => await this.storageManager.StopSoundPlayback());
      SetLoopCommand = new AsyncRelayCommand(OnSetLoopCommand);
      SetMasterVolumeCommand = new AsyncRelayCommand(OnSetMasterVolumeCommand);
      SetFadeInCommand = new AsyncRelayCommand(OnSetFadeInCommand);
      SetFadeOutCommand = new AsyncRelayCommand(OnSetFadeOutCommand);
#pragma warning restore MVVMTK0034

      // Refresh the master volume display whenever the current state changes.
      disposables.Add(this.storageManager.CurrentStateChanged.ObserveOn(scheduler).Subscribe(s =>
      {
         OnPropertyChanged(nameof(MasterVolumeDescription));
      }));
   }

   public void SetNavigator(INavigator navigator)
   {
      this.navigator = navigator;
   }

   public ICommand FadeOutCommand { get; private set; } = null!;

   public ICommand StopCommand { get; private set; } = null!;

   public ICommand SetLoopCommand { get; private set; } = null!;

   public ICommand SetMasterVolumeCommand { get; private set; } = null!;

   public ICommand SetFadeInCommand { get; private set; } = null!;

   public ICommand SetFadeOutCommand { get; private set; } = null!;

   public string LoopDescription
   {
      get
      {
         // Zero or a negative value means endless, matching the editor's "0 = forever". A value of
         // 1 reads "1 time" and 3 reads "3 times".
         if (storageManager.DefaultSoundLoop <= 0)
            return "Forever";
         if (storageManager.DefaultSoundLoop == 1)
            return "1 time";
         return $"{storageManager.DefaultSoundLoop} times";
      }
   }

   /// <summary>
   /// P0 shows the 0 to 1 volume as a whole percentage, so 0.756 reads as about 76 percent, with
   /// the sign placed by the current culture.
   /// </summary>
   public string MasterVolumeDescription => $"{storageManager.MasterVolume:P0}";

   /// <summary>
   /// Stored milliseconds are shown as seconds to one decimal, so 1500 reads as 1.5 s.
   /// </summary>
   public string FadeInDescription => $"{TimeSpan.FromMilliseconds(storageManager.DefaultSoundFadeInDurationMS).TotalSeconds:N1} s";

   public string FadeOutDescription => $"{TimeSpan.FromMilliseconds(storageManager.DefaultSoundFadeOutDurationMS).TotalSeconds:N1} s";

   private async System.Threading.Tasks.Task OnSetLoopCommand()
   {
      var model = new InputIntegerModel
      {
         Title = "Loop (0 = forever)",
         InitialValue = storageManager.DefaultSoundLoop,
         MinValue = 0,
         MaxValue = 100,
      };

      // Only a returned value is applied; if no value comes back, the loop setting stays
      // unchanged.
      var result = await navigator.NavigateRouteForResultAsync<int?>(this, "InputInteger", "!", model).AsResult();
      if (result.IsSome(out var value))
      {
         storageManager.DefaultSoundLoop = value.Value;
         OnPropertyChanged(nameof(LoopDescription));
         // The new loop count is persisted after the description is refreshed.
         await storageManager.SaveSystemState();
      }
   }

   private async System.Threading.Tasks.Task OnSetMasterVolumeCommand()
   {
      // The editor works in whole percent. A volume of 0.756 opens as 76, and each live change
      // divides back, so 40 sets 0.4 and a null value sets 0.
      var model = new InputIntegerModel
      {
         Title = "Master Volume",
         InitialValue = (int)Math.Round(storageManager.MasterVolume * 100),
         MinValue = 0,
         MaxValue = 100,
         RealtimeUpdateAction = (value) =>
         {
            storageManager.MasterVolume = value.GetValueOrDefault() / 100.0;
         },
      };

      // The returned value is not read: the volume already holds the last live update, and only
      // the text is refreshed afterwards.
      await navigator.NavigateRouteForResultAsync<int?>(this, "InputInteger", "!", model).AsResult();
      OnPropertyChanged(nameof(MasterVolumeDescription));
   }

   private async System.Threading.Tasks.Task OnSetFadeInCommand()
   {
      // Seconds from 0 to 10 in 0.1 steps, converted from stored milliseconds, so 2500 opens as
      // 2.5.
      var model = new InputDecimalModel
      {
         Title = "Fade IN Duration",
         InitialValue = storageManager.DefaultSoundFadeInDurationMS / 1000.0,
         MinValue = 0.0,
         MaxValue = 10.0,
         StepSize = 0.1,
         DecimalPlaces = 1,
         Units = "s",
      };

      var result = await navigator.NavigateRouteForResultAsync<double?>(this, "InputDecimal", "!", model).AsResult();
      if (result.IsSome(out var value))
      {
         // Converts back to milliseconds; the int cast truncates toward zero, so 1.5 gives 1500.
         storageManager.DefaultSoundFadeInDurationMS = (int)(value.Value * 1000.0);
         OnPropertyChanged(nameof(FadeInDescription));
      }
   }

   private async System.Threading.Tasks.Task OnSetFadeOutCommand()
   {
      // Uses the same editor and conversion as the fade-in command, applied to the fade-out
      // duration.
      var model = new InputDecimalModel
      {
         Title = "Fade OUT Duration",
         InitialValue = storageManager.DefaultSoundFadeOutDurationMS / 1000.0,
         MinValue = 0.0,
         MaxValue = 10.0,
         StepSize = 0.1,
         DecimalPlaces = 1,
         Units = "s",
      };

      var result = await navigator.NavigateRouteForResultAsync<double?>(this, "InputDecimal", "!", model).AsResult();
      if (result.IsSome(out var value))
      {
         storageManager.DefaultSoundFadeOutDurationMS = (int)(value.Value * 1000.0);
         OnPropertyChanged(nameof(FadeOutDescription));
      }
   }

   public void Dispose()
   {
      // Clearing after disposing keeps a second Dispose from disposing the same subscriptions
      // again.
      disposables.ForEach(x => x.Dispose());
      disposables.Clear();
   }
}
