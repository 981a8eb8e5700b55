/*
 * Recognized cue file formats, with Unknown as the zero default value.
 */
namespace JalneTec.WelvaLio.Contract
{
    public enum FileFormats
    {
        Unknown,
        ArtNet,
        PharosRec,
        SPlayCue,
        KiNet,
    }
}
