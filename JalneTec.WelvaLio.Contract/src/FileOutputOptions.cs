/*
 * Formats a file output can be written in; None is the zero default.
 */
namespace JalneTec.WelvaLio.Contract
{
    public enum FileOutputOptions
    {
        None,
        PcapAcn,
        PcapArtNet,
        ArtNet,
        KiNet,
        Binary,
        PdControlWithTransfers,
    }
}
