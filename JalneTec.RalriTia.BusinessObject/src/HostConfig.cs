/*
 * Holds the device's settings as plain properties, several with non-zero defaults, and turns the
 * stored zone text into display times. DisplayTimeZoneInfo resolves the id again on each read.
 * GetDisplayDateTime converts UTC with that zone, or with the machine's local zone when there is
 * none. CurrentTime and the text form both go through GetDisplayDateTime.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// The device's settings (host-config.json). The folders are set at start from the data
    /// folder and are not stored.
    /// </summary>
    public class HostConfig
    {
        /// <summary>
        /// Each folder sits directly under dataFolder, so "/data" gives "/data/config", "/data/db"
        /// and so on with the platform separator. Only paths are built; nothing is created on disk.
        /// </summary>
        public HostConfig(string dataFolder)
        {
            ConfigFolder = Path.Combine(dataFolder, "config");
            DatabaseFolder = Path.Combine(dataFolder, "db");
            CueFolder = Path.Combine(dataFolder, "cues");
            SoundFolder = Path.Combine(dataFolder, "sounds");
            ImageFolder = Path.Combine(dataFolder, "images");
            TransferFolder = Path.Combine(dataFolder, "transfer");
            BackupFolder = Path.Combine(dataFolder, "backup");
        }

        public string? InstanceId { get; set; }
        public Guid AcnSourceId { get; set; }
        public string? ProductName { get; set; }

        /// <summary>
        /// These have setters, so a caller may repoint a single folder after construction.
        /// </summary>
        [JsonIgnore] public string ConfigFolder { get; set; } = null!;
        [JsonIgnore] public string DatabaseFolder { get; set; } = null!;
        [JsonIgnore] public string CueFolder { get; set; } = null!;
        [JsonIgnore] public string SoundFolder { get; set; } = null!;
        [JsonIgnore] public string ImageFolder { get; set; } = null!;
        [JsonIgnore] public string TransferFolder { get; set; } = null!;
        [JsonIgnore] public string BackupFolder { get; set; } = null!;

        /// <summary>
        /// True only when the client is not disabled and a server is set. A server with
        /// DisableRemoteClient true gives false. Newtonsoft.Json writes this computed value because
        /// it lacks [JsonIgnore], but it has no setter, so it is never read back.
        /// </summary>
        public bool IsRemote => !DisableRemoteClient && !string.IsNullOrEmpty(RemoteControlServer);
        public bool DisableRemoteClient { get; set; }
        public string? RemoteControlServer { get; set; }
        public bool HideRemoteControlFeature { get; set; }
        public bool TunnelProxyEnabled { get; set; }

        public string? OverrideHostName { get; set; }
        public bool DisplayHostName { get; set; }
        public string? DeviceNickname { get; set; }
        public string? ShowName { get; set; }
        public string? CustomNtpServer { get; set; }
        public string? FixedVncPassword { get; set; }
        /// <summary>
        /// The defaults are 8000 for OSC, and 80 and 443 for local HTTP and HTTPS.
        /// </summary>
        public int OscPort { get; set; } = 8000;
        public int LocalHttpPort { get; set; } = 80;
        public int LocalHttpsPort { get; set; } = 443;

        public string? DisplayTimeZone { get; set; }
        public string? Culture { get; set; }

        public string? ScreenUnlockPin { get; set; }
        public int LockScreenSeconds { get; set; }
        public bool AdminLockDown { get; set; }
        public bool CustomMenuOnly { get; set; }
        public bool RecordOnlyForAdmin { get; set; }
        public bool StopOutputAvailableWhenLockDown { get; set; }
        public int? AutoLogonUserId { get; set; }

        public bool HideFixtureFeature { get; set; }
        public bool EnableMultiZonePlayback { get; set; }
        public bool ReentrantPlayback { get; set; }
        public bool ConcurrentSoundPlayback { get; set; }

        public string? AudioDeviceId { get; set; }
        public bool DisableAudio { get; set; }
        public int? AudioFrequency { get; set; }
        public bool HasAudioBoard { get; set; }

        /// <summary>
        /// The set audio frequency, else 48 kHz
        /// </summary>
        public int GetAudioFrequency() => AudioFrequency ?? 48000;

        public string? ReleaseChannel { get; set; }
        public bool AutoUpdate { get; set; }

        /// <summary>
        /// Both brightness values default to 100 and, as bytes, hold 0 to 255.
        /// </summary>
        public byte BacklightBrightness { get; set; } = 100;
        public byte FrontLedBrightness { get; set; } = 100;
        public int BacklightDurationSeconds1 { get; set; }
        public int BacklightDurationSeconds2 { get; set; }
        public bool WrapNavigationKnob { get; set; }
        public bool BackButtonLast { get; set; }
        public bool BackButtonFocusFirst { get; set; }
        public bool DisplayNameInsteadOfCode { get; set; }
        public bool ShowProductNameWhenIdle { get; set; }
        public bool AlwaysDisplayPlayDetailsOnHomePage { get; set; }
        public bool DefaultPlayerControlVisible { get; set; }
        public bool FullScreen { get; set; }

        public ExternalControlTypes ExternalControlType { get; set; }
        public string? QSysDspServer { get; set; }
        public string? SymetrixServer { get; set; }

        /// <summary>
        /// Null when no zone is set or the id is unknown, so times stay local.
        /// </summary>
        [JsonIgnore]
        public TimeZoneInfo? DisplayTimeZoneInfo =>
            !string.IsNullOrEmpty(DisplayTimeZone) && TimeZoneInfo.TryFindSystemTimeZoneById(DisplayTimeZone, out var tz) ? tz : null;

        /// <summary>
        /// Reads the clock in UTC and converts it on every access, so a changed DisplayTimeZone
        /// shows on the next read.
        /// </summary>
        [JsonIgnore]
        public DateTime CurrentTime => GetDisplayDateTime(DateTime.UtcNow);

        public DateTime GetDisplayDateTime(DateTime utc)
        {
            // Reads the property once, so the zone lookup runs once per call.
            var tz = DisplayTimeZoneInfo;
            // SpecifyKind marks the input as UTC because ConvertTimeFromUtc throws for a
            // Local-kind value. Example: 12:00 UTC with "Europe/Berlin" in winter gives 13:00. In
            // the fallback, ToLocalTime treats an Unspecified input as UTC and returns a
            // Local-kind one unchanged.
            return tz != null ? TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), tz) : utc.ToLocalTime();
        }

        /// <summary>
        /// "g" is the general short date and time pattern. When no default UI culture has been set,
        /// the null provider falls back to the current thread culture.
        /// </summary>
        public string GetDisplayDateTimeText(DateTime utc) => GetDisplayDateTime(utc).ToString("g", CultureInfo.DefaultThreadCurrentUICulture);
    }
}
