/*
 * The player status the web clients receive, filled by Populate. Populate compares JSON snapshots
 * of the whole model taken before and after filling it. Callers can use its result to skip sending
 * when nothing changed.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.WebModel;

/// <summary>
/// The player status sent to the web clients
/// </summary>
public class WebStatusModel
{
    public string? Status { get; set; }
    public bool AudioAvailable { get; set; }
    public string? OutputType { get; set; }
    public string? ScheduleInfo { get; set; }
    public bool RecorderActive { get; set; }
    public string? RecorderToken { get; set; }
    public string? HostName { get; set; }
    public string? ProductName { get; set; }
    public string? OutputDetails { get; set; }
    public string? PlayingType { get; set; }
    public string? PlayingCode { get; set; }
    public double? PositionMS { get; set; }
    public double? DurationMS { get; set; }
    public List<string> TempPresetCodes { get; set; } = [];
    public bool PlayerActive { get; set; }

    /// <summary>
    /// Fills the model; true when anything sent to the clients changed
    /// </summary>
    public bool Populate(OperationStatus operationStatus, bool audioAvailable, OutputTypes outputType, string scheduleInfo,
        bool recorderActive, string? recorderToken, IConfigManager configManager, DeviceStatus? deviceStatus, string? outputDetails,
        PlayingData? playingData, Func<PlayingDataTypes, int, (Milliseconds? PositionMS, int? SeekId, PlayerStatuses Status)> getPlayerPosition,
        IEnumerable<string> tempPresetCodes)
    {
        // Snapshot of every public property. Any difference, even a different order of
        // TempPresetCodes, makes Populate return true. On a new instance the first call compares
        // against the defaults.
        string before = JsonConvert.SerializeObject(this);
        Status = operationStatus.Status.ToString();
        AudioAvailable = audioAvailable;
        OutputType = outputType.ToString();
        ScheduleInfo = scheduleInfo;
        RecorderActive = recorderActive;
        RecorderToken = recorderToken;
        HostName = deviceStatus?.HostName;
        ProductName = configManager.ProductName;
        OutputDetails = outputDetails;
        // PlayerActive, PlayingType, PlayingCode, DurationMS and PositionMS all follow
        // playingData; without it they are false or null.
        PlayerActive = playingData != null;
        PlayingType = playingData?.Type.ToString();
        PlayingCode = playingData?.Code;
        // Null also when the playing data has no duration.
        DurationMS = playingData?.DurationMS?.InternalValue;
        // The position callback is called only while something plays, with its type and internal
        // id; its seek id and status are not used here.
        PositionMS = playingData == null ? null : getPlayerPosition(playingData.Type, playingData.InternalId).PositionMS?.InternalValue;
        TempPresetCodes = tempPresetCodes.ToList();
        return JsonConvert.SerializeObject(this) != before;
    }
}
