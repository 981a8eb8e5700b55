/*
 * A stored sound: identity, admin-only flag, file size and hash, duration, a volume that defaults
 * to 1, audio format and in and out points.
 */
using JalneTec.WelvaLio.Contract;
using UsefulDotNet.Unit;

namespace JalneTec.RalriTia.BusinessObject
{
    public class Sound
    {
        public int SoundId { get; set; }
        public string Code { get; set; } = null!;
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool OnlyAdmin { get; set; }
        public long Bytes { get; set; }
        public string? ContentHash { get; set; }
        public Milliseconds FileDurationMS { get; set; }
        public double Volume { get; set; } = 1;
        public int Bits { get; set; }
        public int SampleRate { get; set; }
        public int Channels { get; set; }
        public SoundFileFormats FileFormat { get; set; }
        public double InPointMS { get; set; }
        public double OutPointMS { get; set; }

        /// <summary>
        /// The file name is the id, a dot and the format's enum name in lower case, so sound 12
        /// with a member named Wav gives 12.wav.
        /// </summary>
        public static string GetSoundFileName(int soundId, SoundFileFormats fileFormat) => $"{soundId}.{fileFormat.ToString().ToLowerInvariant()}";
    }
}
