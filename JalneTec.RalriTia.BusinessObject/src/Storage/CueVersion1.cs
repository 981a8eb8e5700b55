/*
 * Flattens a Cue into plain fields: Milliseconds values become doubles through InternalValue, and
 * the cue's FileDurationMS is kept under the name DurationMS.
 */
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject.Storage
{
    /// <summary>
    /// A cue's record as stored beside its content in a backup
    /// </summary>
    public class CueVersion1
    {
        /// <summary>
        /// Leaves every field at its default: zero ids, a null Code, since null! only silences the
        /// compiler, and an empty UsedCosmosIds list.
        /// </summary>
        public CueVersion1()
        {
        }

        /// <summary>
        /// Copies each cue field one to one; the nullable ones, such as SoundLoop, the channel
        /// range and the in and out points, stay null when the cue has none.
        /// </summary>
        public CueVersion1(Cue cue)
        {
            CueId = cue.CueId;
            Code = cue.Code;
            Name = cue.Name;
            Description = cue.Description;
            OnlyAdmin = cue.OnlyAdmin;
            Bounce = cue.Bounce;
            DurationMS = cue.FileDurationMS.InternalValue;
            PeriodMS = cue.PeriodMS.InternalValue;
            UsedCosmosIds = cue.UsedCosmosIds;
            ContentHash = cue.ContentHash;
            SoundLoop = cue.SoundLoop;
            ChannelStart = cue.ChannelStart;
            ChannelEnd = cue.ChannelEnd;
            InPointMS = cue.InPointMS;
            OutPointMS = cue.OutPointMS;
            RestartSoundAtLoop = cue.RestartSoundAtLoop;
        }

        public int CueId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool OnlyAdmin { get; set; }
        public bool Bounce { get; set; }
        public double DurationMS { get; set; }
        public double PeriodMS { get; set; }
        public List<int> UsedCosmosIds { get; set; } = new();
        public string? ContentHash { get; set; }
        public int? SoundLoop { get; set; }
        public int? ChannelStart { get; set; }
        public int? ChannelEnd { get; set; }
        public double? InPointMS { get; set; }
        public double? OutPointMS { get; set; }
        public bool RestartSoundAtLoop { get; set; }
    }
}
