/*
 * Copies a Sound into plain fields, turning its Milliseconds duration into a double and its format
 * enum into the enum member's name.
 */
namespace JalneTec.RalriTia.BusinessObject.Storage
{
    /// <summary>
    /// A sound's record as stored beside its content in a backup
    /// </summary>
    public class SoundVersion1
    {
        /// <summary>
        /// Leaves all fields at their defaults; Code and FileFormat start null, as null! only
        /// silences the compiler.
        /// </summary>
        public SoundVersion1()
        {
        }

        /// <summary>
        /// Copies field by field; Sound's FileDurationMS lands in DurationMS, so the duration has a
        /// different name on each side.
        /// </summary>
        public SoundVersion1(Sound sound)
        {
            SoundId = sound.SoundId;
            Code = sound.Code;
            Name = sound.Name;
            Description = sound.Description;
            OnlyAdmin = sound.OnlyAdmin;
            DurationMS = sound.FileDurationMS.InternalValue;
            Volume = sound.Volume;
            Bits = sound.Bits;
            SampleRate = sound.SampleRate;
            Channels = sound.Channels;
            FileFormat = sound.FileFormat.ToString();
            ContentHash = sound.ContentHash;
            InPointMS = sound.InPointMS;
            OutPointMS = sound.OutPointMS;
        }

        public int SoundId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool OnlyAdmin { get; set; }
        public double DurationMS { get; set; }
        /// <summary>
        /// Volume is copied as it is; unlike Sound, this record gives it no default of 1, so a new
        /// empty instance has volume 0.
        /// </summary>
        public double Volume { get; set; }
        public int Bits { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
        public string FileFormat { get; set; } = null!;
        public string? ContentHash { get; set; }
        public double InPointMS { get; set; }
        public double OutPointMS { get; set; }
    }
}
