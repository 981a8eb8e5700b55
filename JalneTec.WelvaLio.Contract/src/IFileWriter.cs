/*
 * Writes DMX packets to a file, with per-universe Header and Footer calls around Output.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface IFileWriter
    {
        void Header(int universeId);

        void Output(DmxDataOutputPacket dmxData);

        void Footer(int universeId);
    }
}
