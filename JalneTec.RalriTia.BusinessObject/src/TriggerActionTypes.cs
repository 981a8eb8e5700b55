/*
 * Actions a trigger can start. The trailing names are aliases that share earlier values, so
 * PlayCue equals Cue.
 */
using System;

namespace JalneTec.RalriTia.BusinessObject
{
    public enum TriggerActionTypes
    {
        None,
        Cue,
        Preset,
        Sound,
        Timeline,
        OutputEvent,
        [Obsolete]
        StopOutput,
        StopPlayback,
        ScheduleToggle,
        FadeOut,
        Mute,
        AmbientPreset,
        SwitchControlSurfaceBank,
        NextControlSurfaceBank,
        TapTempo,
        PlayCue = Cue,
        Clear = FadeOut,
        FfmpegStopVideoPlayback = StopPlayback,
        ScheduleEnable = ScheduleToggle,
        SetMasterMute = Mute,
        FadeAmbientPreset = AmbientPreset,
        MetronomeTap = TapTempo,
    }
}
