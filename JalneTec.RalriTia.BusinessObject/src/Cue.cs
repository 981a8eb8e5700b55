/*
 * Stored description of one cue: identity, type, size and content hash, timing, the cosmos ids it
 * uses, dimmer and layer, an optional channel window and in/out points, and an attached sound's
 * offset, volume and loop. GetCueFileName derives the file name from the id and type, so the type
 * alone sets the extension. For example, cue 42 of type Video gives "42.video", and any type not
 * listed gives "42.cap".
 */
using System.Collections.Generic;
using JalneTec.WelvaLio.Contract;
using UsefulDotNet.Unit;

namespace JalneTec.RalriTia.BusinessObject
{
    public class Cue
    {
        public int CueId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool OnlyAdmin { get; set; }
        public CueTypes CueType { get; set; }
        public long Bytes { get; set; }
        public string? ContentHash { get; set; }
        public Milliseconds FileDurationMS { get; set; }
        public Milliseconds PeriodMS { get; set; }
        /// <summary>
        /// Starts as an empty list.
        /// </summary>
        public List<int> UsedCosmosIds { get; set; } = new();
        /// <summary>
        /// Defaults to 1 rather than the double default of 0.
        /// </summary>
        public double Dimmer { get; set; } = 1;
        public bool Bounce { get; set; }
        public int PlaybackLayer { get; set; }
        public byte? Priority { get; set; }
        public string? ExternalId { get; set; }
        public int? ChannelStart { get; set; }
        public int? ChannelEnd { get; set; }
        public double? InPointMS { get; set; }
        public double? OutPointMS { get; set; }
        public int? SoundId { get; set; }
        public double SoundOffsetMS { get; set; }
        /// <summary>
        /// Also defaults to 1, not 0.
        /// </summary>
        public double SoundVolume { get; set; } = 1;
        public int? SoundLoop { get; set; }
        public bool RestartSoundAtLoop { get; set; }

        /// <summary>
        /// Recorded cues are stored as capture files, static and snapshot cues as JSON
        /// </summary>
        public static string GetCueFileName(int cueId, CueTypes cueType) => cueType switch
        {
            CueTypes.Static or CueTypes.JSON or CueTypes.Snapshot => $"{cueId}.json",
            CueTypes.Video => $"{cueId}.video",
            _ => $"{cueId}.cap",
        };
    }
}
