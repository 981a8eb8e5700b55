/*
 * Shared value sets for the contract: address kinds, player, output, record and schedule states,
 * output protocols, port types, frame kinds, speaker layouts and timeline event kinds. Many
 * members are aliases that reuse another member's number. Two aliased names therefore compare
 * equal, and turning that value back into text may give either name. Description attributes hold
 * display text for the members that carry them. OutputFrameTypes and Speakers are flag sets whose
 * members combine with bitwise OR.
 */
using System.ComponentModel;

namespace JalneTec.WelvaLio.Contract
{
    public enum IPAddressType
    {
        Unknown,
        Unicast,
        Multicast,
        Broadcast,
    }

    public enum MergeModes
    {
        Blend,

        [Description("HTP")] 
        Htp,

        /// <summary>
        /// SingleSource has the same value as Htp (1), so either name reads back as the same mode.
        /// Blend stays 0 and is the default value.
        /// </summary>
        SingleSource = Htp,
    }

    public enum OperationStatuses
    {
        Unknown,
        NoOutput,
        Stopped,
        Playing,
        Previewing,
        Recording,
        RecorderActive,
        Paused,
        /// <summary>
        /// These four names reuse the values of Playing, Recording, Previewing and RecorderActive.
        /// A switch cannot list both names of a pair, because duplicate case constants do not
        /// compile.
        /// </summary>
        Cue = Playing,
        RecordingFile = Recording,
        RecordingInternal = Previewing,
        Sending = RecorderActive,
    }

    [System.Flags]
    public enum OutputFrameTypes
    {
        Unknown = 0x00,
        Normal = 0x01,
        Blackout = 0x02,
        /// <summary>
        /// 0x03 is the OR of Normal and Blackout, so HasFlag(Blackout) is also true for a Terminate
        /// frame. Equality on the masked value tells the two apart.
        /// </summary>
        Terminate = 0x03,
        Data = Normal,
        Sync = 0x04,
        /// <summary>
        /// TypeMask keeps the low 30 bits. For example, Blackout | Important is 0x40000002, and
        /// masking it gives 0x02, which is Blackout.
        /// </summary>
        TypeMask = 0x3fffffff,  // Define mask to separate type from flags
        /// <summary>
        /// Bit 30 lies outside TypeMask, so this flag can ride on any frame type without changing
        /// the type that masking recovers.
        /// </summary>
        Important = 0x40000000, // Flags are after type
    }

    public enum OutputProtocols
    {
        Unknown,

        [Description("KiNet V1 (DMXOUT)")]
        KiNetV1DmxOut,

        [Description("KiNet V2 (PORTOUT)")]
        KiNetV2PortOut,

        [Description("Shelly Gen1 Color RGB")]
        ShellyGen1ColorRGB,
        [Description("Shelly Gen1 Color RGBW")]
        ShellyGen1ColorRGBW,
        [Description("Shelly Gen1 Color RGBW+inten")]
        ShellyGen1ColorRGBWi,
        ShellyWhite = ShellyGen1ColorRGB,
        ShellyRGB = ShellyGen1ColorRGBW,
        ShellyRGBW = ShellyGen1ColorRGBWi
    }

    public enum OutputStatuses
    {
        Unknown,

        Operational,

        Conflict,

        Unavailable,

        NotOperational,

        Skipped,

        Ok = Operational,
    }

    public enum OutputTypes
    {
        None,

        Light,

        Sound,

        [Description("Light and Sound")] 
        LightSound,

        Dmx = Light,

        SoundAndDmx = LightSound,
    }

    public enum PlayerStatuses
    {
        Unknown,
        
        NotStarted,
        
        Active,

        StoppedBeforeComplete,

        RanToCompletion,

        Loading,

        Paused,

        Disposing,

        Released,

        Transitioning,

        Overplaying,

        MovedToNext,

        None = Unknown,

        Inactive = NotStarted,

        Playing = Active,

        Stopped = StoppedBeforeComplete,

        Ended = RanToCompletion,

        Finished = RanToCompletion,
    }

    public enum PlayingDataTypes
    {
        Unknown,
        Cue,
        /// <summary>
        /// Cue is 1 and Timeline is pinned to 3, so no member has the value 2.
        /// </summary>
        Timeline = 3,
        Sound = 4,
        CuePlay = Cue,
    }

    public enum RecordStates
    {
        Unknown,

        Inactive,

        Idle,

        Preview,

        PreviewWithData,

        Recording,

        Saving,

        TriggerFinished,

        RecordReady,

        RecordTimerActive,

        Stopped,

        WaitingForData,
    }

    public enum ScheduleStates
    {
        Unknown,

        NotRunning,

        Blocked,

        InEditor,

        Running,

        Error,

        Disabled,

        Expired,

        Snoozed,

        ErrorSnooze,

        NotScheduled,

        InEdit = InEditor,
    }

    public enum SendResultTypes
    {
        Unknown,
        Sent,
        NotMapped,
        NotSentOptimized,
        Ok = Sent,
        DataSent = Sent,
        Skipped = NotSentOptimized,
    }

    public enum SerialPassthruFunctions
    {
        None,
        FromAToB,
        FromBToA,
        Disabled = None,
    }

    public enum SoundFileFormats
    {
        Unknown,

        Wav,

        Flac,

        Aiff,

        Ogg,
    }

    [System.Flags]
    public enum Speakers
    {
        /// <summary>
        /// Default, None and Main are all 0. HasFlag with a zero value returns true for every
        /// Speakers value.
        /// </summary>
        Default = 0,
        Mono_Channel1 = 1,
        FrontLeft_Channel1 = 16,
        FrontRight_Channel2 = 32,
        RearLeft_Channel3 = 64,
        Center_Channel3 = 65,
        RearRight_Channel4 = 128,
        Center_Channel5 = 256,
        LFE_Channel6 = 512,
        RearCenterLeft_Channel7 = 1024,
        RearCenterRight_Channel8 = 2048,
        /// <summary>
        /// 48 is FrontLeft 16 OR FrontRight 32. The other pairs build the same way: 64|128=192,
        /// 256|512=768 and 1024|2048=3072.
        /// </summary>
        Front_Channel1and2 = 48,
        Rear_Channel3and4 = 192,
        CenterLFE_Channel5and6 = 768,
        RearCenter_Channel7and8 = 3072,
        None = Default,
        Main = Default,
    }

    public enum StreamPortTypes
    {
        Unknown,

        [Description("sACN")]
        sACN,

        [Description("Art-Net")]
        ArtNet,

        [Description("DMX Serial")]
        DmxSerial,

        [Description("KiNet")]
        KiNet,

        MQTT,

        [Description("TPM2.net")]
        TPM2net,

        Onyx,

        VirtualOutput,

        /// <summary>
        /// Enum.Parse is case-sensitive by default, so "Sacn" and "sACN" are separate names that
        /// share the value 1.
        /// </summary>
        Sacn = sACN,

        Usb = DmxSerial,
    }

    public enum SyncModes
    {
        /// <summary>
        /// Manual is 0, so default(SyncModes) and an unset field are Manual, not None, which is 3.
        /// </summary>
        Manual,

        RepeatUniverseId,

        Timestamp,

        None,

        Loose = Timestamp,
    }

    public enum TimelineEventMainTypes
    {
        Unknown,
        Cue,
        Sound,
        Preset,
        Other,
    }

    public enum TrafficLights
    {
        Unknown,
        Red,
        Yellow,
        Green,
        /// <summary>
        /// None and Unknown are both 0, the value of an unset TrafficLights.
        /// </summary>
        None = Unknown,
    }

    public enum TriggerDataOperations
    {
        None,
        FirstFrame,
        LoopAround,
        Scrub,
        End,
        Mark,
        FadeStart,
        FadeEnd,
        JustStarted = FirstFrame,
        Jump = Scrub,
        Finished = End,
        MarkTrigger = Mark,
        FadeComplete = FadeEnd,
    }

    public enum PresetTypes
    {
        Unknown,
        Fixture,
        Global,
        Zone,
    }
}
