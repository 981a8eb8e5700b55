/*
 * Receiver of recorded DMX: universes are added and completed by id, and raw data is written
 * through WriteDmxData.
 */
namespace JalneTec.WelvaLio.Contract
{
    public interface IStreamOutputProcessor
    {
        void AddUniverse(int universeId);

        void CompleteUniverse(int universeId);

        void WriteDmxData(RawDmxData dmxData);
    }
}
