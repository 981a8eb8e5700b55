/*
 * Frame-by-frame reader over a recorded DMX file. It reports availability and byte position, and
 * can rewind or seek by bytes.
 */
namespace JalneTec.WelvaLio.Contract
{
	public interface IFileReader
	{
        bool DataAvailable { get; }

        /// <summary>
        /// maxToRead defaults to null, so a plain ReadFrame() call passes no limit.
        /// </summary>
        DmxDataOutputPacket ReadFrame(int? maxToRead = null);

        string FileFormatName { get; }

        FileFormats FileFormat { get; }

        bool SupportsSyncAddress { get; }

        long Position { get; }

        void Rewind();

        void SetPosition(long startPosBytes);
    }
}
