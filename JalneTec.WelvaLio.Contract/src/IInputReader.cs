/*
 * Source of input frames for processing commands. GetFrame yields frames asynchronously; Rewind,
 * JumpToPosition and StopAtCompletion control play position and looping.
 */
using System.Threading.Tasks;

namespace JalneTec.WelvaLio.Contract
{
    public interface IInputReader
    {
        /// <summary>
        /// Called with no arguments, Rewind uses preload true, bounce false, loop 1 and a null
        /// start position.
        /// </summary>
        void Rewind(bool preload = true, bool bounce = false, int loop = 1, Milliseconds? startPos = null);

        Task<InputFrame> GetFrame();

        bool HasSyncFrames { get; }

        int Loop { get; }

        void SetFileDetails(Milliseconds periodMS);

        void StopAtCompletion();

        bool JumpToPosition(Milliseconds positionMS);

        void SetLastUsedLoopCount(int loopCount);

        Milliseconds PlayDurationMS { get; }
    }
}
