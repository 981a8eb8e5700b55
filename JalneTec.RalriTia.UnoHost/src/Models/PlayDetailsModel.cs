/*
 * Holds the state shown on a playback details view: output content and type, player status, and
 * the duration and position in milliseconds. It also exposes display values derived from those:
 * duration and position text, a whole-number percent of progress, and the visibility of the
 * position. Because the derived properties have no setters, the setters they depend on raise
 * change notifications for them, so bound controls refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using UnitsNet;
using UnitsNet.Units;
using JalneTec.WelvaLio.Contract;
using JalneTec.RalriTia.Common;
using Uno.Extensions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Windows.UI;

namespace JalneTec.RalriTia.Models;

[Bindable]
public class PlayDetailsModel : ObservableObject
{
    private string outputContent;
    public string OutputContent
    {
        get => outputContent;
        set => SetProperty(ref outputContent, value);
    }

    private double? playerDurationMS;
    public double? PlayerDurationMS
    {
        get => playerDurationMS;
        set
        {
            // Dependent properties are re-notified only when the stored value actually changes,
            // which avoids redundant UI refreshes.
            if (SetProperty(ref playerDurationMS, value))
            {
                OnPropertyChanged(nameof(PlayerDurationText));
                OnPropertyChanged(nameof(PlayerPositionInt));
            }
        }
    }

    private PlayerStatuses playerStatus;
    public PlayerStatuses PlayerStatus
    {
        get => playerStatus;
        set
        {
            if (SetProperty(ref playerStatus, value))
                OnPropertyChanged(nameof(PlayerPositionText));
        }
    }

    public string PlayerDurationText => LanguageHelper.GetDuration(PlayerDurationMS);
    private double? playerPositionMS;
    public double? PlayerPositionMS
    {
        get => playerPositionMS;
        set
        {
            // A position greater than the known duration is silently dropped, with no
            // notification. When either side is null the lifted comparison is false, so a null
            // position, or any position before a duration is set, is accepted.
            if (value > playerDurationMS)
                return;

            if (SetProperty(ref playerPositionMS, value))
            {
                OnPropertyChanged(nameof(PlayerPositionText));
                OnPropertyChanged(nameof(PlayerPositionInt));
                // The position is shown only while one exists, so clearing it to null collapses
                // the position display.
                PlayerPositionVisible = value.HasValue ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    private Visibility playerPositionVisible;
    public Visibility PlayerPositionVisible
    {
        get => playerPositionVisible;
        set => SetProperty(ref playerPositionVisible, value);
    }

    public string PlayerPositionText
    {
        get
        {
            string duration = LanguageHelper.GetDuration(PlayerPositionMS);
            // The text depends on the status as well, which is why the PlayerStatus setter
            // notifies PlayerPositionText.
            if (PlayerStatus == PlayerStatuses.Paused)
                duration += " (paused)";
            return duration;
        }
    }

    public int? PlayerPositionInt
    {
        get
        {
            // The duration must be positive to avoid dividing by zero. For example, a position of
            // 30000 and a duration of 120000 give 0.25 * 100 = 25, and the cast truncates any
            // fraction.
            if (PlayerPositionMS.HasValue && PlayerDurationMS.HasValue && PlayerDurationMS.Value > 0)
                return (int)(PlayerPositionMS.Value / PlayerDurationMS.Value * 100);
            return null;
        }
    }

    private string outputType;
    public string OutputType
    {
        get => outputType;
        set => SetProperty(ref outputType, value);
    }

    /// <summary>
    /// Makes the protected OnPropertyChanged callable from outside, so other code can refresh a
    /// binding by property name.
    /// </summary>
    public void OnPropertyChange(string propertyName) => OnPropertyChanged(propertyName);
}
