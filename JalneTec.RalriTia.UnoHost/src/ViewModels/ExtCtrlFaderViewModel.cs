/*
 * Drives one on-screen fader that can show several external-control level channels in turn, one at
 * a time. AddLevelControl registers channels in order, and the first one added becomes the current
 * channel. SwitchCommand and SelectorPressedShort cycle through the channels. TurnCW and TurnCCW
 * step the current level by one within 0–100. SetLevel takes incoming device data for a control id
 * and updates the matching channel's level or mute state without sending it back to the device.
 * When a channel was added with a switch timeout, a timer returns the fader to that channel once
 * the timeout passes after the last switch or turn.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using JalneTec.RalriTia.BusinessObject.Plugin.ExtCtrl;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.RalriTia.Services;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace JalneTec.RalriTia.ViewModels;

[Bindable]
public class ExtCtrlFaderViewModel : ObservableObject
{
    public string SectionTitle { get; set; }

    #region Constructors
    private readonly IExtCtrlManager extCtrlManager;
    private readonly IScheduler scheduler;
    /// <summary>
    /// This is null until the first AddLevelControl. The Level, SwitchHeader, slider and mute
    /// getters dereference it, so a channel must be added before they are read.
    /// </summary>
    private LevelInfo currentLevelInfo;
    /// <summary>
    /// The timeout and the home channel come from the last channel added with a timeout.
    /// </summary>
    private TimeSpan? switchTimeout;
    private LevelInfo switchLevelInfo;
    /// <summary>
    /// The timer is created disarmed and is only armed by a switch away from the home channel or by
    /// a turn.
    /// </summary>
    private readonly Timer switchBackTimer;
    /// <summary>
    /// The order in which channels are added is the order SwitchCommand cycles through.
    /// </summary>
    private readonly List<LevelInfo> levelControls = new List<LevelInfo>();

    public ExtCtrlFaderViewModel(IExtCtrlManager extCtrlManager, IScheduler scheduler)
    {
        this.extCtrlManager = extCtrlManager;
        this.scheduler = scheduler;

        SwitchCommand = new RelayCommand(() =>
        {
            // The index wraps around the channel list. For example, with three channels the index
            // moves 2 → 0. If the current channel is not in the list, IndexOf gives -1, so the
            // first channel is chosen.
            int index = levelControls.IndexOf(currentLevelInfo);
            index++;
            if (index == levelControls.Count)
            {
                index = 0;
            }

            currentLevelInfo = levelControls[index];

            // Update controls
            UpdateControls();

            // Does it need a switchback timer?
            if (switchLevelInfo != null && switchTimeout != null)
            {
                // Leaving the home channel starts the countdown back to it. Landing on the home
                // channel cancels any pending switch-back.
                if (switchLevelInfo != currentLevelInfo)
                {
                    switchBackTimer.Change((TimeSpan)switchTimeout, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    switchBackTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                }
            }

        });
        switchBackTimer = new Timer(SwitchBackTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
    }

    /// <summary>
    /// Runs on a thread-pool thread, so the switch back and its property change notifications go
    /// through the scheduler (the UI thread).
    /// </summary>
    private void SwitchBackTimerCallback(object state)
    {
        scheduler.Schedule(() =>
        {
            // Switch back to previous level
            if (currentLevelInfo != switchLevelInfo && switchLevelInfo != null)
            {
                currentLevelInfo = switchLevelInfo;
                UpdateControls();
            }
        });
    }

    /// <summary>
    /// This raises notifications for every property that reads the current channel.
    /// SwitchButtonVisibility is not included because it depends only on how many channels exist.
    /// </summary>
    private void UpdateControls()
    {
        OnPropertyChanged(nameof(Level));
        OnPropertyChanged(nameof(SwitchHeader));
        OnPropertyChanged(nameof(SliderBackground));
        OnPropertyChanged(nameof(SliderForeground));
        OnPropertyChanged(nameof(MutedVisibility));
    }
    #endregion

    #region Properties
    public Visibility SwitchButtonVisibility
    {
        get
        {
            // The switch button only appears when there are at least two channels to cycle
            // through.
            return levelControls.Count <= 1 ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public string SwitchHeader
    {
        get
        {
            return currentLevelInfo.Header;
        }
    }

    public Brush SliderBackground
    {
        get
        {
            return currentLevelInfo.SliderBackground;
        }
    }

    public Brush SliderForeground
    {
        get
        {
            return currentLevelInfo.SliderForeground;
        }
    }

    public int Level
    {
        get
        {
            return currentLevelInfo.Level;
        }
        set
        {
            // This goes through LevelInfo.Level, which sends a changed value to the device. The
            // setter raises no notification, so callers raise it themselves.
            currentLevelInfo.Level = value;
        }
    }

    public Visibility MutedVisibility
    {
        get
        {
            return currentLevelInfo.MutedVisibility;
        }
    }

    /// <summary>
    /// One control id may match a channel's mute control, its level control, or both, so both
    /// lookups run on every call.
    /// </summary>
    public void SetLevel(string controlId, ExtCtrlControlData data)
    {
        var levelControl = levelControls.FirstOrDefault(x => x.LevelOnOffControlId == controlId);
        if (levelControl != null)
        {
            // The channel counts as muted when the value's string form equals the manager's
            // TrueValue. The notification is raised even when the updated channel is not the
            // current one.
            levelControl.MutedVisibility =  data.Value.ToString() == extCtrlManager.TrueValue ? Visibility.Visible : Visibility.Collapsed;
            OnPropertyChanged(nameof(MutedVisibility));
        }

        levelControl = levelControls.FirstOrDefault(x => x.LevelControlId == controlId);
        if (levelControl != null)
        {
            // The device position, a fraction, becomes a 0–100 level. For example, 0.456 becomes
            // 46. This uses LevelInfo.SetLevel, so the value is stored without being written back
            // to the device.
            levelControl.SetLevel(((int)Math.Round(data.Position * 100)));
            OnPropertyChanged(nameof(Level));
        }
    }

    public ICommand SwitchCommand { get; set; }

    public void AddLevelControl(
        string controlId, 
        string header,
        int? switchTimeoutSeconds,
        string colorString,
        string levelMuteControlId,
        bool unmuteOnLevelChange)
    {
        // A second call with the same level control id is ignored entirely, including its header,
        // colour and timeout.
        if (levelControls.Any(x => x.LevelControlId == controlId))
        {
            // Prevent duplicates
            return;
        }

        var newLevelInfo = new LevelInfo(extCtrlManager, controlId, header, colorString, levelMuteControlId, unmuteOnLevelChange);
        levelControls.Add(newLevelInfo);
        if (currentLevelInfo == null)
        {
            currentLevelInfo = newLevelInfo;
        }

        // Each channel added with a timeout replaces the earlier home channel and timeout.
        if (switchTimeoutSeconds != null)
        {
            switchTimeout = TimeSpan.FromSeconds((int)switchTimeoutSeconds);
            switchLevelInfo = newLevelInfo;
        }
    }
    #endregion

    public void TurnCCW()
    {
        // Every turn restarts the switch-back countdown, even when the level is already at its
        // limit.
        if (switchTimeout != null)
        {
            switchBackTimer.Change((TimeSpan)switchTimeout, Timeout.InfiniteTimeSpan);
        }

        // One turn changes the level by one unit, and the level stops at 0.
        if (Level > 0)
        {
            Level--;
            OnPropertyChanged(nameof(Level));
        }
    }

    public void TurnCW()
    {
        if (switchTimeout != null)
        {
            switchBackTimer.Change((TimeSpan)switchTimeout, Timeout.InfiniteTimeSpan);
        }

        // The level stops at 100.
        if (Level < 100)
        {
            Level++;
            OnPropertyChanged(nameof(Level));
        }
    }
    /// <summary>
    /// A short selector press moves to the next channel.
    /// </summary>
    public Task SelectorPressedShort()
    {
        SwitchCommand.Execute(null);
        return Task.CompletedTask;
    }

    #region LevelInfo class
    /// <summary>
    /// Holds one channel's display state: header, slider brushes, 0–100 level and mute indicator.
    /// It also holds the ids of its level control and mute control.
    /// </summary>
    public class LevelInfo
    {
        private readonly IExtCtrlManager extCtrlManager;
        private int level;

        public string Header { get; }
        public string LevelControlId { get; }
        public string LevelOnOffControlId { get; }

        public bool UnmuteOnLevelChange { get; }

        public Brush SliderBackground { get; }
        public Brush SliderForeground { get; }

        /// <summary>
        /// Only a real change is acted on. The channel is unmuted first, then the value is stored,
        /// then it is sent to the device as a fraction when a level control id exists. For example,
        /// 37 is sent as 0.37.
        /// </summary>
        public int Level
        {
            get
            {
                return level;
            }
            set
            {
                if (level != value)
                {
                    // Turn off mute if Unmute on Level Change is on and the mute indicator is showing
                    TurnOffMute();

                    level = value;
                    if (!string.IsNullOrEmpty(LevelControlId))
                    {
                        extCtrlManager.SetLevel(LevelControlId, value / 100.0);
                    }
                }
            }
        }

        /// <summary>
        /// Unmuting happens only when UnmuteOnLevelChange is on, a mute control id is set and the
        /// mute indicator is currently visible. It is done by writing the manager's FalseValue to
        /// the mute control.
        /// </summary>
        private void TurnOffMute()
        {
            if (UnmuteOnLevelChange == false)
            {
                return;
            }

            if (string.IsNullOrEmpty(LevelOnOffControlId))
            {
                return;
            }

            if (MutedVisibility == Visibility.Collapsed)
            {
                return;
            }

            extCtrlManager.SetValue(LevelOnOffControlId, extCtrlManager.FalseValue);
        }

        /// <summary>
        /// This stores a level received from the device, bypassing the property setter so no write
        /// is sent back and no unmute happens.
        /// </summary>
        public void SetLevel(int newLevel)
        {
            level = newLevel;
        }

        public LevelInfo(
            IExtCtrlManager extCtrlManager, 
            string levelControlId, 
            string header, 
            string colorString,
            string levelMuteControlId,
            bool unmuteOnLevelChange)
        {
            this.extCtrlManager = extCtrlManager;
            LevelControlId = levelControlId;
            LevelOnOffControlId = levelMuteControlId;
            UnmuteOnLevelChange = unmuteOnLevelChange;
            Header = header;
            // The starting level is taken from the device's current position, or 0 when no data
            // exists for the control.
            level = (int)Math.Round((this.extCtrlManager.GetControlData(levelControlId)?.Position ?? 0) * 100);

            SolidColorBrush foreground = null;
            SolidColorBrush background = null;
            // ColorTranslator.FromHtml accepts forms such as "#RRGGBB" and named colours. Any
            // parse failure is swallowed, leaving both brushes null so the defaults below apply.
            if (!string.IsNullOrEmpty(colorString))
            {
                try
                {
                    Color myColor = ColorTranslator.FromHtml(colorString);
                    foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(myColor.A, myColor.R, myColor.G, myColor.B));
                    background = MakeLighter(foreground, 0.3);
                }
                catch
                {
                }
            }

            // If the colour is missing or invalid, the foreground falls back to gray and the
            // background falls back to a fixed colour.
            SliderForeground = foreground ?? new SolidColorBrush(Colors.Gray);
            SliderBackground = background ?? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 124, 132, 255));
        }

        /// <summary>
        /// Moves each RGB channel the given fraction of the way toward 255 and keeps alpha
        /// unchanged. For example, R = 100 with factor 0.3 gives 100 + 155 × 0.3 = 146.5, which the
        /// byte cast truncates to 146.
        /// </summary>
        public static SolidColorBrush MakeLighter(SolidColorBrush brush, double factor = 0.2)
        {
            var c = brush.Color;
            byte r = (byte)(c.R + (255 - c.R) * factor);
            byte g = (byte)(c.G + (255 - c.G) * factor);
            byte b = (byte)(c.B + (255 - c.B) * factor);
            return new SolidColorBrush(Windows.UI.Color.FromArgb(c.A, r, g, b));
        }

        /// <summary>
        /// This is set by the outer view model's SetLevel from device data, and TurnOffMute reads
        /// it.
        /// </summary>
        public Visibility MutedVisibility { get; set; } = Visibility.Collapsed;
    }

    #endregion
}
