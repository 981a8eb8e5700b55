/*
 * Backs a cue playback panel: commands to fade out or stop the current file, and dialogs that edit
 * the default loop count, the master dimmer and the default fade-in and fade-out times, all held
 * by the storage manager. Each edit opens a modal input route through the navigator and applies
 * the result back to the storage manager. The matching description property is then refreshed.
 * SetNavigator must be called before any of the Set commands run. A subscription to the storage
 * manager's state changes keeps the dimmer text current and is released by Dispose.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.WelvaLio.Contract;
using Microsoft.UI.Xaml.Data;
using System;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using Uno.Extensions.Navigation;
using Visibility = Microsoft.UI.Xaml.Visibility;

namespace JalneTec.RalriTia.ViewModels;

[Bindable]
public class CuePlayerViewModel : ObservableObject, IDisposable
{
    #region Constructors

    private readonly ILogger log;
    private readonly IStorageManager storageManager;
    /// <summary>
    /// This is not set by the constructor; it is supplied later through SetNavigator, and all four
    /// Set commands depend on it.
    /// </summary>
    private INavigator navigator;
    /// <summary>
    /// This collects subscriptions so Dispose can release them together.
    /// </summary>
    protected List<IDisposable> disposables = [];
    private readonly IConfigManager configManager;

    public CuePlayerViewModel(
        ILogger<CuePlayerViewModel> logger,
        IStorageManager storageManager,
        IConfigManager configManager,
        IScheduler scheduler)
    {
        log = logger;
        this.storageManager = storageManager;
        this.configManager = configManager;

        FadeOutCommand = new AsyncRelayCommand(async () =>
        {
            await this.storageManager.FadeOutCue();
        });

        StopCommand = new AsyncRelayCommand(async () =>
        {
            await this.storageManager.StopFilePlayback();

        });

        SetLoopCommand = new AsyncRelayCommand(OnSetLoopCommand);
        SetMasterDimmerCommand = new AsyncRelayCommand(OnSetMasterDimmerCommand);
        SetFadeInCommand = new AsyncRelayCommand(OnSetFadeInCommand);
        SetFadeOutCommand = new AsyncRelayCommand(OnSetFadeOutCommand);

        // The dimmer can change outside this panel, so each storage state change re-reads it on
        // the scheduler's thread.
        disposables.Add(this.storageManager.CurrentStateChanged.ObserveOn(scheduler).Subscribe(s =>
        {
            OnPropertyChanged(nameof(MasterDimmerDescription));
        }));
    }
    #endregion

    public void SetNavigator(INavigator navigator)
    {
        this.navigator = navigator;
    }

    public ICommand FadeOutCommand { get; private set; }
    public ICommand StopCommand { get; private set; }
    public ICommand SetLoopCommand { get; private set; }
    public ICommand SetMasterDimmerCommand { get; private set; }
    public ICommand SetFadeInCommand { get; private set; }
    public ICommand SetFadeOutCommand { get; private set; }

    /// <summary>
    /// This is read from the current output config each time and raises no change notification of
    /// its own.
    /// </summary>
    public Visibility MasterDimmerVisibility
    {
        get
        {
            return configManager.CurrentOutputConfig.MasterDimmerAppliedToCues ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public string LoopDescription
    {
        get
        {
            // A value of zero or below means forever. For example, 1 gives "1 time" and 5 gives "5
            // times".
            if (storageManager.DefaultCueLoop <= 0)
            {
                return "Forever";
            }
            else if (storageManager.DefaultCueLoop == 1)
            {
                return $"1 time";
            }
            else
            {
                return $"{storageManager.DefaultCueLoop} times";
            }
        }
    }

    public string MasterDimmerDescription
    {
        get
        {
            // MasterDimmer is a fraction between 0 and 1, and P0 shows it as a whole percentage.
            // For example, 0.456 shows as about 46 %, with the exact spacing and sign set by the
            // current culture.
            return (storageManager.MasterDimmer).ToString("P0");
        }
    }

    public string FadeInDescription
    {
        get
        {
            // The stored time is in milliseconds and is shown in seconds with one decimal place.
            // For example, 1500 gives "1.5 s".
            return $"{TimeSpan.FromMilliseconds(storageManager.DefaultCueFadeInDurationMS).TotalSeconds:N1} s";
        }
    }

    public string FadeOutDescription
    {
        get
        {
            return $"{TimeSpan.FromMilliseconds(storageManager.DefaultCueFadeOutDurationMS).TotalSeconds:N1} s";
        }
    }

    private async Task OnSetLoopCommand()
    {
        var model = new InputIntegerModel
        {
            Title = "Loop (0 = forever)",
            InitialValue = storageManager.DefaultCueLoop,
            MinValue = 0,
            MaxValue = 100,
        };

        // The integer input dialog is opened as a route and awaited for an optional int result,
        // limited to 0–100.
        var response = await navigator.NavigateRouteForResultAsync<int?>(this, "InputInteger", "!", model);
        var result = await response.AsResult();
        // The default loop count is only changed and saved when the dialog returns a value. A
        // cancelled dialog leaves everything as it was.
        if (result.IsSome(out int? v))
        {
            storageManager.DefaultCueLoop = v.Value;
            OnPropertyChanged(nameof(LoopDescription));
            await storageManager.SaveSystemState();
        }
    }

    private async Task OnSetMasterDimmerCommand()
    {
        var model = new InputIntegerModel
        {
            Title = "Master Dimmer",
            InitialValue = (int)Math.Round(storageManager.MasterDimmer * 100),
            MinValue = 0,
            MaxValue = 100,
            RealtimeUpdateAction = (v) =>
            {
                // Each value is applied at once while the dialog is open, so the dimmer changes
                // live. A null value is treated as 0, and 46 becomes 0.46.
                storageManager.MasterDimmer = (v ?? 0) / 100.0;
            }
        };
        var response = await navigator.NavigateRouteForResultAsync<int?>(this, "InputInteger", "!", model);
        // The result is awaited only so the code waits for the dialog to close. Its value is not
        // inspected, because the realtime action has already written the dimmer.
        await response.AsResult();
        OnPropertyChanged(nameof(MasterDimmerDescription));
        return;
    }
    
    private async Task OnSetFadeInCommand()
    {
        var model = new InputDecimalModel
        {
            Title = "Fade IN Duration",
            InitialValue = storageManager.DefaultCueFadeInDurationMS / 1000.0,
            MinValue = 0.0,
            MaxValue = 10.0,
            StepSize = 0.1,
            DecimalPlaces = 1,
            Units = "s",
        };

        var response = await navigator.NavigateRouteForResultAsync<double?>(this, "InputDecimal", "!", model);
        var result = await response.AsResult();
        if (result.IsSome(out double? v))
        {
            // Seconds from the dialog are converted back to whole milliseconds by truncation. For
            // example, 2.5 becomes 2500.
            storageManager.DefaultCueFadeInDurationMS = (int)(v.Value * 1000);
            OnPropertyChanged(nameof(FadeInDescription));
        }
    }

    private async Task OnSetFadeOutCommand()
    {
        var model = new InputDecimalModel
        {
            Title = "Fade OUT Duration",
            InitialValue = storageManager.DefaultCueFadeOutDurationMS / 1000.0,
            MinValue = 0.0,
            MaxValue = 10.0,
            StepSize = 0.1,
            DecimalPlaces = 1,
            Units = "s",
        };

        var response = await navigator.NavigateRouteForResultAsync<double?>(this, "InputDecimal", "!", model);
        var result = await response.AsResult();
        if (result.IsSome(out double? v))
        {
            // This follows the same conversion as the fade-in time, limited to 0–10 seconds in 0.1
            // steps.
            storageManager.DefaultCueFadeOutDurationMS = (int)(v.Value * 1000);
            OnPropertyChanged(nameof(FadeOutDescription));
        }
    }

    /// <summary>
    /// Disposes every collected subscription, then clears the list, so a second call does nothing.
    /// </summary>
    public void Dispose()
    {
        disposables.ForEach(x => x.Dispose());
        disposables.Clear();
    }
}
